// Tests: hoods, saps and knock-outs, shackles and their lock marks, the restraint rules, restraint effects, the Downed give-up guard and the bridges other mods call, all through the host.
using GameHost;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Xunit;

namespace ElbeVan.Tests
{
	/// <summary>
	/// Each test starts its own host, joins named players and drives them through client input,
	/// interactions and bridge calls, then checks watched attributes, inventory slots and the lines
	/// each player was told.
	/// </summary>
	public class RestraintTests
	{
		/// <summary>
		/// Formats a lhinsignia key in English with its arguments, so assertions compare against
		/// the text players receive rather than the bare key.
		/// </summary>
		static string L(string key, params object[] args) => Lang.GetL("en", "lhinsignia:" + key, args);

		/// <summary>
		/// Uses Contains, so a told line that wraps the formatted text in more words still counts.
		/// </summary>
		static bool Told(HostPlayer p, string key, params object[] args) => p.Told.Any(l => l.Contains(L(key, args)));

		/// <summary>
		/// MarkDirty flags the slot change so the game's slot-change handling sees it, as if the
		/// player had moved the item.
		/// </summary>
		static ItemStack Put(HostPlayer p, string inv, int slot, string code)
		{
			var s = p.InventoryManager.GetOwnInventory(inv)[slot];
			s.Itemstack = new ItemStack(p.Entity.World.GetItem(new AssetLocation(code)));
			s.MarkDirty();
			return s.Itemstack;
		}

		/// <summary>
		/// Fixed indices into the character inventory: 0 is the head slot and 5 the wrists slot
		/// used by the hood and shackle tests.
		/// </summary>
		static ItemSlot Head(HostPlayer p) => p.InventoryManager.GetOwnInventory("character")[0];
		static ItemSlot Wrists(HostPlayer p) => p.InventoryManager.GetOwnInventory("character")[5];
		/// <summary>
		/// A null stack or a missing attribute both read as not locked.
		/// </summary>
		static bool Locked(ItemStack s) => s?.Attributes.GetBool("lhlocked") == true;
		/// <summary>
		/// Every non-empty stack in the hotbar and backpack, where displaced or returned items are
		/// looked for.
		/// </summary>
		static IEnumerable<ItemStack> Carried(HostPlayer p) => new[] { "hotbar", "backpack" }
			.SelectMany(n => p.InventoryManager.GetOwnInventory(n)).Select(s => s.Itemstack).Where(s => s != null);

		/// <summary>Alice hoods Bob, who is knocked out for a moment through the bridge (as another mod would).</summary>
		static void HoodBob(GameHost.GameHost host, HostPlayer alice, HostPlayer bob)
		{
			// The 0.5 knock-out makes Bob helpless for the hood; the 600 ms run that follows
			// outlasts it, so Bob ends up awake but hooded.
			LHBridge.KnockOut(bob.Entity, 0.5f);
			alice.TakeInHand("lhinsignia:hood-sack");
			host.Run(100);
			alice.Interact(bob.Entity);
			host.Run(600);
		}

		/// <summary>Bob's click with one mouse button on his client: press and release.</summary>
		static void Click(GameHost.GameHost host, HostPlayer bob, bool right)
		{
			// Press then release of the same action; the hood struggle counts presses by button,
			// so the right flag decides the pull's side.
			var a = right ? EnumEntityAction.RightMouseDown : EnumEntityAction.LeftMouseDown;
			bob.Client.Input.Act(a, true);
			bob.Client.Input.Act(a, false);
			host.Run(100);
		}

		[Fact]
		public void HoodGoesOnAStunnedPlayer()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			// A shirt already in the head slot shows the hood pushing it off into Bob's carried
			// items rather than deleting it.
			Put(bob, "character", 0, "game:clothes-upperbody-shirt");
			// A negative walkspeed modifier under the lhstun key is enough for the hood to treat
			// Bob as stunned.
			bob.Entity.Stats.Set("walkspeed", "lhstun", -0.5f, false);
			alice.TakeInHand("lhinsignia:hood-sack");
			host.Run(100);

