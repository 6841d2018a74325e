/*
 * Builds a window that lists the sealable items in the player's own inventories and, only while a
 * seal item is in the active hotbar slot, shows the seal's owner and the wax count and offers a
 * seal or release button for each item. Body wraps Build in a Live widget, which rebuilds the
 * whole view from the current player state each time. Entries collects the slots, Build lays out
 * the header and the list, and Row picks each item's status text and button. Buttons only send a
 * request through LHSealSystem with the inventory class, slot index and item code.
 */
using System;
using System.Collections.Generic;
using LHCore.Ui;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Rendering;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ElbeVan.Evidence
{
    /// <summary>印封窗口——
    ///     列出身上可印的物件; 手持蜡印时可在物件上盖印, 或解下自己盖的印。
    ///     开窗时不抓取鼠标, 让指针常驻。</summary>
    public class SealDialog : LhDialog
    {
        public override string DialogCode => "lhseal";
        public override bool PrefersUngrabbedMouse => true;
        public readonly Mode Kind;

        public SealDialog(ICoreClientAPI capi, Mode mode) : base(capi) => Kind = mode;

        protected override string Title => Lang.Get("lhinsignia:seal-title");
        static string L(string key, params object[] a) => Lang.Get("lhinsignia:" + key, a);

        /// <summary>
        /// Keeps the inventory class and slot index so that a button can name the slot in its
        /// request.
        /// </summary>
        struct Entry { public string Inv; public int Slot; public ItemStack Stack; }

        List<Entry> Entries()
        {
            var list = new List<Entry>();
            var player = capi.World.Player;
            var active = player?.InventoryManager?.ActiveHotbarSlot;
            // 遍历各背包类中可印的物件, 手持的那一格除外
            foreach (var cls in SealMark.InvClasses)
            {
                IInventory inv = player?.InventoryManager?.GetOwnInventory(cls);
                if (inv == null) continue;
                for (int i = 0; i < inv.Count; i++)
                {
                    var slot = inv[i];
                    var s = slot?.Itemstack;
                    // Skipping the active slot keeps the held seal itself out of the list.
                    if (!ReferenceEquals(slot, active) && SealMark.Sealable(s))
                        list.Add(new Entry { Inv = cls, Slot = i, Stack = s });
                }
            }
            return list;
        }

        protected override Widget Body() => new Live(Build, 300);

        Widget Build()
        {
            var player = capi.World.Player;
            var held = player?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            var sys = capi.ModLoader.GetModSystem<LHSealSystem>();
            // Without a seal item in hand, only a note is shown and no item rows are built.
            if (held?.Collectible is not ItemLHSeal)
                return JUi.Note(L("seal-need-hand"), 300);

            string owner = held.Attributes.GetString(ItemLHSeal.OwnerKey);
            string ownerName = held.Attributes.GetString(ItemLHSeal.OwnerNameKey);
            // A seal with no owner attribute counts as the player's own, so unbound seals can
            // stamp.
            bool mine = owner == null || owner == player.PlayerUID;
            int wax = SealMark.CountWax(player);

            var ownText = Lang.Get("elbevan:ui-seal-owner", ownerName);
            var head = new SizedBox(470, child: new Row(12, children: new Widget[]
            {
                W.Tip(W.Txt(owner == null ? Lang.Get("elbevan:ui-seal-unbound") : ownText,
                            T.Body(15, mine ? Pal.Parchment : Pal.ParchmentDim)),
                        owner == null ? L("seal-unbound") : Lang.Get("elbevan:ui-seal-owner-tip")),
                new Spacer(1),
                W.Tip(W.Txt(L("seal-wax", wax),
                            T.Body(15, wax > 0 ? Pal.Parchment : Pal.Danger)),
                        wax > 0 ? null : L("seal-err-nowax")),
            }));

            var rows = new List<Widget>();
            foreach (var e in Entries())
            {
                // A rule goes between entries and never before the first, so n entries give 2n-1
                // widgets.
                if (rows.Count > 0) rows.Add(W.Rule(460 - 6));
                rows.Add(Row(e, sys, mine, wax, player.PlayerUID));
            }

            // The height comes from the widget count, rules included: 3 entries give 5 widgets,
            // (5+1)/2=3, and 3*70-2=208; 6 entries give 6*70-2=418, which is capped to 380.
            Widget list = rows.Count == 0
                ? JUi.Note(L("seal-empty"), 470)
                : new ScrollWell(new Padding(EdgeInsets.Only(6, 6, 0, 6),
                      new Column(4, children: rows)),
                    470, Math.Min(380, ((rows.Count + 1) / 2) * 70 - 2));

            return new SizedBox(478, child: W.Col(10, head,
                JUi.Section(Lang.Get("elbevan:ui-seal-items"), 470), list));
        }

        Widget Row(Entry e, LHSealSystem sys, bool mine, int wax, string me)
        {
            var s = e.Stack;
            // Uid is any mark on the item and ActiveUid is who currently holds it on. A mark with
            // no active uid reads as off, and an active uid that is not ours reads as foreign.
            string uid = SealMark.Uid(s), activeUid = SealMark.ActiveUid(s);
            string status =
                uid == null ? L("seal-st-none") :
                activeUid == null ? L("seal-st-off", SealMark.Name(s)) :
                activeUid == me   ? L("seal-st-mine") : L("seal-st-foreign", SealMark.Name(s));
            if (uid != null && SealMark.Scratched(s)) status += " · " + L("seal-st-scratched");
            if (SealMark.Filed(s)) status += " · " + L("seal-st-filed");
            string code = s.Collectible.Code.ToString();

            Widget button;
            // Only a seal the player put on gets the release button.
            if (activeUid == me)
            {
                // 印由自己盖上 → 可解下
                button = new Plate(L("seal-btn-off"), () => sys?.Send("release", e.Inv, e.Slot, code),
                    enabled: true, w: 120, h: 34, size: 15);
            }
            else
            {
                // Checks run in a fixed order: not the owner, then someone else's active seal,
                // then no wax. The first match disables the button and becomes its reason, and
                // null leaves it enabled.
                string why = !mine ? L("seal-err-notowner")
                           : activeUid != null ? L("seal-reason-foreign")
                           : wax <= 0 ? L("seal-err-nowax") : null;
                button = new Plate(L("seal-btn-on"), () => sys?.Send("seal", e.Inv, e.Slot, code),
                    enabled: why == null, why: why, w: 120, h: 34, size: 15);
            }

            return new SizedBox(454, 56, new Row(10, children: new[]
            {
                JUi.ItemCell(s),
                new Expanded(W.Col(2,
                    W.Txt(s.GetName(), T.OneLine(T.Body(15))),
                    W.Txt(status, T.OneLine(T.Body(14,
                        activeUid != null && activeUid != me ? Pal.Brass : Pal.Muted))))),
                button,
            }));
        }
        public enum Mode { Seal }
    }
}
