// Tests: the mod as the stand-in host loads it: its systems started on the server and on a client, a chat command answered, a right-click through the host's input path.
using ElbeVan;
using GameHost;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Xunit;

// The mod's and the companion code's statics (as in the game, one server per process) allow one host at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElbeVan.Tests
{
	public class HostTests
	{
		/// <summary>The repository root: the mod folder that holds assets/.</summary>
		internal static string ModFolder()
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "ElbeVan.csproj"))) dir = dir.Parent;
			return dir!.FullName;
		}

		internal static GameHost.GameHost StartHost() => new GameHost.GameHost(ModFolder(), typeof(ElbeVanModSystem).Assembly).Start();

		[Fact]
		public void ModSystemsStartOnServerAndClient()
		{
			using var host = StartHost();
			var alice = host.Join("Alice", admin: true);

			// ElbeVanModSystem.Start registers the mod's classes on each side's api.
			Assert.NotNull(host.Server.ModLoader.GetModSystem<ElbeVanModSystem>());
			Assert.NotNull(alice.Client.ModLoader.GetModSystem<ElbeVanModSystem>());
			Assert.Equal(typeof(ItemLHRope), host.Server.ItemClasses["LHInsignia.Rope"]);
			Assert.Equal(typeof(ItemLHRope), alice.Client.ItemClasses["LHInsignia.Rope"]);
			Assert.DoesNotContain(host.LogLines, l => l.Contains("ElbeVanModSystem.Start failed"));
		}

		[Fact]
		public void HostStartHonoursSidesAndRegistersChannelsAndCommands()
		{
			using var host = StartHost();
			var alice = host.Join("Alice", admin: true);

			// Server-only and client-only systems load on their side alone.
			Assert.NotNull(host.Server.ModLoader.GetModSystem<LHPillorySystem>());
			Assert.Null(alice.Client.ModLoader.GetModSystem<LHPillorySystem>());
			Assert.NotNull(alice.Client.ModLoader.GetModSystem<LHBoardFacingSystem>());
			Assert.Null(host.Server.ModLoader.GetModSystem<LHBoardFacingSystem>());
			// LHPunishSystem.Start registers its channel and message type on both sides.
			Assert.Contains(typeof(LHPunishSystem.SentenceMsg), host.Server.Network.Channels[LHPunishSystem.Channel].MessageTypes);
			Assert.Contains(typeof(LHPunishSystem.SentenceMsg), alice.Client.Network.Channels[LHPunishSystem.Channel].MessageTypes);
			Assert.Equal(typeof(BlockPunish), host.Server.BlockClasses["LHInsignia.Punish"]);
			Assert.Contains("lhpunish", host.Server.ChatCommands.Commands.Keys);
		}

		[Fact]
		public void EveryClientStartsWithoutErrors()
		{
			using var host = StartHost();
			host.Join("Alice", admin: true);
			host.Join("Bob");
			host.Run(500);

			// Each client's systems start and render their frames: overlays, HUD, leash, board facing, knock-out lock.
			Assert.DoesNotContain(host.LogLines, l => l.StartsWith("[Client") && l.Contains(" Error] "));
		}

		[Fact]
		public void StatusCommandRepliesToTheCaller()
		{
			using var host = StartHost();
			var alice = host.Join("Alice", admin: true);
			var bob = host.Join("Bob");

			host.Chat(alice, "/lhstatus");
			host.Run(1000);

			string none = Lang.GetL("en", "lhinsignia:punish-none");
			Assert.NotEqual("lhinsignia:punish-none", none);
			Assert.Contains(none, alice.Told);
			Assert.DoesNotContain(none, bob.Told);
		}

		[Fact]
		public void RopeRightClickOnAPlayerStartsTheBindContest()
		{
			using var host = StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			alice.TakeInHand("lhinsignia:bindrope");
			host.Run(100);

			// ItemLHRope claims the click on the client's copy and on the server, where LHBindSystem starts the contest.
			Assert.True(alice.Interact(bob.Entity, holdMs: 100));
			host.Run(200);

			Assert.True(bob.Entity.WatchedAttributes.HasAttribute(LHBindSystem.ProgKey));
			Assert.True(bob.ClientPlayer.Entity.WatchedAttributes.HasAttribute(LHBindSystem.ProgKey));
			Assert.Contains(bob.Told, l => l.Contains(Lang.GetL("en", "lhinsignia:bind-victim-start")));
			Assert.Contains(alice.Told, l => l.Contains(Lang.GetL("en", "lhinsignia:bind-binder-start")));
			Assert.DoesNotContain(host.Server.Logger.Lines, l => l.Contains(" failed:"));
		}
	}
}
