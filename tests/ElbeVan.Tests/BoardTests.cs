// Tests: pillories, stocks, punishment boards and branding as the host runs them.
using System;
using System.Collections.Generic;
using System.Linq;
using GameHost;
using LHCore.Ui;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace ElbeVan.Tests
{
	/// <summary>
	/// Drives a simulated game host with real server and client sides through the punishment boards
	/// and the branding iron, acting as players who bind, lock, sentence, strike, feed and brand
	/// one another. Each test builds a fresh host with Setup or Headblock, places one board at the
	/// fixed position At, and disposes the host at the end. The helpers run the player-facing flow
	/// of clicks, slider drags and held confirm plates, so each check covers both the dialog and
	/// the server's answer. The assertions read watched attributes, the board's block entity, stat
	/// modifiers and the chat lines each player was told.
	/// </summary>
	public class BoardTests
	{
		/// <summary>
		/// The single board position every test uses; Setup places the board here, and Board and
		/// the Interact calls read it back.
		/// </summary>
		static readonly BlockPos At = new BlockPos(513, 110, 514, 0);

		/// <summary>A host with Alice (the warden, admin) and Bob (the prisoner); the board placed by Alice at <see cref="At"/>.</summary>
		static (GameHost.GameHost host, HostPlayer alice, HostPlayer bob) Setup(string board = "lhinsignia:pillory-north")
		{
			// Alice joins as admin so the /lhpunish and /lhbrand admin commands in later tests
			// answer her; Bob joins as an ordinary player.
			var host = HostTests.StartHost();
			var alice = host.Join("Alice", admin: true);
			var bob = host.Join("Bob");
			alice.TakeInHand(board);
			Assert.True(alice.PlaceBlock(At));
			// Runs the host 100 ms of game time so the placed block and its entity settle before
			// any test touches them.
			host.Run(100);
			return (host, alice, bob);
		}

		/// <summary>Bob lies bound by the player's rope (the watched state the bind job leaves).</summary>
		static void Bind(HostPlayer victim, HostPlayer by)
		{
			// Sets only the two watched attributes the board code reads for a bound prisoner, so
			// tests need not run the full binding interaction; TiedKey names who holds the rope.
			victim.Entity.WatchedAttributes.SetBool(LHBindSystem.BoundKey, true);
			victim.Entity.WatchedAttributes.SetString(LHBindSystem.TiedKey, by.PlayerUID);
		}

		/// <summary>
		/// Formats a lhinsignia language entry in English, so assertions match the same text the
		/// host tells players, whatever the arguments format to.
		/// </summary>
		static string L(string key, params object[] args) => Lang.GetL("en", "lhinsignia:" + key, args);

		/// <summary>
		/// Takes the newest open dialog of type T on that player's client; a closed dialog yields
		/// null, which several tests assert after a confirm.
		/// </summary>
		static T Dialog<T>(HostPlayer p) where T : LhDialog => p.Client.OpenedDialogs.OfType<T>().LastOrDefault();

		/// <summary>Alice locks Bob in the board through the term dialog for the given minutes.</summary>
		static void LockThroughDialog(GameHost.GameHost host, HostPlayer alice, int minutes)
		{
			alice.Interact(At);
			var dlg = Dialog<GuiDialogLHTerm>(alice);
			Assert.NotNull(dlg);
			// Drags the term slider to the given minutes, then holds the confirm plate for 900 ms;
			// Hold returns true only when the plate accepts the hold.
			dlg.Root.Find<TubeSlider>().Drag(minutes);
			Assert.True(Dialog<GuiDialogLHTerm>(alice).Root.Find<HoldPlate>().Hold(900));
			host.Run(200);
		}

		/// <summary>Puts a stack into the hotbar slot, keeping slot 0 active.</summary>
		static void Give(HostPlayer p, int slot, string code)
		{
			// Switches to the target slot so TakeInHand fills it, then returns to slot 0; Give
			// with slot 0 therefore fills the active slot itself.
			p.SelectHotbarSlot(slot);
			p.TakeInHand(code);
			p.SelectHotbarSlot(0);
		}

		/// <summary>Alice right-clicks the punishment board, drags the sentence dialog's three sliders and holds its confirm plate.</summary>
		static void SentenceThroughDialog(GameHost.GameHost host, HostPlayer alice, float a, float b, float days)
		{
			alice.Interact(At);
			Assert.NotNull(Dialog<GuiDialogLHSentence>(alice));
			float[] values = { a, b, days };
			// The sliders are taken in tree-walk order, so the first gets a, the second b and the
			// third the days.
			for (int i = 0; i < 3; i++) Dialog<GuiDialogLHSentence>(alice).Root.Walk().OfType<TubeSlider>().ElementAt(i).Drag(values[i]);
			Assert.True(Dialog<GuiDialogLHSentence>(alice).Root.Find<HoldPlate>().Hold(1000));
			host.Run(200);
		}

		/// <summary>
		/// Reads the board's entity from the server world each time it is called, so every check
		/// sees current server state.
		/// </summary>
		static BlockEntityStocks Board(GameHost.GameHost host) => (BlockEntityStocks)host.Server.World.BlockAccessor.GetBlockEntity(At);

		/// <summary>
		/// A missing stat entry reads as 0, so a cleared or expired penalty and one never set look
		/// the same.
		/// </summary>
		static float Stat(HostPlayer p, string stat, string code) => LHCore.LHStats.TryGet(p.Entity, stat, code, out float v) ? v : 0;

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
			// The term is kept in milliseconds: 12 minutes become 12 * 60000 = 720000.
			Assert.Equal(12 * 60000L, wa.GetLong(BlockPillory.LeftKey));
			Assert.Equal(At.X, wa.GetInt(BlockPillory.PosX));
			var be = (BlockEntityStocks)host.Server.World.BlockAccessor.GetBlockEntity(At);
			Assert.True(be.Holds(bob.Entity));
			Assert.Equal(12, be.LeftMin);
			// The prisoner must end up within 0.1 block of the board's stand position (squared
			// distance under 0.01).
			var stand = ((BlockPillory)be.Block).StandPos(At);
			Assert.True(bob.Entity.Pos.SquareDistanceTo(stand) < 0.01);
			// Checked on Bob's client entity, so the boarded state must reach his client, not only
			// the server.
			Assert.True(BlockPillory.IsBoarded(bob.ClientPlayer.Entity));
			Assert.Contains(bob.Told, l => l.Contains(L("pillory-locked-victim", 12)));
			Assert.Contains(alice.Told, l => l.Contains(L("pillory-locked-binder", 12)));
			// A successful lock leaves the term dialog closed.
			Assert.Null(Dialog<GuiDialogLHTerm>(alice));
		}
		[Fact]
		public void LockRefusesWithoutAPrisonerOfOnesOwnAndTheServerClampsTheTerm()
		{
			var (host, alice, bob) = Setup("lhinsignia:stocks-north");
			using var _ = host;
			// Carol is the third player; she binds Bob, so he is her prisoner and not Alice's.
			var carol = host.Join("Carol");

			// Nobody bound: a notice, no dialog.
			alice.Interact(At);
			Assert.Null(Dialog<GuiDialogLHTerm>(alice));
			Assert.Contains(alice.Told, l => l.Contains(L("stocks-needprisoner")));

			// Bob bound by Carol is not Alice's to lock.
			Bind(bob, carol);
			host.Run(100);
			alice.Interact(At);
			Assert.Null(Dialog<GuiDialogLHTerm>(alice));
			Assert.False(BlockStocks.IsStocked(bob.Entity));

			// Carol asks the server straight for 40 minutes: the board's 5..15 wins.
			carol.Client.Network.GetChannel(LHTermSystem.Channel).SendPacket(new LHTermSystem.BoardLockMsg { X = At.X, Y = At.Y, Z = At.Z, Minutes = 40 });
			host.Run(200);
			// 40 minutes asked, 15 kept: 15 * 60000 = 900000 ms, and the kind follows the stocks
			// block placed by Setup.
			Assert.Equal(15 * 60000L, bob.Entity.WatchedAttributes.GetLong(BlockPillory.LeftKey));
			Assert.Equal("stocks", bob.Entity.WatchedAttributes.GetString(BlockPillory.KindKey));
		}

		[Fact]
		public void J2_SentenceAtTheHeadblockWithTheCharter()
		{
			var (host, alice, bob) = Setup("lhinsignia:headblock-north");
			using var _ = host;
			Give(alice, 1, "lhinsignia:charter-execution");
			Bind(bob, alice);
			host.Run(100);

			// Health 3 of 1..4, walk 17 % snaps to 15 (step 5), 5 days.
			SentenceThroughDialog(host, alice, 3, 17, 5);

			// Health 3 fits the 1..4 range, walk 17 % snaps to 0.15, days stay 5; the board then
			// reports 3 strikes and 15 minutes left.
			var be = Board(host);
			Assert.True(be.Holds(bob.Entity));
			Assert.Equal(3f, be.RateA);
			Assert.Equal(0.15f, be.RateB, 3);
			Assert.Equal(5, be.Days);
			Assert.Equal(3, be.Strikes);
			Assert.Equal(15, be.LeftMin);
			Assert.Equal("headblock", bob.Entity.WatchedAttributes.GetString(BlockPillory.KindKey));
			Assert.Contains(bob.Told, l => l.Contains(L("headblock-locked-victim", 15)));
			Assert.Null(Dialog<GuiDialogLHSentence>(alice));
		}

		[Fact]
		public void SentenceNeedsTheCharterAndIsClampedOnTheServer()
		{
			var (host, alice, bob) = Setup("lhinsignia:headblock-north");
			using var _ = host;
			Bind(bob, alice);
			host.Run(100);
			var channel = alice.Client.Network.GetChannel(LHPunishSystem.Channel);
			var msg = new LHPunishSystem.SentenceMsg { X = At.X, Y = At.Y, Z = At.Z, A = 99, B = 99, Days = 999 };

			// Without the charter: the client refuses to open the dialog, the server refuses the packet.
			alice.Interact(At);
			Assert.Null(Dialog<GuiDialogLHSentence>(alice));
			Assert.Contains(alice.Told, l => l.Contains(L("headblock-needcharter")));
			alice.Told.Clear();
			channel.SendPacket(msg);
			host.Run(200);
			Assert.Contains(alice.Told, l => l.Contains(L("headblock-needcharter")));
			// The refused packet must leave the board empty as well as send the notice.
			Assert.False(Board(host).Occupied);

			// With it, out-of-range values are clamped to the board's limits.
			Give(alice, 1, "lhinsignia:charter-execution");
			host.Run(100);
			channel.SendPacket(msg);
			host.Run(200);
			var be = Board(host);
			Assert.True(be.Holds(bob.Entity));
			// Clamped values: A 99 becomes 4, B 99 becomes 0.30, Days 999 become 180.
			Assert.Equal(4f, be.RateA);
			Assert.Equal(0.30f, be.RateB, 3);
			Assert.Equal(180, be.Days);
		}

		[Fact]
		public void J3_UnlockWithTheFittingKey()
		{
			var (host, alice, bob) = Setup();
			using var _ = host;
			Bind(bob, alice);
			host.Run(100);
			LockThroughDialog(host, alice, 10);

			// The shackle key is the unlocking tool here; with no lock attribute on Bob, this key
			// is expected to fit.
			alice.TakeInHand("lhinsignia:shacklekey");
			host.Run(100);
			// Unlocking takes a held interaction; 1600 ms is the hold used by every unlock in
			// these tests.
			Assert.True(alice.Interact(At, holdMs: 1600));
			host.Run(100);

			Assert.False(BlockStocks.IsStocked(bob.Entity));
			// Release removes the stored board position as well as the stocked flag.
			Assert.False(bob.Entity.WatchedAttributes.HasAttribute(BlockPillory.PosX));
			Assert.False(Board(host).Occupied);
			Assert.Contains(bob.Told, l => l.Contains(L("pillory-free-victim")));
			Assert.Contains(alice.Told, l => l.Contains(L("pillory-free-binder")));
			// The click that freed him opens no new dialog.
			Assert.Null(Dialog<GuiDialogLHTerm>(alice));
		}

		[Fact]
		public void UnlockNeedsAKeyThatFitsTheShackles()
		{
			var (host, alice, bob) = Setup();
			using var _ = host;
			Bind(bob, alice);
			// Puts Bob in shackles with lock id "lock-1", so only a key carrying that same id
			// should open the board.
			bob.Entity.WatchedAttributes.SetBool(LHShackleSystem.ShackledKey, true);
			bob.Entity.WatchedAttributes.SetString(LHShackleSystem.LockAttr, "lock-1");
			host.Run(100);
			LockThroughDialog(host, alice, 10);

			// No key in hand.
			alice.Interact(At, holdMs: 1600);
			Assert.Contains(alice.Told, l => l.Contains(L("pillory-needtool")));

			// The fitting key held, then a wrong one taken up before the hold ends.
			Give(alice, 0, "lhinsignia:shacklekey");
			// Gives the key in slot 0 the fitting lock id; the key in slot 1 gets "lock-2".
			alice.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.SetString(ItemLHShackles.LockKey, "lock-1");
			Give(alice, 1, "lhinsignia:shacklekey");
			alice.InventoryManager.GetHotbarInventory()[1].Itemstack.Attributes.SetString(ItemLHShackles.LockKey, "lock-2");
			host.Run(100);
			// Starts the hold with the fitting key, switches to the wrong key after 500 ms, and
			// holds another 1100 ms, 1600 ms in all; the key in hand when the hold ends decides,
			// so the wrong-key notice must appear and Bob stays held.
			Assert.True(alice.StartInteract(At));
			alice.Hold(500);
			alice.SelectHotbarSlot(1);
			alice.Hold(1100);
			alice.StopInteract();
			host.Run(100);
			Assert.Contains(alice.Told, l => l.Contains(L("pillory-wrongkey")));
			Assert.True(Board(host).Holds(bob.Entity));

			// The fitting key frees him.
			alice.SelectHotbarSlot(0);
			host.Run(100);
			alice.Interact(At, holdMs: 1600);
			host.Run(100);
			Assert.False(Board(host).Occupied);
		}

		[Fact]
		public void J4_GuardHoldsThePrisonerAndCountsDownTheTerm()
		{
			var (host, alice, bob) = Setup();
			using var _ = host;
			Bind(bob, alice);
			host.Run(100);
			LockThroughDialog(host, alice, 5);
			var stand = ((BlockPillory)Board(host).Block).StandPos(At);

			// Moves Bob 3 blocks east of his stand spot; within 600 ms the board must pull him
			// back within 0.1 block.
			bob.Entity.TeleportTo(new Vec3d(stand.X + 3, stand.Y, stand.Z));
			host.Run(600);
			Assert.True(bob.Entity.Pos.SquareDistanceTo(stand) < 0.01);

			// From here the host advances in 250 ms steps, so the long runs below take fewer
			// steps.
			host.StepMs = 250;
			// 61 s past the 5-minute lock: one minute has run, so 4 minutes are left and Bob is
			// told so.
			host.Run(61000);
			Assert.Contains(bob.Told, l => l.Contains(L("pillory-time-left", 4)));
			Assert.Equal(4, Board(host).LeftMin);

			// Four more minutes use up the term: he is told time is up and the board empties.
			host.Run(4 * 60000);
			Assert.Contains(bob.Told, l => l.Contains(L("pillory-time-up")));
			Assert.False(BlockStocks.IsStocked(bob.Entity));
			Assert.False(Board(host).Occupied);
		}

		[Fact]
		public void DeathAndBreakingTheBoardRelease()
		{
			var (host, alice, bob) = Setup();
			using var _ = host;
			Bind(bob, alice);
			host.Run(100);
			LockThroughDialog(host, alice, 10);

			// A heavy blow kills him (a prisoner may not end his own life by command).
			bob.Entity.ReceiveDamage(new DamageSource { Type = EnumDamageType.BluntAttack }, 1000);
			host.Run(100);
			Assert.False(bob.Entity.Alive);
			Assert.False(Board(host).Occupied);
			Assert.False(BlockStocks.IsStocked(bob.Entity));
			// A dead prisoner must free the board; Bob is respawned before the second half of the
			// test.
			host.Respawn(bob);

			// Moves the respawned Bob back next to the board before he is bound and locked again.
			bob.Entity.TeleportTo(new Vec3d(At.X + 1.5, At.Y, At.Z + 0.5));
			Bind(bob, alice);
			host.Run(100);
			LockThroughDialog(host, alice, 10);
			Assert.True(Board(host).Holds(bob.Entity));
			// Breaking the occupied board frees Bob and tells both players, as a key unlock does.
			Assert.True(alice.BreakBlock(At));
			host.Run(100);
			Assert.False(BlockStocks.IsStocked(bob.Entity));
			Assert.Contains(bob.Told, l => l.Contains(L("pillory-free-victim")));
			Assert.Contains(alice.Told, l => l.Contains(L("pillory-free-binder")));
		}

		[Fact]
		public void J7_HungerCageStarvesAndSneakingTogglesThePose()
		{
			var (host, alice, bob) = Setup("lhinsignia:cage-north");
			using var _ = host;
			Bind(bob, alice);
			host.Run(100);
			// Reads the hunger tree before sentencing, so max is the starting maximum saturation.
			var hunger = bob.Entity.WatchedAttributes.GetTreeAttribute("hunger");
			float max = hunger.GetFloat("maxsaturation", 0);

			// 10 minutes at 50 satiety a minute, for 3 days.
			SentenceThroughDialog(host, alice, 10, 50, 3);
			Assert.Equal(50f, Board(host).RateA);
			Assert.Equal(10, Board(host).LeftMin);

			// Sneaking toggles the cage pose: the first sneak sets the grip animation, the next
			// one sets the sit animation.
			bob.Sneak(true);
			host.Run(600);
			Assert.Equal(BlockPunish.GripAnim, bob.Entity.WatchedAttributes.GetString(BlockPillory.AnimKey));
			bob.Sneak(false);
			host.Run(600);
			bob.Sneak(true);
			host.Run(600);
			// The sit pose is checked on Bob's client copy, so the toggle must reach his client.
			Assert.Equal(BlockPunish.SitAnim, bob.ClientPlayer.Entity.WatchedAttributes.GetString(BlockPillory.AnimKey));
			bob.Sneak(false);

			host.StepMs = 250;
			// One full minute at 50 satiety a minute must lower the maximum saturation by 50,
			// within one decimal place.
			host.Run(60000);
			Assert.Contains(bob.Told, l => l.Contains(L("cage-starve", 50)));
			Assert.Equal(max - 50, bob.Entity.WatchedAttributes.GetTreeAttribute("hunger").GetFloat("maxsaturation", 0), 1);
		}

		[Fact]
		public void J8_FeedingThroughTheBarsSkipsTheNextHungerStep()
		{
			var (host, alice, bob) = Setup("lhinsignia:cage-north");
			using var _ = host;
			Bind(bob, alice);
			host.Run(100);
			SentenceThroughDialog(host, alice, 10, 50, 3);
			var hunger = bob.Entity.GetBehavior<EntityBehaviorHunger>();
			// Sets Bob's saturation to 100, so after the bread the check above 300 shows the feed
			// took effect.
			hunger.Saturation = 100;
			alice.TakeInHand("game:bread-spelt", 2);
			host.StepMs = 250;
			// Feeds half-way into the first minute, so the minute boundary comes in the later 31 s
			// run.
			host.Run(30000);

			alice.Interact(At);
			host.Run(100);

			// Feeding through the bars uses one of the two breads.
			Assert.Equal(1, alice.InventoryManager.ActiveHotbarSlot.StackSize);
			Assert.True(hunger.Saturation > 300);
			Assert.Contains(alice.Told, l => l.Contains(L("cage-fed-binder")));
			Assert.Contains(bob.Told, l => l.Contains(L("cage-fed-victim")));
			// Passing the minute mark after a feed gives the fed-minute notice and no starvation
			// message.
			host.Run(31000);
			Assert.Contains(bob.Told, l => l.Contains(L("cage-fed-minute")));
			Assert.DoesNotContain(bob.Told, l => l.Contains(L("cage-starve", 50)));
		}

		/// <summary>Bob sentenced at the headblock by Alice (charter in hotbar slot 1): 2 health and 10 % walk a strike for 3 days; the axe in her hand.</summary>
		static (GameHost.GameHost host, HostPlayer alice, HostPlayer bob) Headblock()
		{
			var (host, alice, bob) = Setup("lhinsignia:headblock-north");
			Give(alice, 1, "lhinsignia:charter-execution");
			Bind(bob, alice);
			host.Run(100);
			SentenceThroughDialog(host, alice, 2, 10, 3);
			alice.TakeInHand("lhinsignia:execaxe");
			host.Run(100);
			return (host, alice, bob);
		}

		[Fact]
		public void J9_ExecutionStrikesAddPenaltiesAndTheLastReleases()
		{
			var (host, alice, bob) = Headblock();
			using var _ = host;
			var health = bob.Entity.GetBehavior<EntityBehaviorHealth>();
			float hp = health.Health;

			// The execution axe deals no damage but adds one strike's penalty: -2 max health and
			// -0.1 walk speed, leaving 2 strikes.
			Assert.True(alice.Attack(bob.Entity));
			host.Run(100);
			Assert.Equal(hp, health.Health);
			Assert.Equal(-2f, Stat(bob, "maxhealthExtraPoints", "lhpunish"));
			Assert.Equal(-0.1f, Stat(bob, "walkspeed", "lhpunish"), 3);
			Assert.Equal(2, Board(host).Strikes);
			Assert.Contains(bob.Told, l => l.Contains(L("headblock-strike-victim", "2", 10)));
			Assert.Contains(alice.Told, l => l.Contains(L("headblock-strike-exe", 2)));

			alice.Attack(bob.Entity);
			alice.Attack(bob.Entity);
			// Two more strikes bring the total to three, so the penalty sums to 3 * -2 = -6; after
			// the 3.1 s run the board must be empty and Bob told he is free.
			host.Run(3100);
			Assert.Equal(-6f, Stat(bob, "maxhealthExtraPoints", "lhpunish"));
			Assert.False(Board(host).Occupied);
			Assert.Contains(bob.Told, l => l.Contains(L("headblock-free-victim")));
		}

		[Fact]
		public void StrikerWithoutTheCharterIsRefusedAndOtherWeaponsHurt()
		{
			var (host, alice, bob) = Headblock();
			using var _ = host;
			var carol = host.Join("Carol");
			carol.Entity.TeleportTo(alice.Entity.Pos.XYZ);
			carol.TakeInHand("lhinsignia:execaxe");
			host.Run(100);
			var health = bob.Entity.GetBehavior<EntityBehaviorHealth>();
			float hp = health.Health;

			// Carol holds the axe but no charter, so the blow is refused: no damage, no strike and
			// no penalty.
			carol.Attack(bob.Entity);
			host.Run(100);
			Assert.Contains(carol.Told, l => l.Contains(L("headblock-needcharter")));
			Assert.Equal(hp, health.Health);
			Assert.Equal(3, Board(host).Strikes);
			Assert.Equal(0f, Stat(bob, "maxhealthExtraPoints", "lhpunish"));

			// A knife is no execution: the blow lands as any other.
			carol.TakeInHand("game:knife-copper");
			host.Run(100);
			carol.Attack(bob.Entity);
			Assert.True(health.Health < hp);
			Assert.Equal(3, Board(host).Strikes);
		}

		[Fact]
		public void J10_PenaltiesAreSavedLoadedReappliedAndDecay()
		{
			var (host, alice, bob) = Headblock();
			// One strike leaves a saved penalty of -2 health and -0.1 walk for 3 days.
			alice.Attack(bob.Entity);
			host.Run(100);
			host.Save();
			// Copies the save data before disposing, because the next host is filled from this
			// copy.
			var saved = new Dictionary<string, byte[]>(host.Server.SaveGame.Data);
			host.Dispose();

			using var next = new GameHost.GameHost(HostTests.ModFolder(), typeof(ElbeVanModSystem).Assembly);
			// The saved data must be in place before Start, so the loaded penalty exists when Bob
			// joins.
			foreach (var kv in saved) next.Server.SaveGame.Data[kv.Key] = kv.Value;
			next.Start();
			var bob2 = next.Join("Bob");
			// Joining applies the loaded penalty and tells him of it.
			Assert.Equal(-2f, Stat(bob2, "maxhealthExtraPoints", "lhpunish"));
			Assert.Contains(bob2.Told, l => l.Contains(L("punish-title")));
			next.Chat(bob2, "/lhstatus");
			// Compares only the part of each status line before its first comma, so the remaining
			// values of the formatted lines need not match.
			Assert.Contains(bob2.Told, l => l.Contains(L("punish-hp", "2", 0).Split(',')[0]) && l.Contains(L("punish-walk", 10, 0).Split(',')[0]));

			// Respawn applies it again; four game days later the 3-day penalty is gone on the next 10 s tick.
			bob2.Entity.Stats.Remove("maxhealthExtraPoints", "lhpunish");
			next.Respawn(bob2);
			Assert.Equal(-2f, Stat(bob2, "maxhealthExtraPoints", "lhpunish"));
			// Moves the calendar 96 hours, 4 game days, past the 3-day penalty; 10.5 s of running
			// crosses one 10 s tick.
			next.Calendar.StartHours += 4 * 24;
			next.StepMs = 500;
			next.Run(10500);
			Assert.Equal(0f, Stat(bob2, "maxhealthExtraPoints", "lhpunish"));
			Assert.Equal(0f, Stat(bob2, "walkspeed", "lhpunish"));
		}

		[Fact]
		public void AdminListsAndClearsPenalties()
		{
			var (host, alice, bob) = Headblock();
			using var _ = host;
			alice.Attack(bob.Entity);
			host.Run(100);

			// Bob is no admin, so his list shows no penalty lines, while Alice's list shows Bob's.
			host.Chat(bob, "/lhpunish list");
			Assert.DoesNotContain(bob.Told, l => l.StartsWith("Bob:"));
			host.Chat(alice, "/lhpunish list");
			Assert.Contains(alice.Told, l => l.StartsWith("Bob:"));
			host.Chat(alice, "/lhpunish clear Nobody");
			// These two replies are fixed texts, not language entries, so they are matched
			// literally.
			Assert.Contains("Нет штрафов у Nobody", alice.Told);
			host.Chat(alice, "/lhpunish clear bob");
			// Clearing by the lower-case name still finds Bob; the reply names him with his own
			// capitals.
			Assert.Contains("Сняты штрафы: Bob", alice.Told);
			Assert.Equal(0f, Stat(bob, "maxhealthExtraPoints", "lhpunish"));
			host.Chat(bob, "/lhstatus");
			Assert.Contains(L("punish-none"), bob.Told);
		}

		[Fact]
		public void J15_SneakUseOfTheBrandingIronSetsItsTerm()
		{
			var (host, alice, bob) = Setup();
			using var _ = host;
			// Sneaking with the iron and using it on a player opens the term dialog instead of
			// branding.
			alice.TakeInHand("lhinsignia:brandingiron");
			alice.Sneak(true);
			host.Run(100);

			alice.Interact(bob.Entity);
			var dlg = Dialog<GuiDialogLHTerm>(alice);
			Assert.NotNull(dlg);
			// 500 days is beyond 12 months of 9 days.
			dlg.Root.Find<TubeSlider>().Drag(500);
			// Presses the plate whose text is the brand-term-ok entry; Single requires exactly one
			// such plate.
			Dialog<GuiDialogLHTerm>(alice).Root.Walk().OfType<Plate>().Single(pl => pl.Text == L("brand-term-ok")).Press();
			host.Run(200);

			// 500 days cap at 12 months of 9 days: 12 * 9 = 108, stored on the iron in the active
			// slot.
			Assert.Equal(108, alice.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetInt(ItemLHBrandingIron.DaysAttr, 0));
			// The same 108 must also be on Alice's client copy of the stack.
			Assert.Equal(108, alice.ClientPlayer.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetInt(ItemLHBrandingIron.DaysAttr, 0));
			Assert.Contains(alice.Told, l => l.Contains(L("brand-term-set", L("brand-term-value", 108, "12"))));
		}

		[Fact]
		public void J16_BrandingABoardedPlayerShowsHisNameToAll()
		{
			var (host, alice, bob) = Setup();
			using var _ = host;
			Bind(bob, alice);
			host.Run(100);
			LockThroughDialog(host, alice, 10);
			alice.TakeInHand("lhinsignia:brandingiron");
			host.Run(100);

			// A 3.1 s hold on a boarded player brands him; the brand lasts 27 days.
			Assert.True(alice.Interact(bob.Entity, holdMs: 3100));
			// Alice looks south, at Bob in the pillory.
			alice.Entity.Pos.Yaw = (float)Math.PI;
			host.Run(200);

			var wa = bob.Entity.WatchedAttributes;
			// The expiry is stored as game days, 27 past now, compared to one decimal place.
			Assert.Equal(host.Calendar.TotalDays + 27, wa.GetDouble(LHBrandSystem.UntilKey, 0), 1);
			Assert.Equal("Bob", wa.GetString(LHBrandSystem.NameKey));
			// Brands are also kept in the save game under their own key.
			Assert.True(host.Server.SaveGame.Data.ContainsKey("lhinsignia-brands"));
			Assert.Contains(bob.Told, l => l.Contains(L("brand-victim", 27)));
			Assert.Contains(alice.Told, l => l.Contains(L("brand-done", "Bob", 27)));
			// Alice's client draws the tag texture; no player carries the game's own name tag.
			Assert.Contains(alice.Client.Render.Frame, d => d.Kind == "2d" && alice.Client.Render.Textures[d.TextureId].Source == "cairo");
			// The player entity type must have no nametag behaviour on the client, and the log
			// must not report one missing.
			Assert.DoesNotContain(host.EntityTypes["game:player"].Client.BehaviorsAsJsonObj, b => b["code"].AsString() == "nametag");
			Assert.DoesNotContain(host.LogLines, l => l.Contains("no behaviour class nametag"));
		}

		[Fact]
		public void BrandNeedsABoardedTargetExpiresAndAdminsClearIt()
		{
			var (host, alice, bob) = Setup();
			using var _ = host;
			alice.TakeInHand("lhinsignia:brandingiron");
			host.Run(100);
			// Bob is not boarded yet, so the hold gives only the need-boarded notice and no
			// expiry.
			alice.Interact(bob.Entity, holdMs: 3100);
			host.Run(100);
			Assert.Contains(alice.Told, l => l.Contains(L("brand-need-boarded")));
			Assert.Equal(0, bob.Entity.WatchedAttributes.GetDouble(LHBrandSystem.UntilKey, 0));

			Bind(bob, alice);
			host.Run(100);
			LockThroughDialog(host, alice, 10);
			// Let go after 1 s: the iron cools off him and no brand is set.
			alice.Interact(bob.Entity, holdMs: 1000);
			host.Run(100);
			Assert.False(LHBrandSystem.IsBranded(bob.Entity));
			Assert.False(bob.Entity.WatchedAttributes.HasAttribute(LHRestraintFx.HeatKey));
			alice.Interact(bob.Entity, holdMs: 3100);
			host.Run(100);
			host.Chat(alice, "/lhbrand list");
			Assert.Contains(alice.Told, l => l.StartsWith("Bob:"));
			host.Chat(alice, "/lhbrand clear bob");
			// The brand clear reply repeats the name as typed, lower-case here.
			Assert.Contains("Клеймо снято: bob", alice.Told);
			Assert.Equal(0, bob.Entity.WatchedAttributes.GetDouble(LHBrandSystem.UntilKey, 0));

			// Branded again; 28 days on the 10 s tick lets it fade.
			alice.Interact(bob.Entity, holdMs: 3100);
			host.Run(100);
			Assert.True(LHBrandSystem.IsBranded(bob.Entity));
			// 28 days pass, beyond the 27-day brand; the next 10 s tick removes it and empties the
			// stored name.
			host.Calendar.StartHours += 28 * 24;
			host.StepMs = 500;
			host.Run(10500);
			Assert.False(LHBrandSystem.IsBranded(bob.Entity));
			Assert.Equal("", bob.Entity.WatchedAttributes.GetString(LHBrandSystem.NameKey));
			host.Chat(alice, "/lhbrand list");
			Assert.Contains("Клейм нет", alice.Told);
		}

		[Fact]
		public void J20_ClientsKeepABoardedBodyAtTheBoardsYaw()
		{
			var (host, alice, bob) = Setup("lhinsignia:pillory-east");
			using var _ = host;
			Bind(bob, alice);
			host.Run(100);
			LockThroughDialog(host, alice, 10);
			// Bob's copy on Alice's client; both yaws are zeroed so the next 100 ms must turn them
			// back.
			var copy = bob.ClientCopies[alice.Client].Entity;
			copy.BodyYaw = 0; copy.Pos.Yaw = 0;

			host.Run(100);

			// An east-facing pillory holds the body at yaw π/2, on Alice's copy and on Bob's own
			// client.
			float yaw = (float)Math.PI / 2;
			Assert.Equal(yaw, copy.BodyYaw, 3);
			Assert.Equal(yaw, copy.Pos.Yaw, 3);
			Assert.Equal(yaw, bob.ClientPlayer.Entity.BodyYaw, 3);
		}

		[Fact]
		public void J21_BoardInfoShowsTimeLeftAndPunishBoardsFaceThePlacer()
		{
			var (host, alice, bob) = Setup();
			using var _ = host;
			Bind(bob, alice);
			host.Run(100);
			LockThroughDialog(host, alice, 12);
			var cblock = alice.Client.World.BlockAccessor.GetBlock(At);
			// The block info on Alice's client shows the 12 minutes left.
			Assert.Contains(L("board-info-left", 12), cblock.GetPlacedBlockInfo(alice.Client.World, At, alice.ClientPlayer));

			// Alice stands west of the spot: the headblock faces west, its box turned with it.
			var spot = new BlockPos((int)alice.Entity.Pos.X + 4, At.Y, (int)alice.Entity.Pos.Z, 0);
			alice.TakeInHand("lhinsignia:headblock-north");
			Assert.True(alice.PlaceBlock(spot));
			var placed = host.Server.World.BlockAccessor.GetBlock(spot);
			// A north headblock placed from the west becomes the west variant.
			Assert.Equal("headblock-west", placed.Code.Path);
			var box = placed.GetSelectionBoxes(host.Server.World.BlockAccessor, spot).Single();
			// The turned selection box starts at X 0.25 and Z 0.
			Assert.Equal(0.25f, box.X1, 3);
			Assert.Equal(0f, box.Z1, 3);
			// Breaking it drops the north variant, whichever way it faced.
			Assert.Equal("headblock-north", placed.GetDrops(host.Server.World, spot, alice).Single().Collectible.Code.Path);
		}
	}
}
