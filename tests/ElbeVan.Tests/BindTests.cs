// Tests: ropes, leashes and searching a captive through the host: the bind contest, tugging free, untying, the lead, bound upkeep, the loot window, take-all, the evidence tab, hand rules and the bridges.
using ElbeVan;
using ElbeVan.Evidence;
using GameHost;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Xunit;

namespace ElbeVan.Tests
{
	/// <summary>
	/// Each test starts its own host, joins players into it and advances it with host.Run so that
	/// server ticks, network traffic and client updates take place before the assertions.
	/// </summary>
	public class BindTests
	{
		/// <summary>
		/// Renders a lang key in English with its arguments, so assertions compare against the text
		/// a player actually sees.
		/// </summary>
		static string En(string key, params object[] args) => Lang.GetL("en", key, args);
		/// <summary>
		/// Matches on the end of each told line, so any text in front of the message does not
		/// matter; it looks at every line told so far, not only the latest.
		/// </summary>
		static bool WasTold(HostPlayer p, string key) => p.Told.Any(l => l.EndsWith(En(key)));

		/// <summary>
		/// Maps each direction's English word back to its arrow key, so a hint that names a word
		/// can be answered with the matching press.
		/// </summary>
		static readonly Dictionary<string, GlKeys> Arrow = new()
		{
			[En("lhinsignia:tug-up")] = GlKeys.Up, [En("lhinsignia:tug-right")] = GlKeys.Right,
			[En("lhinsignia:tug-down")] = GlKeys.Down, [En("lhinsignia:tug-left")] = GlKeys.Left,
		};
		/// <summary>
		/// Indexed by the captive's RopeNextKey value: 0 Up, 1 Right, 2 Down, 3 Left.
		/// </summary>
		static readonly GlKeys[] Dirs = { GlKeys.Up, GlKeys.Right, GlKeys.Down, GlKeys.Left };

		/// <summary>The binder presses the arrow the last hint named until the contest ends; returns the presses made.</summary>
		static int PlayContest(GameHost.GameHost host, HostPlayer binder, int maxPresses = 200)
		{
			for (int n = 0; n < maxPresses; n++)
			{
				// Null until the contest has named a direction; the latest hint wins because each
				// press makes the contest name a new one.
				string hint = binder.Told.LastOrDefault(l => Arrow.Keys.Any(w => l.EndsWith(En("lhinsignia:bind-hint-binder", w))));
				// The done and no-rope checks cover everything told so far, so the loop ends on
				// the first pass after either message.
				if (hint == null || WasTold(binder, "lhinsignia:bind-done-binder") || WasTold(binder, "lhinsignia:bind-no-rope")) return n;
				string word = Arrow.Keys.First(w => hint.EndsWith(En("lhinsignia:bind-hint-binder", w)));
				binder.Client.Event.PressKey(Arrow[word]);
				host.Run(150);
			}
			// Reaching the budget means the contest never ended; the win test asserts fewer
			// presses than this.
			return maxPresses;
		}

		/// <summary>Host with Alice (holding a rope) and Bob next to her, whom Alice binds through the contest.</summary>
		static (GameHost.GameHost host, HostPlayer alice, HostPlayer bob) Bound()
		{
			// Not disposed here: the caller takes over the host and disposes it with "using var _
			// = host".
			var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			alice.TakeInHand("lhinsignia:bindrope");
			host.Run(100);
			// A 100 ms interaction with the rope in hand starts the bind contest rather than
			// binding at once.
			alice.Interact(bob.Entity, holdMs: 100);
			host.Run(100);
			PlayContest(host, alice);
			host.Run(100);
			// Every test built on this helper can rely on a bound captive from the start.
			Assert.True(LHBindSystem.IsBound(bob.Entity));
			return (host, alice, bob);
		}

		[Fact]
		public void WinningTheContestBindsTheTargetWithTheBindersRope()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			alice.TakeInHand("lhinsignia:bindrope");
			host.Run(100);

			alice.Interact(bob.Entity, holdMs: 100);
			host.Run(100);
			// The binder's HUD shows the contest panel.
			Assert.Contains(LhHud.Shown(alice.Client).SelectMany(w => w.Walk()).OfType<Text>(), t => t.Data == En("lhinsignia:bind-hud-title-binder"));
			int presses = PlayContest(host, alice);
			host.Run(100);