			alice.Interact(bob.Entity);
			host.Run(100);
			Assert.Equal("hood-sack", Head(bob).Itemstack?.Collectible.Code.Path);
			Assert.True(Locked(Head(bob).Itemstack));
			Assert.Contains(Carried(bob), s => s.Collectible.Code.Path == "clothes-upperbody-shirt");
			Assert.True(alice.InventoryManager.ActiveHotbarSlot.Empty);
			// Read on Bob's client entity, which shows the hooded flag reached the client.
			Assert.True(bob.ClientPlayer.Entity.WatchedAttributes.GetBool(LHHoodSystem.HoodedKey));
			Assert.True(Told(bob, "hood-on-msg"));
			Assert.True(Told(alice, "hood-on-ok"));
			// The success path must not also show the not-stunned notice.
			Assert.DoesNotContain(alice.Told, l => l.Contains(L("hood-notstunned")));
		}

		[Fact]
		public void HoodNeedsAStunnedTargetWithinThreeBlocks()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			alice.TakeInHand("lhinsignia:hood-sack");
			host.Run(100);

			// Not stunned: the client's notice, nothing changes.
			alice.Interact(bob.Entity);
			host.Run(100);
			Assert.True(Told(alice, "hood-notstunned"));
			Assert.True(Head(bob).Empty);

