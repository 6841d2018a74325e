/*
 * Shows a searched player's gear, bags and loose items in a tabbed parchment dialog, along with a
 * text read-out of inspection findings. The constructor wraps the target's three remote
 * inventories in client-side InventoryLHLoot views, and each view sends its clicks back as entity
 * packets on its own offset. Every change of state (a tab switch, new slot counts, arrived
 * findings) is stored in fields and followed by poke.Fire, and BuildBody reads those fields to lay
 * out the current tab. TryOpen must create the SlotController before the body is built, and
 * OnGuiOpened and OnGuiClosed pair up inventory opening, input blocking and the distance check.
 */
using System;
using System.Collections.Generic;
using Gui;
using Gui.Core;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using ElbeVan;
using ElbeVan.Evidence;

namespace ElbeVan {
	/// <summary>Loot dialog with Justice's own parchment chrome. We can count the
	/// filled bag slots, so the contents come out as an even 8-column grid that
	/// grows a row at a time up to four rows, then scrolls.</summary>
	public class GuiDialogLHLoot : LhDialog {
		public readonly long TargetId;

		const int TabBackpacks = 0, TabCharacter = 1, TabEvidence = 2;   // Person Of Interest scan
		/// Evidence findings, filled by LHEvidenceClientSystem when this loot is an inspect.
		string evidenceText;

		/// <summary>
		/// With 52 px cells and 4 px gaps, one full row is 8*52 + 7*4 = 444 px, so GridW is 444 and
		/// the 460 px body leaves room for the well border.
		/// </summary>
		const int Cols = 8;
		const float Cell = 52f, Gap = 4f,
			GridW = Cols * Cell + (Cols - 1) * Gap,       // the width of one full row of slots
			BodyW = 460f;                     // a little wider than the grid, welled
		const int VisibleRows = 4;            // backpack grid: four rows then it scrolls
		const float ModelW = 190f, ModelH = 332f;

		readonly LHCore.Ui.Poke poke = new LHCore.Ui.Poke();

		readonly Entity target;
		readonly InventoryLHLoot gear, bags, loose;   // the viewed player's own three
		SlotController slots;

		//<Summary>Which tab the dialog is showing.</Summary>
		int curTab;
		
		//<Summary>How many bag slots are filled - the grid length for tab zero.</Summary>
		int bagContents, looseUsed;

		readonly GlobalKey modelKey = new GlobalKey();
		bool rotating, overModel;
		/// <summary>
		/// The yaw starts at a fixed angle, drag gestures change it, and OnRenderGUI adds an idle
		/// sway whenever the pointer is neither over the model nor dragging.
		/// </summary>
		float lastX, yaw = -1.2707963f;
		readonly Vec4f lightPos = new Vec4f(-1f, -1f, 0f, 0f).NormalizeXYZ();
		readonly Matrixf mat = new Matrixf();

		//<summary>Listener ID of the distance checker.</summary>
		long distCheckListenerId;

		//<summary>Whether the three inventories were opened, so they are only closed then.</summary>
		bool invOpened;

		//<Summary>No hotkey opens this dialog.</Summary>
		public override string ToggleKeyCombinationCode => null;

		public override bool PrefersUngrabbedMouse => false;
		public override string DialogCode => "lhloot";

		public override float ZSize => (float)Vintagestory.API.Client.GuiElement.scaled(280.0);