			// At least one press is needed to win, and the upper bound shows the contest ended
			// before the 200-press budget.
			Assert.InRange(presses, 1, 199);
			var wa = bob.Entity.WatchedAttributes;
			Assert.True(wa.GetBool(LHBindSystem.BoundKey));
			Assert.Equal(alice.PlayerUID, wa.GetString(LHBindSystem.TiedKey));
			// The rope leaves the binder's hand and is kept as an itemstack in the captive's
			// watched attributes, where the break test later drops it from.
			Assert.IsType<ItemLHRope>(wa.GetItemstack(LHBindSystem.StackKey)?.Collectible);
			Assert.Null(alice.InventoryManager.ActiveHotbarSlot.Itemstack);
			Assert.True(WasTold(alice, "lhinsignia:bind-done-binder"));
			Assert.True(WasTold(bob, "lhinsignia:bind-done-victim"));
			// Checked on the captive's own client copy, showing that the bound flag reaches
			// clients through watched-attribute sync.
			Assert.True(bob.ClientPlayer.Entity.WatchedAttributes.GetBool(LHBindSystem.BoundKey));
		}

		[Fact]
		public void ContestFailsAfterThreeSecondsWithoutAPressAndKeepsTheRope()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			alice.TakeInHand("lhinsignia:bindrope");
			host.Run(100);
			alice.Interact(bob.Entity, holdMs: 100);
			// 3500 ms with no press runs past the three-second limit the test's name sets.
			host.Run(3500);