			// Stunned but four blocks away: silent.
			bob.Entity.Stats.Set("walkspeed", "lhpinned", -1f, false);
			// Four blocks along X puts Bob past the three-block reach.
			bob.Entity.Pos.X = alice.Entity.Pos.X + 4;
			host.Run(100);
			// Snapshot of Alice's told lines, so the check below proves the refusal sent no
			// message at all.
			int told = alice.Told.Count;
			alice.Interact(bob.Entity);
			host.Run(100);
			Assert.True(Head(bob).Empty);
			Assert.Equal(told, alice.Told.Count);
		}

		[Fact]
		public void HoodedPlayerStrugglesFreeWithAlternatingClicks()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			HoodBob(host, alice, bob);
			Assert.False(LHKeys.IsKnockedOut(bob.Entity));

			// The client darkens the view with the sack and shows the progress panel.
			host.Run(50);
			// A draw spanning the full frame width with a 64-wide texture is the sack overlay on
			// Bob's view.
			Assert.Contains(bob.Client.Render.Frame, d => d.Width == bob.Client.Render.FrameWidth && bob.Client.Render.Textures[d.TextureId].Width == 64);
			Assert.NotEmpty(LhHud.Shown(bob.Client));
			// The progress panel appears only on the hooded player's client.
			Assert.Empty(LhHud.Shown(alice.Client));

			// A second click with the same button is not a pull.
			Click(host, bob, false);
			Click(host, bob, false);
			// The first left click counts as one pull and the repeated left click adds nothing,
			// giving 1 of the 14 pulls needed.
			Assert.Equal(1f / 14, bob.Entity.WatchedAttributes.GetFloat(LHHoodSystem.ProgKey), 3);
			// The strain counter rose with the pull.
			Assert.True(bob.Entity.WatchedAttributes.GetInt("lhstrainN") >= 1);
			// Even i clicks right; after the left clicks every click alternates, so 13 more pulls
			// bring the total to 14 of 14 and free Bob.
			for (int i = 0; i < 13; i++) Click(host, bob, i % 2 == 0);

			Assert.False(bob.Entity.WatchedAttributes.GetBool(LHHoodSystem.HoodedKey));
			Assert.True(Head(bob).Empty);
			var back = Assert.Single(Carried(bob), s => s.Collectible.Code.Path == "hood-sack");
			// The returned hood carries no lock, so it is an ordinary item again.
			Assert.False(Locked(back));
			Assert.True(Told(bob, "hood-off-msg"));
			host.Run(50);
			Assert.Empty(LhHud.Shown(bob.Client));
		}

		[Fact]
		public void HoodProgressResetsOnAHitAndDecaysWhenIdle()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			HoodBob(host, alice, bob);
			// Four alternating clicks starting with the right button are four pulls: 4/14, about
			// 0.286.
			for (int i = 0; i < 4; i++) Click(host, bob, i % 2 == 0);
			float prog = bob.Entity.WatchedAttributes.GetFloat(LHHoodSystem.ProgKey);
			Assert.Equal(4f / 14, prog, 3);

			// Idle for more than 3 s: the progress falls.
			host.Run(4000);
			// The lower bound shows idle time only lowers the progress instead of resetting it.
			Assert.InRange(bob.Entity.WatchedAttributes.GetFloat(LHHoodSystem.ProgKey), 0.01f, prog - 0.01f);

			// A blow (through the lhbound behaviour) zeroes it, with a notice.
			alice.TakeInHand("game:knife-copper");
			alice.Attack(bob.Entity);
			host.Run(100);
			Assert.Equal(0f, bob.Entity.WatchedAttributes.GetFloat(LHHoodSystem.ProgKey));
			Assert.True(Told(bob, "hood-reset-msg"));

			// Knocked out: clicks are swallowed silently.
			LHBridge.KnockOut(bob.Entity, 2);
			host.Run(100);
			Click(host, bob, true);
			Click(host, bob, false);
			Assert.Equal(0f, bob.Entity.WatchedAttributes.GetFloat(LHHoodSystem.ProgKey));
		}

		[Fact]
		public void HoodUpkeepPutsAMovedHoodBackAndUnlocksStrayCopies()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			HoodBob(host, alice, bob);

			// Bob moves the hood off his head into his backpack.
			var bag = bob.InventoryManager.GetOwnInventory("backpack")[0];
			bag.Itemstack = Head(bob).TakeOutWhole();
			Head(bob).MarkDirty(); bag.MarkDirty();
			host.Run(300);
			// Within 300 ms the upkeep has put the locked hood back on the head and cleared the
			// backpack slot.
			Assert.True(Locked(Head(bob).Itemstack));
			Assert.True(bag.Empty);

			// A locked copy held by a player who is not hooded becomes a plain hood within the 5 s sweep.
			var copy = Put(alice, "backpack", 1, "lhinsignia:hood-sack");
			copy.Attributes.SetBool("lhlocked", true);
			// 5.1 s is just past the sweep interval, so at least one sweep has run.
			host.Run(5100);
			Assert.False(Locked(alice.InventoryManager.GetOwnInventory("backpack")[1].Itemstack));
			// Bob is still hooded, so his own locked hood is left locked.
			Assert.True(Locked(Head(bob).Itemstack));
		}

		[Fact]
		public void SapFromBehindKnocksOutUntilWake()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			alice.TakeInHand("lhinsignia:sap");
			host.Run(100);

			// With both players at their default facing the blow counts as from behind.
			Assert.True(alice.Attack(bob.Entity));
			host.Run(100);

			Assert.Equal(10f, bob.Entity.WatchedAttributes.GetFloat(LHKnockoutSystem.LeftKey));
			Assert.True(bob.Entity.Stats["walkspeed"].ValuesByKey.ContainsKey(LHKnockoutSystem.StatCode));
			var health = bob.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
			// Full health shows the sap knocks out without dealing damage.
			Assert.Equal(health.MaxHealth, health.Health);
			// The hit message carries the ten seconds of the knock-out.
			Assert.True(Told(alice, "sap-hit-msg", 10f));
			Assert.True(Told(bob, "sap-victim-msg"));

			// The victim's client swallows input, holds the camera, plays the pose and dims the screen.
			host.Run(200);
			Assert.False(bob.Client.Input.Act(EnumEntityAction.Forward, true));
			// The same input still works on Alice's client, so only the victim's input is
			// swallowed.
			Assert.True(alice.Client.Input.Act(EnumEntityAction.Forward, true));
			float yaw = bob.ClientPlayer.CameraYaw;
			bob.ClientPlayer.CameraYaw = yaw + 1;
			host.Run(50);
			// The camera is forced back to the yaw it held within 50 ms.
			Assert.Equal(yaw, bob.ClientPlayer.CameraYaw);
			Assert.True(bob.Client.World.GetEntityById(bob.Entity.EntityId).AnimManager.IsAnimationActive(LHKnockoutSystem.Anim));
			Assert.True(alice.Client.World.GetEntityById(bob.Entity.EntityId).AnimManager.IsAnimationActive(LHKnockoutSystem.Anim));
			// The screen effect target at index 14 is the dimming this knock-out drives.
			Assert.True(ScreenFx.Target[14] > 0.9f);

			// Counts down in steps and wakes with immunity and a notice.
			host.Run(8000);
			// About 8.35 s after the blow (100 + 200 + 50 + 8000 ms), the 10 s knock-out has
			// roughly 1.65 left; the range leaves room for the countdown's steps.
			Assert.InRange(bob.Entity.WatchedAttributes.GetFloat(LHKnockoutSystem.LeftKey), 1.25f, 2f);
			// Two more seconds pass the full ten, so the countdown reaches zero.
			host.Run(2000);
			Assert.Equal(0f, bob.Entity.WatchedAttributes.GetFloat(LHKnockoutSystem.LeftKey));
			Assert.False(bob.Entity.Stats["walkspeed"].ValuesByKey.ContainsKey(LHKnockoutSystem.StatCode));
			Assert.True(Told(bob, "sap-wake-msg"));
			// Immunity is checked against the host's elapsed time right after waking.
			Assert.True(LHKnockoutSystem.IsImmune(bob.Entity, host.ElapsedMilliseconds));
			Assert.True(bob.Client.World.GetEntityById(bob.Entity.EntityId).AnimManager.IsAnimationActive(LHKnockoutSystem.AnimGetUp));
			Assert.Equal(0f, ScreenFx.Target[14]);
			// Input stays locked through the get-up, then comes back.
			Assert.False(bob.Client.Input.Act(EnumEntityAction.Forward, true));
			host.Run(2000);
			Assert.True(bob.Client.Input.Act(EnumEntityAction.Forward, true));
		}

		[Fact]
		public void SapMissesGiveTheirNoticeAndTheMissCooldown()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			alice.TakeInHand("lhinsignia:sap");
			// Reads the victim's remaining knock-out time at the moment of the call.
			float Left() => bob.Entity.WatchedAttributes.GetFloat(LHKnockoutSystem.LeftKey);

			// Sneaking with a shield in the off hand.
			Put(bob, "hotbar", 10, "game:shield-wood");
			bob.Sneak(true);
			host.Run(100);
			alice.Attack(bob.Entity);
			host.Run(100);
			Assert.True(Told(alice, "sap-shield-msg"));
			// The miss cooldown: 3 s, told in whole seconds.
			alice.Attack(bob.Entity);
			host.Run(100);
			// The second swing comes within 100 ms of the miss, and the cooldown is reported as 3
			// whole seconds.
			Assert.True(Told(alice, "sap-cooldown-msg", 3));
			bob.Sneak(false);
			// Three seconds wait out the miss cooldown before the next case.
			host.Run(3000);

			// Facing the attacker.
			bob.Entity.Pos.Yaw = (float)Math.PI / 2;
			alice.Attack(bob.Entity);
			host.Run(100);
			Assert.True(Told(alice, "sap-front-msg"));
			Assert.True(Told(bob, "sap-front-victim-msg"));
			bob.Entity.Pos.Yaw = 0;
			host.Run(3000);

			// A plate helmet is above chain tier.
			Put(bob, "character", 12, "game:armor-head-plate-iron");
			alice.Attack(bob.Entity);
			host.Run(100);
			Assert.True(Told(alice, "sap-helmet-msg"));
			Assert.True(Told(bob, "sap-helmet-victim-msg"));
			// The blocked strike leaves no knock-out time at all.
			Assert.Equal(0f, Left());
			host.Run(3000);

			// A chain helmet lets the strike through, for the helmet's seconds.
			Put(bob, "character", 12, "game:armor-head-chain-iron");
			alice.Attack(bob.Entity);
			host.Run(100);
			// The chain helmet's tier sets the knock-out to 4 s instead of the bare 10 s.
			Assert.Equal(4f, Left());
			// 4.1 s later the shortened knock-out has run out.
			host.Run(4100);
			Assert.Equal(0f, Left());

			// After the full cooldown, the woken victim is still immune.
			host.Run(16000);
			alice.Attack(bob.Entity);
			host.Run(100);
			Assert.True(Told(alice, "sap-immune-msg"));
			Assert.Equal(0f, Left());
		}

		[Fact]
		public void ShacklesGoOnAHelplessPlayerAndTheFittingKeyTakesThemOff()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			// An iron ingot in slot 0 and the shackles in slot 1 are the inputs the key recipe
			// draws on here.
			alice.TakeInHand("game:ingot-iron");
			alice.SelectHotbarSlot(1);
			alice.TakeInHand("lhinsignia:shackles-open");
			var key = alice.Craft("lhinsignia:shacklekey");
			Assert.NotNull(key);
			// The mark is read off the held shackles before they leave Alice's hand.
			string mark = ItemLHShackles.LockOf(alice.InventoryManager.ActiveHotbarSlot.Itemstack);
			// Five units of knock-out make Bob helpless for the whole 2.6 s hold.
			LHBridge.KnockOut(bob.Entity, 5);
			host.Run(100);

			alice.Interact(bob.Entity, holdMs: 2600);
			host.Run(100);

			Assert.True(alice.InventoryManager.ActiveHotbarSlot.Empty);
			Assert.Equal("shackles-worn", Wrists(bob).Itemstack?.Collectible.Code.Path);
			Assert.True(Locked(Wrists(bob).Itemstack));
			// Checked on Bob's client entity, so the shackled state reached the client.
			Assert.True(LHShackleSystem.IsShackled(bob.ClientPlayer.Entity));
			Assert.Equal(mark, bob.Entity.WatchedAttributes.GetString(LHShackleSystem.LockAttr));
			// The binder's player UID is stored on the prisoner.
			Assert.Equal(alice.PlayerUID, bob.Entity.WatchedAttributes.GetString(LHShackleSystem.ShackledByKey));
			Assert.True(Told(bob, "shackles-on-victim"));
			Assert.True(Told(alice, "shackles-on-binder", mark));

			// The key crafted from them opens them, and the shackles come back with their mark.
			var hotbar = alice.InventoryManager.GetHotbarInventory();
			// The crafted key's slot is found by item type rather than assumed.
			alice.SelectHotbarSlot(Enumerable.Range(0, hotbar.Count).First(i => hotbar[i].Itemstack?.Collectible is ItemLHShackleKey));
			alice.Interact(bob.Entity, holdMs: 2100);
			host.Run(100);

			Assert.False(LHShackleSystem.IsShackled(bob.Entity));
			Assert.True(Wrists(bob).Empty);
			// The returned shackles are open and keep the same lock mark, so the same key still
			// fits them.
			Assert.Contains(Carried(alice), s => s.Collectible is ItemLHShackles { IsOpen: true } && ItemLHShackles.LockOf(s) == mark);
			Assert.True(Told(bob, "shackles-off-victim"));
			Assert.True(Told(alice, "shackles-off-binder"));
		}

		[Fact]
		public void ShacklesRefuseFreeOrShackledTargetsAndWrongKeysAndDeathReleasesThem()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			// Two shackles, so one is left for the already-shackled attempt.
			alice.TakeInHand("lhinsignia:shackles-open", 2);
			host.Run(100);

			alice.Interact(bob.Entity, holdMs: 2600);
			host.Run(100);
			// A free, awake Bob is refused as not helpless.
			Assert.True(Told(alice, "shackles-need-helpless"));
			Assert.False(LHShackleSystem.IsShackled(bob.Entity));

			// A 20 knock-out keeps Bob helpless through both attempts below.
			LHBridge.KnockOut(bob.Entity, 20);
			host.Run(100);
			alice.Interact(bob.Entity, holdMs: 2600);
			host.Run(100);
			Assert.True(LHShackleSystem.IsShackled(bob.Entity));
			alice.Interact(bob.Entity, holdMs: 2600);
			host.Run(100);
			Assert.True(Told(alice, "shackles-already"));
			// The refused second attempt used no shackles: one of the two remains.
			Assert.Equal(1, alice.InventoryManager.ActiveHotbarSlot.StackSize);

			// A blank key does not fit.
			alice.SelectHotbarSlot(1);
			// A fresh key taken from nothing has no lock mark, so it cannot match Bob's shackles.
			alice.TakeInHand("lhinsignia:shacklekey");
			alice.Interact(bob.Entity, holdMs: 2100);
			host.Run(100);
			Assert.True(Told(alice, "shacklekey-wrong"));
			Assert.True(LHShackleSystem.IsShackled(bob.Entity));

			// Death releases them: the shackles drop at the body.
			bob.Entity.Die(EnumDespawnReason.Death, new DamageSource());
			host.Run(100);
			Assert.False(LHShackleSystem.IsShackled(bob.Entity));
			// The dropped shackles come back open.
			Assert.Contains(host.Server.World.Entities.Values, e => e is EntityItem { Itemstack.Collectible: ItemLHShackles { IsOpen: true } });
		}

		[Fact]
		public void OpenShacklesGetALockMarkWhenCraftedOrFirstSlotted()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			alice.TakeInHand("game:ingot-iron", 4);

			// Four ingots are enough to craft the shackles directly.
			var crafted = alice.Craft("lhinsignia:shackles-open");
			// A mark is one capital letter, a dash and two digits.
			Assert.Matches(@"^\p{Lu}-\d\d$", ItemLHShackles.LockOf(crafted));
			// Clears the crafted shackles so the key craft below can only use the slotted pair.
			foreach (var s in alice.InventoryManager.GetHotbarInventory().Where(s => s.Itemstack?.Collectible is ItemLHShackles)) s.Itemstack = null;

			// Landing in a slot on the server marks blank shackles; the key made with them carries the same mark.
			var slotted = new ItemStack(host.Server.World.GetItem(new AssetLocation("lhinsignia:shackles-open")));
			// Giving through the server's inventory manager lands the stack in a slot, which marks
			// it; the mark is then read off the same stack object.
			Assert.True(alice.InventoryManager.TryGiveItemstack(slotted, true));
			string mark = ItemLHShackles.LockOf(slotted);
			Assert.Matches(@"^\p{Lu}-\d\d$", mark);
			var key = alice.Craft("lhinsignia:shacklekey");
			// The key copies the mark of the shackles it was crafted with.
			Assert.Equal(mark, ItemLHShackles.LockOf(key));
		}

		[Fact]
		public void ShackleUpkeepStopsSprintAndRestoresTheToken()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			alice.TakeInHand("lhinsignia:shackles-open");
			LHBridge.KnockOut(bob.Entity, 3);
			host.Run(100);
			alice.Interact(bob.Entity, holdMs: 2600);
			// The 3 s run outlasts the knock-out, leaving Bob awake but shackled.
			host.Run(3000);
			Assert.False(LHKeys.IsKnockedOut(bob.Entity));

			// The client blocks the sprint key and plays the shackled pose.
			Assert.False(bob.Sprint(true));
			Assert.True(bob.Client.World.GetEntityById(bob.Entity.EntityId).AnimManager.IsAnimationActive(LHShackleSystem.Anim));
			// The server stops a sprint that got through.
			bob.Entity.ServerControls.Sprint = true;
			host.Run(500);
			// Within 500 ms the server has cleared a sprint flag set directly on its controls.
			Assert.False(bob.Entity.ServerControls.Sprint);

			// The token moved into the hotbar is purged and a new one goes back on the wrists.
			var moved = bob.InventoryManager.GetHotbarInventory()[3];
			moved.Itemstack = Wrists(bob).TakeOutWhole();
			Wrists(bob).MarkDirty(); moved.MarkDirty();
			host.Run(500);
			// The moved copy is purged and a new locked one sits on the wrists again.
			Assert.True(moved.Empty);
			Assert.True(Locked(Wrists(bob).Itemstack));
		}

		[Fact]
		public void HelplessPlayersCannotActOrKillThemselves()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			var lamp = host.Server.World.GetBlock(new AssetLocation("lhinsignia:walllamp-north"));
			// A lamp block to try breaking, placed near both players.
			var at = new BlockPos(514, 110, 516, 0);
			host.Server.World.BlockAccessor.SetBlock(lamp.BlockId, at);
			alice.TakeInHand("lhinsignia:shackles-open");
			LHBridge.KnockOut(bob.Entity, 3);
			host.Run(100);

			// Knocked out: silently refused.
			Assert.False(bob.BreakBlock(at));
			alice.Interact(bob.Entity, holdMs: 2600);
			host.Run(2500);
			Assert.True(LHShackleSystem.IsShackled(bob.Entity));
			// After 2.5 s the knock-out is over but the shackles remain, so the refusals below
			// come from the shackles.
			Assert.False(LHKeys.IsKnockedOut(bob.Entity));

			bob.TakeInHand(lamp.Code.ToString());
			Assert.False(bob.PlaceBlock(new BlockPos(514, 111, 518, 0)));
			bob.TakeInHand("game:knife-copper");
			Assert.False(bob.BreakBlock(at));
			Assert.False(bob.Attack(alice.Entity));
			Assert.False(bob.StartInteract(alice.Entity));
			host.Run(100);
			Assert.Equal(lamp.BlockId, host.Server.World.BlockAccessor.GetBlock(at).BlockId);
			// Air at the target position confirms the placement attempt left no block.
			Assert.Equal(0, host.Server.World.BlockAccessor.GetBlock(new BlockPos(514, 111, 518, 0)).BlockId);
			var health = alice.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
			// Alice at full health shows the knife attack never landed.
			Assert.Equal(health.MaxHealth, health.Health);
			Assert.True(Told(bob, "shackles-no-action"));

			// The shackle system's chat guard stops the command before the command's own precondition.
			host.Chat(bob, "/kill");
			host.Run(100);
			Assert.True(bob.Entity.Alive);
			// Bob survives /kill and gets the shackles' own notice.
			Assert.True(Told(bob, "shackles-no-kill"));
		}

		[Fact]
		public void RestraintCountersPlayEffectsOnNearbyClientsOncePerRise()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			host.Run(200);
			// Baseline particle count, so the check below needs only an increase.
			int particles = alice.Client.World.ParticlesSpawned;

			LHRestraintFx.BrandHeat(bob.Entity, 0.8f);
			host.Run(200);
			Assert.True(alice.Client.World.ParticlesSpawned > particles);
			Assert.Contains(alice.Client.World.Sounds, s => s.StartsWith("game:sounds/sizzle"));
			// The heat value 0.8 is passed straight to screen effect target 16.
			Assert.Equal(0.8f, ScreenFx.Target[16], 3);

			LHRestraintFx.Branded(bob.Entity);
			host.Run(500);
			// The finishing sound plays once on each client, not again on later ticks.
			Assert.Single(alice.Client.World.Sounds, s => s.StartsWith("game:sounds/effect/extinguish1"));
			Assert.Single(bob.Client.World.Sounds, s => s.StartsWith("game:sounds/effect/extinguish1"));
			Assert.Equal(0f, ScreenFx.Target[16]);
			Assert.True(ScreenFx.Target[17] > 0.5f);
			Assert.True(bob.Client.World.CameraShake >= 0.5f);
			// Camera shake reaches only the branded player's client.
			Assert.Equal(0f, alice.Client.World.CameraShake);

			LHRestraintFx.Strain(bob.Entity);
			host.Run(100);
			// The strain sound plays once on the nearby client.
			Assert.Single(alice.Client.World.Sounds, s => s.StartsWith("game:sounds/effect/ropestretch"));
			Assert.True(ScreenFx.Target[18] > 0.5f);
		}

		[Fact]
		public void DownedGiveUpTakesTwiceAsLongForAPrisoner()
		{
			// One client: the guard's transpiler patches the one static method once per client system, as in the game (one client per process).
			using var host = new GameHost.GameHost(HostTests.ModFolder(), typeof(ElbeVanModSystem).Assembly) { EnabledMods = { "downed" } }.Start();
			var bob = host.Join("Bob");
			// The Downed mod's HUD on Bob's client, whose Holding flag stands for holding the
			// give-up key.
			var hud = bob.Client.ModLoader.GetModSystem<Downed.DownedModSystem>().Hud;
			// The guard's patch is in place on the tick target.
			Assert.NotNull(HarmonyLib.Harmony.GetPatchInfo(LHDownedGuardSystem.TickTarget()));

			// Downs Bob with 100 blunt damage, then holds give-up; for 3000 ms he must be alive at
			// 2700 ms and dead by 3200 ms after the hold starts.
			void GiveUpAfter(int ms)
			{
				bob.Entity.ReceiveDamage(new DamageSource { Type = EnumDamageType.BluntAttack }, 100);
				host.Run(100);
				Assert.True(bob.Entity.WatchedAttributes.GetBool("downed"));
				hud.Holding = true;
				host.Run(ms - 300);
				Assert.True(bob.Entity.Alive);
				host.Run(500);
				Assert.False(bob.Entity.Alive);
				host.Respawn(bob);
				host.Run(100);
			}

			// A free player gives up after the mod's 3 s, a bound one after 6 s.
			GiveUpAfter(3000);
			// A null captor still binds Bob, making him a prisoner for the second run.
			Assert.True(LHBridge.BindCaptive(null, bob.Entity));
			GiveUpAfter(6000);
		}

		[Fact]
		public void WithoutTheDownedModNothingIsPatched()
		{
			using var host = HostTests.StartHost();
			var bob = host.Join("Bob");
			host.Run(100);
			// No patch without the Downed mod, and Bob's client logs a warning naming it.
			Assert.Null(HarmonyLib.Harmony.GetPatchInfo(LHDownedGuardSystem.TickTarget()));
			Assert.Contains(bob.Client.Logger.Lines, l => l.Contains("Warning") && l.Contains("Downed"));
		}

		[Fact]
		public void BridgesDoWhatOtherModsAskFor()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			// A guard entity eight blocks east of spawn acts as the captor for the bridge calls.
			var guard = host.Server.World.Spawn(new EntityAgent { Code = new AssetLocation("game", "guard"), Pos = new EntityPos { X = 520, Y = 110, Z = 512 } }, null);

			LHBridge.KnockOut(bob.Entity, 5);
			host.Run(200);
			Assert.True(LHKeys.IsKnockedOut(bob.ClientPlayer.Entity));
			Assert.True(ScreenFx.Target[14] > 0.9f);
			// Waking with false leaves Bob without immunity, as the next checks show.
			LHBridge.Wake(bob.Entity, false);
			host.Run(100);
			Assert.False(LHKeys.IsKnockedOut(bob.Entity));
			Assert.False(LHKnockoutSystem.IsImmune(bob.Entity, host.ElapsedMilliseconds));
			Assert.Equal(0f, ScreenFx.Target[14]);

			Assert.True(LHBridge.BindCaptive(guard, bob.Entity));
			Assert.True(LHBindSystem.IsBound(bob.Entity));
			LHBridge.LeadCaptive(bob.Entity, guard);
			Assert.Equal(guard.EntityId, bob.Entity.WatchedAttributes.GetLong("lhleashBy"));
			LHBridge.LeadCaptive(bob.Entity, null);
			// Leading with a null leader clears the leash id to zero.
			Assert.Equal(0L, bob.Entity.WatchedAttributes.GetLong("lhleashBy"));

			var pillory = host.Server.World.GetBlock(new AssetLocation("lhinsignia:pillory-north"));
			var near = new BlockPos(516, 110, 512, 0); var far = new BlockPos(560, 110, 512, 0);
			host.Server.World.BlockAccessor.SetBlock(pillory.BlockId, far);
			host.Server.World.BlockAccessor.SetBlock(pillory.BlockId, near);
			var boards = LHBridge.FindBoards(guard, 10);
			// The near pillory is four blocks from the guard and the far one forty, so a radius of
			// 10 finds only the near one.
			Assert.Equal(new[] { near }, boards);

			// Alice is not bound, so she cannot be locked in; bound Bob can.
			Assert.False(LHBridge.LockCaptive(near, alice.Entity, guard, 30));
			Assert.True(LHBridge.LockCaptive(near, bob.Entity, guard, 30));
			Assert.True(BlockStocks.IsStocked(bob.Entity));
			// An occupied pillory is no longer returned as a free board.
			Assert.Empty(LHBridge.FindBoards(guard, 10));
		}
	}
}