		/// <summary>
		/// The counts from msg pick the grid sizes. The gear view is sized from msg, while the bags
		/// and loose views have fixed sizes of 260 and 64 slots.
		/// </summary>
		public GuiDialogLHLoot(ICoreClientAPI capi, Entity target, LootLayoutMsg msg) : base(capi) {
			this.target = target;
			TargetId = target.EntityId;
			bagContents = msg.BagContents;
			looseUsed = msg.LooseUsed;
			// Client-owned views of the remote inventories. OnInventoryClick sends the
			// slot-click straight to the owner's own inventory controller, which writes back.
			gear  = new InventoryLHLoot(InventoryLHLoot.GearCls, TargetId, capi, msg.GearCount, gear: true)
					{ Send = p => SendGear(p) };
			bags  = new InventoryLHLoot(InventoryLHLoot.BagCls, TargetId, capi, InventoryLHLoot.BagCap, gear: false)
					{ Send = p => SendBags(p) };
			loose = new InventoryLHLoot(InventoryLHLoot.LooseCls, TargetId, capi, InventoryLHLoot.LooseCap, gear: false)
					{ Send = p => SendLoose(p) };
			ApplyIcons();
		}

		/// <summary>The empty-slot icon the game gives a slot, from its place in the grid.</summary>
		void ApplyIcons() {
			// The viewer's own character inventory supplies the empty-slot icons position by
			// position, up to the shorter of the two counts. If there is no player or inventory,
			// the gear slots keep no icon.
			var chr = capi.World.Player?.InventoryManager?.GetOwnInventory(GlobalConstants.characterInvClassName);
			if(chr != null)
				for(int i = 0; i < Math.Min(chr.Count, gear.Count); i++)
					if(chr[i] != null) gear[i].BackgroundIcon = chr[i].BackgroundIcon;
			// Bag slots 0 to 3 hold the bags themselves, which is why BackpacksTab starts the
			// contents grid at index 4.
			for(int i = 0; i < InventoryLHLoot.BagSlots; i++) bags[i].BackgroundIcon = "basket";
			loose[10].BackgroundIcon = "left_hand";
		}

		/// <Summary>The refreshed counts from the target. Can't rebuild the grid in place;
		/// the layout for the next tick anyway, so trigger one.</Summary>
		public void SetLayout(int bagContents, int looseUsed) {
			// If neither count changed, no rebuild is fired.
			if(bagContents == this.bagContents && looseUsed == this.looseUsed) return;
			this.bagContents = bagContents;
			this.looseUsed = looseUsed;
			poke.Fire();
		}

		protected override Vector2? FirstPos(Vector2 screen, Vector2 size) {
			// Puts the dialog 40 px from the right screen edge, clamped at zero. For example, a
			// 1920 px screen and a 460 px dialog give x = 1420.
			return new Vector2(Math.Max(0, screen.X - size.X - 40f),
				Math.Max(0, (screen.Y - size.Y) / 2f));		// vertically centred
		}

		protected override string Title => target.GetName();   // whose loot

		protected override Widget Body() {
			// poke is handed in here, so every poke.Fire in this class is how a change to the tab,
			// counts or findings reaches the rebuilt layout.
			return new Live(BuildBody, 250, poke);
		}

		/// <summary>A run of the viewed inventory's slots as a linear list (the grid wants one).</summary>
		static List<ItemSlot> Range(InventoryLHLoot inv, int from, int count) {
			var l = new List<ItemSlot>();
			// Stops at the end of the inventory, so a count larger than the store yields a shorter
			// list instead of an index error.
			for(int i = from; i < from + count && i < inv.Count; i++) l.Add(inv[i]);
			return l;
		}

		Widget Slot(InventoryLHLoot inv, int i)
			=> i < inv.Count ? W.Slot(inv[i], slots) : null;

		Widget BuildBody() {
			var tabs = LHCore.Ui.W.Row(4, new LeatherTab(Lang.Get("lhinsignia:loot-tab-backpacks"), curTab == TabBackpacks, () => SetTab(TabBackpacks)), new LeatherTab(Lang.Get("lhinsignia:loot-tab-character"), curTab == TabCharacter, () => SetTab(TabCharacter)), new LeatherTab(Lang.Get("lhinsignia:loot-tab-evidence"), curTab == TabEvidence, () => SetTab(TabEvidence)));
			Widget content = curTab == TabCharacter ? CharacterTab()
				: curTab == TabEvidence ? EvidenceTab() : BackpacksTab();
			return new SizedBox(BodyW, null, LHCore.Ui.W.Col(12, tabs, content));
		}