			Assert.True(WasTold(alice, "lhinsignia:bind-fail-binder"));
			Assert.True(WasTold(bob, "lhinsignia:bind-fail-victim"));
			Assert.False(LHBindSystem.IsBound(bob.Entity));
			Assert.True(ItemLHRope.IsRope(alice.InventoryManager.ActiveHotbarSlot.Itemstack));
			// With the contest over, arrow keys of the unbound target are not taken.
			Assert.False(bob.Client.Event.PressKey(GlKeys.Up));
		}

		[Fact]
		public void ContestWonWithoutRopeLeftFailsTheBind()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			alice.TakeInHand("lhinsignia:bindrope");
			host.Run(100);
			alice.Interact(bob.Entity, holdMs: 100);
			host.Run(100);
			// The rope leaves her hand during the contest.
			alice.InventoryManager.ActiveHotbarSlot.Itemstack = null;
			// The contest is played on, so the missing rope is only noticed when the bind would
			// complete.
			PlayContest(host, alice);

			Assert.True(WasTold(alice, "lhinsignia:bind-no-rope"));
			Assert.True(WasTold(bob, "lhinsignia:bind-fail-victim"));
			Assert.False(LHBindSystem.IsBound(bob.Entity));
		}

		/// <summary>The bound player presses arrows: the shown one (read as the HUD does) or a wrong one.</summary>
		static void Tug(GameHost.GameHost host, HostPlayer bob, bool right)
		{
			int next = bob.ClientPlayer.Entity.WatchedAttributes.GetInt(LHBindSystem.RopeNextKey);
			// A correct tug presses Dirs[next]; a wrong one presses the next direction clockwise,
			// e.g. next 3 (Left) gives (3 + 1) % 4 = 0 (Up).
			bob.Client.Event.PressKey(Dirs[right ? next : (next + 1) % 4]);
			host.Run(150);
		}

		[Fact]
		public void TuggingTheShownDirectionBreaksTheRopes()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			// At most 60 correct tugs; the loop stops as soon as the captive is free.
			for (int i = 0; i < 60 && LHBindSystem.IsBound(bob.Entity); i++) Tug(host, bob, true);

			Assert.False(LHBindSystem.IsBound(bob.Entity));
			Assert.True(WasTold(bob, "lhinsignia:tug-broke-victim"));
			Assert.True(WasTold(alice, "lhinsignia:tug-broke-binder"));
			Assert.False(bob.Entity.WatchedAttributes.HasAttribute(LHBindSystem.TiedKey));
			// The kept rope drops at the captive's feet.
			var rope = Assert.Single(host.Server.World.Entities.Values.OfType<EntityItem>(), e => ItemLHRope.IsRope(e.Itemstack));
			// A squared distance below 1 puts the dropped rope within one block of the captive.
			Assert.True(rope.Pos.SquareDistanceTo(bob.Entity.Pos) < 1);
		}

		[Fact]
		public void WrongTugsDrainTheGaugeAndADazedCaptiveCannotTug()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			for (int i = 0; i < 4; i++) Tug(host, bob, true);
			float after4 = bob.Entity.WatchedAttributes.GetFloat(LHBindSystem.RopeProgKey);
			// Each correct tug adds 1/45 to the gauge, so four give 4/45 ≈ 0.089, compared to
			// three decimals.
			Assert.Equal(4f / 45f, after4, 3);
			Tug(host, bob, false);
			// A wrong tug takes away 1/15 = 3/45, leaving 1/45 after the four correct ones.
			Assert.Equal(after4 - 1f / 15f, bob.Entity.WatchedAttributes.GetFloat(LHBindSystem.RopeProgKey), 3);

			// Knocked out: the tug is refused with a notice and the gauge stays.
			bob.Entity.WatchedAttributes.SetFloat(LHKeysKnockout, 5f);
			float before = bob.Entity.WatchedAttributes.GetFloat(LHBindSystem.RopeProgKey);
			Tug(host, bob, true);
			Assert.True(WasTold(bob, "lhinsignia:tug-stunned"));
			Assert.Equal(before, bob.Entity.WatchedAttributes.GetFloat(LHBindSystem.RopeProgKey), 3);
		}

		static string LHKeysKnockout => LHCore.LHKeys.KnockoutLeft;

		[Fact]
		public void SneakClickWithTheRopeUntiesAndHandsTheRopeBack()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			var carol = host.Join("Carol");
			// A third player is placed one block from the captive, within reach for the untie
			// click.
			carol.Entity.TeleportTo(new Vec3d(bob.Entity.Pos.X + 1, bob.Entity.Pos.Y, bob.Entity.Pos.Z));
			carol.TakeInHand("lhinsignia:bindrope");
			host.Run(100);

			carol.Sneak(true);
			carol.Interact(bob.Entity, holdMs: 100);
			host.Run(100);

			Assert.False(LHBindSystem.IsBound(bob.Entity));
			// Two ropes in the untier's hotbar: the one she held plus the one returned from the
			// captive.
			Assert.Equal(2, carol.InventoryManager.GetHotbarInventory().Where(s => ItemLHRope.IsRope(s.Itemstack)).Sum(s => s.StackSize));
			Assert.True(WasTold(carol, "lhinsignia:bind-untied-binder"));
			Assert.True(WasTold(bob, "lhinsignia:bind-untied-victim"));
		}

		[Fact]
		public void KnifeCutsTheRopeThroughTheBoundBehaviour()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			alice.TakeInHand("game:knife-flint");
			host.Run(100);

			alice.Interact(bob.Entity, holdMs: 100);
			host.Run(100);

			Assert.False(LHBindSystem.IsBound(bob.Entity));
			Assert.True(WasTold(bob, "lhinsignia:bind-untied-victim"));
			// The cut rope goes to the cutter's hotbar, not to the ground.
			Assert.Contains(alice.InventoryManager.GetHotbarInventory(), s => ItemLHRope.IsRope(s.Itemstack));
			// A knife on someone who is not bound does nothing.
			var carol = host.Join("Carol");
			// Lines told before this click are skipped, so only messages from the knife click
			// count.
			int told = carol.Told.Count;
			alice.Interact(carol.Entity, holdMs: 100);
			host.Run(100);
			Assert.DoesNotContain(carol.Told.Skip(told), l => l.EndsWith(En("lhinsignia:bind-untied-victim")));
		}

		/// <summary>Alice takes a fresh rope and leads Bob.</summary>
		static void Lead(GameHost.GameHost host, HostPlayer alice, HostPlayer bob)
		{
			// Bound used up the binder's rope on the captive, so leading needs a new one in hand.
			alice.TakeInHand("lhinsignia:bindrope");
			host.Run(100);
			alice.Interact(bob.Entity, holdMs: 100);
			host.Run(100);
		}

		[Fact]
		public void RopeClickLeadsABoundCaptiveAndTheClientDrawsTheRope()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			Lead(host, alice, bob);

			// The lead is stored on both sides as entity ids: the captive's LeashKey holds the
			// leader's id and the leader's LeadingKey holds the captive's.
			Assert.Equal(alice.Entity.EntityId, bob.Entity.WatchedAttributes.GetLong(LHBindSystem.LeashKey));
			Assert.Equal(bob.Entity.EntityId, alice.Entity.WatchedAttributes.GetLong(LHBindSystem.LeadingKey));
			Assert.True(WasTold(alice, "lhinsignia:lead-start-leader"));
			Assert.True(WasTold(bob, "lhinsignia:lead-start-victim"));
			// The leash renderer draws the rope in the client's opaque stage.
			Assert.Contains(alice.Client.Render.Frame, d => d.Kind == "mesh");

			// Left behind more than 7 blocks for 1.5 s: put back on the leader's trail.
			for (int i = 1; i <= 10; i++) { alice.Entity.TeleportTo(alice.Entity.Pos.XYZ.Add(1, 0, 0)); host.Run(250); }
			host.Run(2000);
			double dist = Math.Sqrt(alice.Entity.Pos.SquareHorDistanceTo(bob.Entity.Pos.XYZ));
			// Accepts any spot on the trail between 1.9 and 7 blocks from the leader.
			Assert.InRange(dist, 1.9, 7);

			// A second click lets go.
			alice.Entity.TeleportTo(bob.Entity.Pos.XYZ.Add(1, 0, 0));
			host.Run(100);
			alice.Interact(bob.Entity, holdMs: 100);
			host.Run(100);
			Assert.Equal(0, bob.Entity.WatchedAttributes.GetLong(LHBindSystem.LeashKey));
			Assert.True(WasTold(alice, "lhinsignia:lead-stop-leader"));
		}

		[Fact]
		public void TheLeadBreaksWithoutARopeInHandOrAt24Blocks()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			Lead(host, alice, bob);
			// Emptying the leader's hand has to end the lead within 300 ms.
			alice.InventoryManager.ActiveHotbarSlot.Itemstack = null;
			host.Run(300);
			Assert.Equal(0, bob.Entity.WatchedAttributes.GetLong(LHBindSystem.LeashKey));
			Assert.True(WasTold(bob, "lhinsignia:lead-stop-victim"));

			// A second lead is started to test the distance limit separately from the empty-hand
			// case.
			Lead(host, alice, bob);
			Assert.NotEqual(0, bob.Entity.WatchedAttributes.GetLong(LHBindSystem.LeashKey));
			// 25 blocks is past the 24-block limit; both ids must then be cleared.
			alice.Entity.TeleportTo(bob.Entity.Pos.XYZ.Add(25, 0, 0));
			host.Run(300);
			Assert.Equal(0, bob.Entity.WatchedAttributes.GetLong(LHBindSystem.LeashKey));
			Assert.Equal(0, alice.Entity.WatchedAttributes.GetLong(LHBindSystem.LeadingKey));
		}

		[Fact]
		public void ABoundPlayerCannotSprintOrKillThemselvesAndDropsTheRopeOnDeath()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			host.Run(300);

			// Sprint returns false when refused, and the server's controls show no sprint either.
			Assert.False(bob.Sprint(true));
			Assert.False(bob.Entity.ServerControls.Sprint);
			// Everyone's client shows the tied arms.
			Assert.True(bob.ClientCopies[alice.Client].Entity.AnimManager.IsAnimationActive(LHBindSystem.ArmsAnim));

			host.Chat(bob, "/kill");
			host.Run(100);
			Assert.True(WasTold(bob, "lhinsignia:bind-no-kill"));
			Assert.True(bob.Entity.Alive);

			// 1000 damage far exceeds any health, so the captive dies; death must clear the bind
			// and leave the rope as an item entity in the world.
			bob.Entity.ReceiveDamage(new DamageSource { Type = EnumDamageType.BluntAttack }, 1000);
			host.Run(100);
			Assert.False(bob.Entity.Alive);
			Assert.False(LHBindSystem.IsBound(bob.Entity));
			Assert.Contains(host.Server.World.Entities.Values, e => e is EntityItem ei && ItemLHRope.IsRope(ei.Itemstack));
		}
			/// <summary>Gives the player a stack of the server's item into the slot of the named own inventory.</summary>
		static ItemStack Give(GameHost.GameHost host, HostPlayer p, string inv, int slot, string code, int qty = 1)
		{
			// The stack is built from the server world's item and set on the server's slot;
			// MarkDirty marks the slot for syncing to the client.
			var stack = new ItemStack(host.Server.World.GetItem(new AssetLocation(code)), qty);
			var s = p.InventoryManager.GetOwnInventory(inv)[slot];
			s.Itemstack = stack;
			s.MarkDirty();
			return stack;
		}

		/// <summary>
		/// Null when no loot window is open; SingleOrDefault throws if two are open at once.
		/// </summary>
		static GuiDialogLHLoot LootWindow(HostPlayer p) => p.Client.OpenedDialogs.OfType<GuiDialogLHLoot>().SingleOrDefault(d => d.IsOpened());

		[Fact]
		public void SearchingTheCaptiveOpensTheLootWindowAndASlotClickTakesTheStack()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			var bread = Give(host, bob, "hotbar", 3, "game:bread-spelt", 4);
			host.Run(100);

			alice.Interact(bob.Entity, holdMs: 100);
			host.Run(300);

			var dlg = LootWindow(alice);
			Assert.NotNull(dlg);
			// The window is tied to the captive through the entity id it was opened on.
			Assert.Equal(bob.Entity.EntityId, dlg.TargetId);
			// Its three views (gear, bags, loose) are open on both sides.
			Assert.Equal(3, alice.ClientPlayer.InventoryManager.Opened.Count(i => i is InventoryLHLoot));
			Assert.Equal(3, alice.InventoryManager.Opened.Count(i => i is InventoryLHLoot));
			Assert.Contains(host.Server.Logger.Lines, l => l.Contains("Audit") && l.Contains("opened search of Bob"));
			// The loose view shows the captive's hotbar stack; clicking it puts it in the looter's mouse slot.
			var cell = dlg.Root.Walk().OfType<SlotCell>().First(c => c.Slot.Itemstack?.Collectible?.Code?.Path == "bread-spelt");
			Assert.True(cell.Press());
			host.Run(300);

			// The stack's move is checked on the server and on both players' clients.
			Assert.Null(bob.InventoryManager.GetHotbarInventory()[3].Itemstack);
			Assert.Equal(4, alice.InventoryManager.MouseItemSlot.StackSize);
			Assert.Equal(4, alice.ClientPlayer.InventoryManager.MouseItemSlot.StackSize);
			Assert.Null(bob.ClientPlayer.InventoryManager.GetHotbarInventory()[3].Itemstack);

			// Walking out of reach closes the window on the client and the server lets the looter go.
			alice.Entity.TeleportTo(bob.Entity.Pos.XYZ.Add(5, 0, 0));
			// Five blocks away for 600 ms has to be enough for the client to close the window and
			// the server to drop the loot views.
			host.Run(600);
			Assert.Null(LootWindow(alice));
			Assert.DoesNotContain(alice.InventoryManager.Opened, i => LHLootPatches.IsLootInv((i as InventoryBase)?.InventoryID));
		}

		[Fact]
		public void PuttingIntoTheCaptiveIsRefusedAndOnlyTheBinderMaySearch()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			alice.Interact(bob.Entity, holdMs: 100);
			host.Run(300);
			Assert.NotNull(LootWindow(alice));

			// The engine's move and swap of the looter's own inventory into a loot view are refused by the patches, with an audit line each.
			Give(host, alice, "hotbar", 1, "game:bread-spelt", 2);
			var hotbar = (InventoryBase)alice.InventoryManager.GetHotbarInventory();
			// Loot view ids are "lhlootloose-" followed by the captive's entity id; slot 3 here is
			// checked below against the captive's hotbar slot 3.
			string loose = "lhlootloose-" + bob.Entity.EntityId;
			var op = new ItemStackMoveOperation(host.Server.World, 2) { ActingPlayer = alice };
			Assert.False(hotbar.TryMoveItemStack(alice, new[] { hotbar.InventoryID, loose }, new[] { 1, 3 }, ref op));
			Assert.False(hotbar.TryFlipItemStack(alice, new[] { hotbar.InventoryID, loose }, new[] { 1, 3 }, null));
			Assert.Null(bob.InventoryManager.GetHotbarInventory()[3].Itemstack);
			// The refused move and swap leave both stacks in place: the looter still holds 2
			// bread.
			Assert.Equal(2, hotbar[1].StackSize);
			Assert.Contains(host.Server.Logger.Lines, l => l.Contains("tried to put into a searched captive"));
			Assert.Contains(host.Server.Logger.Lines, l => l.Contains("tried to swap with a searched captive"));

			// Someone else may not search the captive; a free player cannot be searched at all.
			var carol = host.Join("Carol");
			carol.Entity.TeleportTo(bob.Entity.Pos.XYZ.Add(1, 0, 0));
			host.Run(100);
			carol.Interact(bob.Entity, holdMs: 100);
			host.Run(200);
			Assert.True(WasTold(carol, "lhinsignia:loot-not-yours"));
			Assert.Null(LootWindow(carol));
			// Opening directly, without an interaction, tests the server's own refusal for a
			// target who is not bound.
			host.Server.ModLoader.GetModSystem<LHLootSystem>().Open(alice, carol.Entity);
			host.Run(200);
			Assert.True(WasTold(alice, "lhinsignia:loot-need-bound-hood"));
		}

		[Fact]
		public void SneakSearchTakesEverythingButLockedStacks()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			Give(host, bob, "hotbar", 2, "game:bread-spelt", 3);
			Give(host, bob, "backpack", 1, "game:knife-copper");
			var locked = Give(host, bob, "hotbar", 5, "game:knife-flint");
			// The "lhlocked" attribute is what take-all leaves behind.
			locked.Attributes.SetBool("lhlocked", true);
			host.Run(100);

			alice.Sneak(true);
			alice.Interact(bob.Entity, holdMs: 100);
			host.Run(200);

			var mine = alice.InventoryManager.GetHotbarInventory().Select(s => s.Itemstack?.Collectible?.Code?.Path).ToList();
			Assert.Contains("bread-spelt", mine);
			Assert.Contains("knife-copper", mine);
			Assert.DoesNotContain("knife-flint", mine);
			Assert.Same(locked, bob.InventoryManager.GetHotbarInventory()[5].Itemstack);
			Assert.Null(bob.InventoryManager.GetOwnInventory("backpack")[1].Itemstack);
			// Two stacks are taken, the bread and the copper knife; the locked flint knife stays
			// with the captive.
			Assert.Contains(host.Server.Logger.Lines, l => l.Contains("took all (2 stacks) from bound Bob"));

			alice.SelectHotbarSlot(5);
			// With only the locked stack left, a second sneak search reports that there is nothing
			// to take.
			alice.Interact(bob.Entity, holdMs: 100);
			host.Run(200);
			Assert.True(WasTold(alice, "lhinsignia:loot-empty"));
		}

		[Fact]
		public void EvidenceTabAsksTheServerAndShowsTheFindings()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			alice.Interact(bob.Entity, holdMs: 100);
			host.Run(300);
			var dlg = LootWindow(alice);

			// The tab is found by its English label; pressing it sends the request to the server.
			dlg.Root.Walk().OfType<LeatherTab>().Single(t => t.Label == En("lhinsignia:loot-tab-evidence")).Press();
			host.Run(50);
			// After 50 ms the server has not yet answered, so the tab shows the waiting text.
			Assert.Contains(dlg.Root.Walk().OfType<VtmlText>(), v => v.Vtml == En("lhinsignia:loot-evidence-wait"));
			host.Run(300);

			// Nothing is known against Bob: the server's answer is an empty read-out.
			Assert.Contains(dlg.Root.Walk().OfType<VtmlText>(), v => v.Vtml == En("lhinsignia:loot-evidence-none"));
		}

		[Fact]
		public void ABoundPlayersRefusedMousePressIsBlockedWithItsNotice()
		{
			var (host, alice, bob) = Bound();
			using var _ = host;
			// A missing health behaviour counts as 0, so the comparison below still works.
			float health = alice.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>()?.Health ?? 0;

			// Attack returns false when the press is blocked; the target's health must stay the
			// same.
			Assert.False(bob.Attack(alice.Entity));
			Assert.True(WasTold(bob, "lhinsignia:bind-no-action"));
			Assert.Equal(health, alice.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>()?.Health ?? 0);
			// A free player's press goes through.
			Assert.True(alice.Client.Input.Act(EnumEntityAction.LeftMouseDown, true));
		}

		[Fact]
		public void BridgesReachTheirSystemsAndAreClearedOnDispose()
		{
			// Not wrapped in using, because the test disposes the host itself to check the bridges
			// afterwards.
			var host = HostTests.StartHost();
			var bob = host.Join("Bob");
			// One entry is added, so the first ClearPunish returns true and the second, with
			// nothing left, returns false.
			host.Server.ModLoader.GetModSystem<LHPunishSystem>().AddExec(bob.Entity, 2f, 0f, 1);

			Assert.True(LHCore.LHBridge.ClearPunish(bob.PlayerUID));
			Assert.False(LHCore.LHBridge.ClearPunish(bob.PlayerUID));
			// The bridge records a mark on the player carrying the weapon name it was given.
			LHCore.LHBridge.WitnessPoison(bob, "wolfsbane");
			Assert.Contains(host.Server.ModLoader.GetModSystem<LHEvidenceSystem>().MarksOf(bob.PlayerUID), m => m.Weapon == "wolfsbane");

			host.Dispose();
			// After dispose the static bridge delegates are null, so no stale systems stay
			// reachable through them.
			Assert.Null(LHCore.LHBridge.ClearPunish);
			Assert.Null(LHCore.LHBridge.WitnessPoison);
		}
	}
}
