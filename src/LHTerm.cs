/*
 * Lets a player pick a term on a slider and has the server apply it: the minutes a pillory stays
 * locked, or the days a branding iron's mark lasts. On the client, a GuiDialogLHTerm is opened
 * whose confirm callback sends a BoardLockMsg or BrandTermMsg over the lhterm channel. The server
 * handlers recheck the sender, the target and the range before acting, so the client's slider
 * limits are not relied on. Both sides register the message types in Start before the server sets
 * handlers or the client sends, and only one term dialog is kept open at a time.
 */
using System;
using LHCore.Ui;
using Gui;
using Gui.Widgets;
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using ElbeVan.Wanted;
using OpenTK.Mathematics;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ElbeVan
{
    public class LHTermSystem : ModSystem
    {
        public const string Channel = "lhterm";
        /// <summary>
        /// Board limits in minutes; the default is clamped into whatever range a caller passes, so
        /// a narrower range still opens on a valid value.
        /// </summary>
        public const int BoardMinMinutes = 5, BoardMaxMinutes = 15, BoardDefaultMinutes = 10;
        public const int BrandMaxMonths = 12;

        private ICoreClientAPI capi;
        private GuiDialogLHTerm dlg;

        public override void Start(ICoreAPI api)
        {
            api.Network.RegisterChannel(Channel).RegisterMessageType<BoardLockMsg>().RegisterMessageType<BrandTermMsg>();
        }

        /// <summary>
        /// Brand limit in days is 12 months times the calendar's days per month, e.g. 9 days per
        /// month gives 108. Math.Max keeps the limit at 12 or more even if the calendar reports
        /// zero days. The client slider and the server clamp both use it.
        /// </summary>
        public static int MaxBrandDays(IWorldAccessor world) => BrandMaxMonths * Math.Max(1, world.Calendar.DaysPerMonth);

        public override void StartServerSide(ICoreServerAPI api)
        {
            api.Network.GetChannel(Channel).SetMessageHandler<BoardLockMsg>((plr, m) => OnBoardLock(api, plr, m))
                .SetMessageHandler<BrandTermMsg>((plr, m) => OnBrandTerm(api, plr, m));
        }

        private static void OnBoardLock(ICoreServerAPI api, IServerPlayer plr, BoardLockMsg m)
        {
            var player = plr?.Entity;
            if (player == null || m == null) return;
            // A helpless player cannot lock anyone.
            if (LHRestraintSystem.IsHelpless(player)) return;
            var pos = new BlockPos(m.X, m.Y, m.Z, player.Pos.Dimension);
            // 36 is a squared distance, so the sender must be within 6 blocks of the block's
            // centre.
            if (player.Pos.SquareDistanceTo(pos.ToVec3d().Add(0.5, 0.5, 0.5)) > 36) return;
            var block = api.World.BlockAccessor.GetBlock(pos) as BlockPillory;
            // Only plain pillories are handled here; BlockPunish blocks are excluded even though
            // they pass the BlockPillory cast.
            if (block == null || block is BlockPunish) return;
            // An occupied stock is left alone, so a second request cannot relock it.
            if (!(api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityStocks be) || be.Occupied) return;
            // The block's own range wins over the message, e.g. a request for 40 minutes on a
            // block limited to 5 to 15 becomes 15.
            int minutes = GameMath.Clamp(m.Minutes, block.MinMinutes, block.MaxMinutes);
            block.TryLock(be, plr, minutes);
        }

        private static void OnBrandTerm(ICoreServerAPI api, IServerPlayer plr, BrandTermMsg m)
        {
            var slot = plr?.InventoryManager?.ActiveHotbarSlot;
            // The term is only written onto a branding iron in the sender's active hotbar slot;
            // the message names no slot.
            if (!(slot?.Itemstack?.Collectible is ItemLHBrandingIron) || m == null) return;
            int days = GameMath.Clamp(m.Days, 1, MaxBrandDays(api.World));
            slot.Itemstack.Attributes.SetInt(ItemLHBrandingIron.DaysAttr, days);
            // Marks the slot so the changed attribute reaches the client.
            slot.MarkDirty();
            LHCore.Ui.LHNotice.Send(plr, Channel, "lhinsignia:brand-term-set", ItemLHBrandingIron.TermText(api.World, days));
        }

        public override void StartClientSide(ICoreClientAPI api) { capi = api; }

        /// <summary>
        /// Closes any dialog already open before replacing the reference, so at most one term
        /// dialog exists.
        /// </summary>
        private void Open(GuiDialogLHTerm d) { dlg?.TryClose(); dlg = d; dlg.TryOpen(); }

        /// <summary>
        /// Packs the block position into the message so the server can find the stocks again; hold
        /// is true here, so locking needs the hold-to-confirm button.
        /// </summary>
        public void OpenBoardDialog(BlockPos pos, string msgPrefix, int min = BoardMinMinutes, int max = BoardMaxMinutes)
        {
            if (capi == null) return;
            Open(new GuiDialogLHTerm(capi, Lang.Get("lhinsignia:" + msgPrefix + "-term-title"), Lang.Get("lhinsignia:board-term-prompt"),
                min, max, 1, GameMath.Clamp(BoardDefaultMinutes, min, max),
                v => Lang.Get("lhinsignia:board-term-value", v), Lang.Get("lhinsignia:board-term-ok"),
                v => capi.Network.GetChannel(Channel).SendPacket(new BoardLockMsg { X = pos.X, Y = pos.Y, Z = pos.Z, Minutes = v }), true,
                Lang.Get("elbevan:ui-board-term-tip")));
        }

        /// <summary>
        /// currentDays seeds the slider and is clamped into 1 to the brand limit, so a stale value
        /// of 0 opens at 1.
        /// </summary>
        public void OpenBrandDialog(int currentDays)
        {
            if (capi == null) return;
            int max = MaxBrandDays(capi.World);
            Open(new GuiDialogLHTerm(capi, Lang.Get("lhinsignia:brand-term-title"), Lang.Get("lhinsignia:brand-term-prompt"),
                1, max, 1, GameMath.Clamp(currentDays, 1, max),
                v => ItemLHBrandingIron.TermText(capi.World, v), Lang.Get("lhinsignia:brand-term-ok"),
                v => capi.Network.GetChannel(Channel).SendPacket(new BrandTermMsg { Days = v }),
                false, Lang.Get("elbevan:ui-brand-term-tip")));
        }

        [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
        public class BoardLockMsg
        {
            public int X;
            public int Y;
            public int Z;
            public int Minutes;
        }

        [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
        public class BrandTermMsg
        {
            public int Days;
        }
    }

    public class GuiDialogLHTerm : LhDialog
    {
        private readonly string title, prompt, okText, tip;
        private readonly int min, max, step, start;
        private readonly bool hold;
        private readonly Func<int, string> fmt;
        private readonly Action<int> onOk;

        public override string DialogCode => "lhterm";
        public override bool PrefersUngrabbedMouse => true;

        public GuiDialogLHTerm(ICoreClientAPI capi, string title, string prompt, int min, int max, int step, int start,
            Func<int, string> fmt, string okText, Action<int> onOk, bool hold = false, string tip = null) : base(capi)
        {
            this.title = title; this.prompt = prompt;
            // step is forced to at least 1, which keeps the snapping in Set and the division count
            // in Build from dividing by zero.
            this.min = min; this.max = max; this.step = Math.Max(1, step); this.start = start;
            this.fmt = fmt; this.okText = okText; this.onOk = onOk; this.hold = hold; this.tip = tip;
        }

        protected override string Title => title;

        protected override Widget Body() => new TermBody(this);

        /// <summary>
        /// Runs the callback before closing, so the chosen value is sent even though the dialog
        /// goes away.
        /// </summary>
        private void Ok(int v) { onOk?.Invoke(v); TryClose(); }

        private sealed class TermBody : StatefulWidget
        {
            public readonly GuiDialogLHTerm D;
            public TermBody(GuiDialogLHTerm d) : base(null) { D = d; }
            public override State CreateState() => new TermState();
        }

        private sealed class TermState : State<TermBody>
        {
            private int value;

            public override void InitState() { base.InitState(); value = Widget.D.start; }

            /// <summary>
            /// Snaps a raw slider position to the nearest step from min and clamps it, e.g. with
            /// min 5 and step 1, v 7.6 gives 5 + round(2.6) = 8. An unchanged value returns early,
            /// so dragging within one step neither rebuilds nor ticks. The tick pitch runs from 0.9
            /// at min to 1.3 at max.
            /// </summary>
            private void Set(float v)
            {
                var d = Widget.D;
                int nv = GameMath.Clamp(d.min + (int)Math.Round((v - d.min) / d.step) * d.step, d.min, d.max);
                if (nv == value) return;
                SetState(() => value = nv);
                Sfx.Tick(0.9f + 0.4f * (nv - d.min) / Math.Max(1, (float)(d.max - d.min)));
            }

            public override Widget Build(BuildContext ctx)
            {
                var d = Widget.D;
                // One slider division per step, at least one, e.g. 5 to 15 in steps of 1 gives 10.
                int divisions = Math.Max(1, (d.max - d.min) / d.step);
                Widget ok;
                // Both confirm buttons read the state's value when they fire, not the value at
                // build time.
                if (!d.hold) ok = new Plate(d.okText, () => d.Ok(value), true, null, null, 170f, 34f, 15f, true);
                else
                {
                    ok = new HoldPlate(d.okText, () => d.Ok(value), true, null, Lang.Get("lhcore:ui-hold-hint"), 170f, 900) { Danger = true };
                }

                var form = W.Col(8f,
                    JUi.Section(d.prompt, 360f, d.tip),
                    new AnimatedText(d.fmt(value), T.Display(24f, Pal.Parchment), Dur.Hover, Curves.EaseOut),
                    new TubeSlider(value, d.min, d.max, Set, 360f, divisions),
                    W.Gap(6f),
                    W.Rule(360f),
                    JUi.Actions(360f,
                        new Plate(Lang.Get("lhinsignia:term-cancel"), () => d.TryClose(), true, null, null, 120f, 34f, 15f, false),
                        ok));
                return new SizedBox(width: 360f, child: form);
            }
        }
    }
}