		/// <summary>Backpacks: the four kept bags, then the contents as a grid
		/// of exactly what is in them - rows from the count.</summary>
		Widget BackpacksTab() {
			// The row count is worked out from the filled slots and capped at four. For example,
			// 13 items give ceil(1.625) = 2 rows and a height of 2*52 + 4 = 108 px, while 40 items
			// give 5 rows, capped to 4 (220 px), and the rest scrolls.
			int rows = Math.Min(Math.Max(1, (int)Math.Ceiling(bagContents / (float)Cols)), VisibleRows);
			// With zero or fewer filled slots, a note replaces the grid, so the well is never
			// built with zero rows.
			Widget contents = bagContents <= 0 ? JUi.Note(Lang.Get("lhinsignia:loot-nobags"), GridW)
				: new ScrollWell(W.Grid(Range(bags, InventoryLHLoot.BagSlots, bagContents), Cols, slots),
					GridW + 8, rows * Cell + (rows - 1) * Gap);
			Widget other = looseUsed <= 0 ? JUi.Note(Lang.Get("lhinsignia:loot-noother"), GridW)
				: W.Grid(Range(loose, 0, looseUsed), Cols, slots);
			return W.Col(6,
				JUi.Section(Lang.Get("lhinsignia:loot-section-bags"), GridW),
				W.Grid(Range(bags, 0, InventoryLHLoot.BagSlots), Cols, slots),  // the four kept bags
				W.Gap(6),
				JUi.Section(Lang.Get("lhinsignia:loot-section-contents"), GridW),
				contents,
				W.Gap(6),
				JUi.Section(Lang.Get("lhinsignia:loot-section-other"), GridW,
					Lang.Get("elbevan:ui-loot-other-tip")),
				other);
		}

		/// <summary>A column of the listed character gear slots.</summary>
		Widget GearColumn(params int[] ids) {
			var col = new List<Widget>();
			// Ids past the end of the gear inventory are dropped, so a shorter inventory still
			// gives a valid, shorter column.
			foreach(int id in ids) { var s = Slot(gear, id); if(s != null) col.Add(s); }
			return new Column(4, items: col);
		}

		/// <summary>Character: gear columns either side of the rotatable model, the extra
		/// slots at the far left, and any further slots below.</summary>
		Widget CharacterTab() {
			// the extra gear slots 12 to 14, where the inventory has them
			Widget special = gear.Count >= 15
				? W.Col(0, Slot(gear, 12), W.Gap(Cell - 2), Slot(gear, 13), W.Gap(Cell - 2), Slot(gear, 14)) : null;
			// Pressing starts a drag at the pointer x. Each move turns the model by the distance
			// moved over 100, so dragging 50 px to the right lowers the yaw by 0.5. Leaving the
			// region ends any drag.
			var model = new MouseRegion(
				new GestureDetector(W.Well(new SizedBox(ModelW, ModelH, null, modelKey)), null,
					_ => { overModel = true; },
					_ => { overModel = false; rotating = false; },
					e => { rotating = true; lastX = e.X; },
					_ => { rotating = false; },
					e => { if(rotating) { yaw -= (e.X - lastX) / 100f; lastX = e.X; } },
					null, null, null),
				null, null, null, MouseCursor.LinkSelect);
			// special and extraSlots may be null when the gear inventory has fewer than 15 or 16 slots.
			var row = W.RowTop(10, special,
				GearColumn(0, 1, 2, 11, 3, 4),
				model,
				GearColumn(6, 7, 8, 10, 5, 9));
			// the slots past the first fifteen
			Widget extraSlots = gear.Count > 15
				? W.Grid(Range(gear, 15, gear.Count - 15), Cols, slots
				) : null;
			return W.Col(8,
				JUi.Section(Lang.Get("elbevan:ui-loot-gear"), GridW),
				row,
				extraSlots,
				JUi.Note(Lang.Get("lhinsignia:loot-sec-character"), GridW));
		}

