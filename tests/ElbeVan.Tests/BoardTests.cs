// Tests: pillories, stocks, punishment boards and branding (issue 7) as the host runs them.
using GameHost;
using LHCore.Ui;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace ElbeVan.Tests
{
	public class BoardTests
	{
		static readonly BlockPos At = new BlockPos(513, 110, 514, 0);

		/// <summary>A host with Alice (the warden, admin) and Bob (the prisoner); the board placed by Alice at <see cref="At"/>.</summary>
		static (GameHost.GameHost host, HostPlayer alice, HostPlayer bob) Setup(string board = "lhinsignia:pillory-north")
		{
			var host = HostTests.StartHost();
			var alice = host.Join("Alice", admin: true);
			var bob = host.Join("Bob");
			alice.TakeInHand(board);
			Assert.True(alice.PlaceBlock(At));
			// The client opens no lock dialog within 1.5 s of its clock's start (it takes that for the click that freed a prisoner).
			host.Run(1500);
			return (host, alice, bob);
		}

		/// <summary>Bob lies bound by the player's rope (the watched state the bind job leaves).</summary>
		static void Bind(HostPlayer victim, HostPlayer by)
		{
			victim.Entity.WatchedAttributes.SetBool(LHBindSystem.BoundKey, true);
			victim.Entity.WatchedAttributes.SetString(LHBindSystem.TiedKey, by.PlayerUID);
		}

		static string L(string key, params object[] args) => Lang.GetL("en", "lhinsignia:" + key, args);

		static T Dialog<T>(HostPlayer p) where T : LhDialog => p.Client.OpenedDialogs.OfType<T>().LastOrDefault();

		/// <summary>Alice locks Bob in the board through the term dialog for the given minutes.</summary>
		static void LockThroughDialog(GameHost.GameHost host, HostPlayer alice, int minutes)
		{
			alice.Interact(At);
			var dlg = Dialog<GuiDialogLHTerm>(alice);
			Assert.True(dlg != null, string.Join("\n", host.LogLines.Concat(alice.Told)));
			dlg.Root.Find<TubeSlider>().Drag(minutes);
			Assert.True(Dialog<GuiDialogLHTerm>(alice).Root.Find<HoldPlate>().Hold(900));
			host.Run(200);
		}

		[Fact]
		public void J1_LockInAPilloryThroughTheTermDialog()
		{
			var (host, alice, bob) = Setup();
			using var _ = host;
			Bind(bob, alice);
			host.Run(100);

			LockThroughDialog(host, alice, 12);

			var wa = bob.Entity.WatchedAttributes;
			Assert.True(wa.GetBool("lhstocks"));
			Assert.Equal("pillory", wa.GetString(BlockPillory.KindKey));
			Assert.Equal(12 * 60000L, wa.GetLong(BlockPillory.LeftKey));
			Assert.Equal(At.X, wa.GetInt(BlockPillory.PosX));
			var be = (BlockEntityStocks)host.Server.World.BlockAccessor.GetBlockEntity(At);
			Assert.True(be.Holds(bob.Entity));
			Assert.Equal(12, be.LeftMin);
			var stand = ((BlockPillory)be.Block).StandPos(At);
			Assert.True(bob.Entity.Pos.SquareDistanceTo(stand) < 0.01);
			Assert.True(BlockPillory.IsBoarded(bob.ClientPlayer.Entity));
			Assert.Contains(bob.Told, l => l.Contains(L("pillory-locked-victim", 12)));
			Assert.Contains(alice.Told, l => l.Contains(L("pillory-locked-binder", 12)));
			Assert.Null(Dialog<GuiDialogLHTerm>(alice));
		}
	}
}