		/// <summary>Person Of Interest: the finding list.</summary>
		Widget EvidenceTab() {
			// A null text means the findings have not arrived yet, so a waiting note is shown. An
			// empty string means the scan found nothing.
			string body = evidenceText == null ? Lang.Get("lhinsignia:loot-evidence-wait") : evidenceText.Length == 0 ? Lang.Get("lhinsignia:loot-evidence-none") : evidenceText;                 // no scan finding anyone
			// Keying the text widget on its body makes new findings replace the old text instead
			// of reusing it.
			return new ScrollWell(W.Page(new VtmlText(body, LHCore.Ui.T.Body(15f, LHCore.Ui.Pal.Light.Parchment), key: new ValueKey<string>(body)),
					GridW - 2, 14), GridW + 8, 300);
		}

		/// <summary>Switch to another tab and rebuild the dialog.</summary>
		void SetTab(int t) {
			curTab = t;
			// Clearing the text first makes the tab show the waiting note until ShowEvidence
			// delivers the reply.
			if(curTab == TabEvidence) {		// ask afresh for the read-out
				evidenceText = null;
				LHEvidenceClientSystem.RequestInspect(TargetId);
			}
			poke.Fire();
		}

		/// <summary>From LHEvidenceClientSystem: the findings, and show the tab if open.</summary>
		public void ShowEvidence(string vtml) {
			evidenceText = vtml;
			poke.Fire();
		}
		/// <summary>
		/// The three offsets keep packets for gear, bags and loose apart, so each reaches the
		/// matching store of the target.
		/// </summary>
		void SendGear(object p)  => capi.Network.SendEntityPacketWithOffset(TargetId, 0,    p);
		void SendBags(object p)  => capi.Network.SendEntityPacketWithOffset(TargetId, LHLootSystem.Band, p);
		void SendLoose(object p) => capi.Network.SendEntityPacketWithOffset(TargetId, 8192, p);

		public override void OnRenderGUI(float deltaTime) {
			base.OnRenderGUI(deltaTime);
			// the rotatable model in the Character tab
			if(curTab != TabCharacter || !ScreenRect(modelKey, out double rx, out double ry, out double rw, out double rh)) return;
			float scale = RuntimeEnv.GUIScale;
			try { capi.Render.CurrentActiveShader?.Use(); } catch { }
			var rend = capi.Render;
			// Returns before the scissor is enabled, so nothing is left switched on when no shader
			// is active.
			if(rend.CurrentActiveShader == null) return;
			rend.GlScissorFlag(true);
			// GL scissor counts y from the bottom of the frame, so the top-based ry is flipped to
			// FrameHeight - ry - rh.
			rend.GlScissor((int)rx, (int)(rend.FrameHeight - ry - rh), (int)rw, (int)rh);   // clip to the well
			rend.GlPushMatrix();
			if(focused) rend.GlTranslate(0, 0, 150);
			rend.GlRotate(-14, 1, 0, 0);
			mat.Identity();
			// The light is tilted by the same -14 degrees as the model, so the shading matches the
			// tilted view.
			mat.RotateXDeg(-14);
			var l = mat.TransformVector(lightPos);
			rend.CurrentActiveShader.Uniform("lightPosition", new Vec3f(l.X, l.Y, l.Z));
			rend.RenderEntityToGui(deltaTime, target, rx - 38 * scale, ry - 27 * scale, 250 * scale, yaw, 135 * scale, -1);
			rend.GlPopMatrix();
			// Sets the light uniform back after the model is drawn, so later drawing with this
			// shader does not use the tilted light.
			rend.CurrentActiveShader.Uniform("lightPosition", new Vec3f(1, -1, 0).Normalize());
			rend.GlScissorFlag(false);
			// The sway adds sin(seconds)/200 every frame, so the model drifts slowly back and
			// forth while nobody touches it.
			if(!overModel && !rotating) yaw += (float)(Math.Sin(capi.World.ElapsedMilliseconds / 1000f) / 200.0);   // the idle sway
		}

		public override bool TryOpen(bool withFocus) {
			// BuildBody hands slots to every slot widget, so the controller must exist before
			// base.TryOpen builds the body. OnGuiClosed disposes it and sets it to null, so each
			// opening gets a fresh one.
			if(slots == null) {
				slots = new SlotController(capi);
				slots.WatchInventory(gear);
				slots.WatchInventory(bags);
				slots.WatchInventory(loose);
			}
			return base.TryOpen(withFocus);
		}

		public override void OnGuiOpened() {
			base.OnGuiOpened();
			var pl = capi.World.Player;
			pl.InventoryManager.OpenInventory(gear);    // the three are separate stores,
			pl.InventoryManager.OpenInventory(bags);    // opened as they are named
			pl.InventoryManager.OpenInventory(loose);
			// Records that the stores were opened, so OnGuiClosed closes them once and only after
			// a real open.
			invOpened = true;
			capi.Network.SendEntityPacket(TargetId, LHLootSystem.PacketOpen, null);
			capi.Input.InWorldAction += OnInWorldAction;   // freeze the player's input *and actions* for *this* dialog
			pl.Entity?.Controls?.StopAllMovement();
			// Checks the distance four times a second and closes the dialog as soon as a check
			// fails.
			distCheckListenerId = capi.Event.RegisterGameTickListener(LHCore.LHTicks.W("Loot:811 OnDistanceCheck", OnDistanceCheck), 250);
		}

		private void OnDistanceCheck(float dt) {
			var player = capi.World.Player?.Entity;
			// The squared distance is compared with 9, so 3 blocks away (9) keeps the dialog open
			// while 3.1 blocks (9.61) closes it. The dialog also closes if the target has died.
			if(player == null || target == null || !target.Alive || target.Pos.SquareDistanceTo(player.Pos.XYZ) > 9) TryClose();
		}

		//<Summary>Freeze the player's in-world actions while the dialog is open. They are
		//still free to play with their inventory.</Summary>
		private void OnInWorldAction(EnumEntityAction action, bool on, ref EnumHandling handled) {
			// Only the start of an action is blocked. Releases pass through, so keys held down
			// when the dialog opened can still be let go.
			if(!on) return;
			switch(action) {
				case EnumEntityAction.Forward:
				case EnumEntityAction.Backward:
				case EnumEntityAction.Left:
				case EnumEntityAction.Right:
				case EnumEntityAction.Jump:
				case EnumEntityAction.Sprint:
				case EnumEntityAction.LeftMouseDown:
				case EnumEntityAction.RightMouseDown:
					handled = EnumHandling.PreventDefault; break;
			}
		}

		public override void OnGuiClosed() {
			base.OnGuiClosed();
			// The listener and the input hook are removed on every close, whether or not the
			// inventories were opened.
			capi.Event.UnregisterGameTickListener(distCheckListenerId);
			capi.Input.InWorldAction -= OnInWorldAction;
			slots?.Dispose();
			slots = null;
			// The inventories and the closing packet are handled only if OnGuiOpened ran, and
			// clearing the flag stops a second close from repeating them.
			if(!invOpened) return;
			invOpened = false;
			var pl = capi.World.Player;
			pl?.InventoryManager.CloseInventory(gear);
			pl?.InventoryManager.CloseInventory(bags);
			pl?.InventoryManager.CloseInventory(loose);
			capi.Network.SendEntityPacket(TargetId, LHLootSystem.PacketClose, null);	// the look is done
		}
	}
}
