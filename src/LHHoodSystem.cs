/*
 * Puts a locked sack hood on a player and lets them struggle free. On the server, PutOn moves
 * whatever is in slot 0 of the character inventory elsewhere, places a locked hood there and sets
 * the watched hooded flag with progress at zero. OnPull adds a fourteenth per accepted click,
 * OnHit zeroes progress, and a 250 ms tick decays progress, puts a moved hood back and unlocks
 * stray copies. TakeOff deletes every locked copy and returns a plain hood. On the client,
 * alternating clicks send pulls, an overlay darkens the view and a HUD panel shows progress, all
 * driven by the shared watched attributes.
 */
using System;
using System.Collections.Generic;
using OpenTK.Mathematics;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Gui.Widgets.Framework;
using LHCore.Ui;
using static LHCore.Ui.W;
using static LHCore.Ui.T;
using static LHCore.Ui.Pal;
using static LHCore.Ui.HudPanel;

namespace ElbeVan
{
    [ProtoContract]
    public class HoodStruggleMsg
    {
        /// <summary>
        /// Set from the mouse button that sent the pull.
        /// </summary>
        [ProtoMember(1)] public bool Right;
    }

    public class LHHoodSystem : ModSystem, IRenderer
    {
        /// <summary>
        /// Watched bool marking a hooded player, read on both sides and by OnHit.
        /// </summary>
        public const string HoodedKey = "lhhooded";
        /// <summary>
        /// Watched float holding escape progress from 0 upward; reaching 1 removes the hood.
        /// </summary>
        public const string ProgKey = "lhhoodProg";
        /// <summary>
        /// Item attribute marking a hood copy as locked; IsLockedHood needs it together with the
        /// ItemLHHood class.
        /// </summary>
        public const string LockedKey = "lhlocked";
        /// <summary>
        /// Inventory classes OwnInvs scans for locked copies; a class the player lacks is skipped.
        /// </summary>
        static readonly string[] OwnInvClasses = { "character", "hotbar", "backpack", "mouse" };
        const string SlowCode = "lhhoodstruggle";
        /// <summary>
        /// Accepted pulls needed to escape from zero, since each adds 1/14, as long as no hit or
        /// decay intervenes.
        /// </summary>
        const int Clicks = 14;
        const string Channel = "lhinsignia-hood";

        ICoreServerAPI sapi;
        ICoreClientAPI capi;
        /// <summary>
        /// Server-side time of each player's last accepted pull, keyed by UID in world elapsed
        /// milliseconds; it drives the 90 ms limit and the slow and decay timers in Tick.
        /// </summary>
        readonly Dictionary<string, long> lastPull = new Dictionary<string, long>();

        public override void Start(ICoreAPI api)
        {
            // Registered on both sides so the client can send HoodStruggleMsg and the server can
            // handle it.
            api.Network.RegisterChannel(Channel).RegisterMessageType<HoodStruggleMsg>();
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            api.Network.GetChannel(Channel).SetMessageHandler<HoodStruggleMsg>(OnPull);

            // Runs every 250 ms, so the every-20th-tick stray sweep comes about every 5 seconds.
            api.Event.RegisterGameTickListener(LHCore.LHTicks.W("Hood:100 Tick", _ => Tick()), 250);

            api.Event.PlayerDisconnect += (IServerPlayer p) =>
            {
                if (p != null && p.PlayerUID != null) lastPull.Remove(p.PlayerUID);
            };
            api.Event.PlayerDeath += (IServerPlayer plr, DamageSource src) =>
            {
                // On death the plain hood is dropped at the body instead of given back.
                if (plr != null && plr.Entity?.WatchedAttributes.GetBool(HoodedKey) == true) TakeOff(plr, true);
            };
        }

        static IInventory CharInv(IPlayer p)
        {
            return p == null ? null : p.InventoryManager?.GetOwnInventory("character");
        }

        /// <summary>
        /// Returns null when the hood item is not registered, and callers then stop without
        /// changing anything.
        /// </summary>
        static ItemStack LockedHood(ICoreAPI api)
        {
            Item hood = api.World.GetItem(new AssetLocation("lhinsignia:hood-sack"));
            if (hood == null) return null;
            ItemStack s = new ItemStack(hood, 1);
            s.Attributes.SetBool(LockedKey, true);
            return s;
        }

        static bool IsLockedHood(ItemStack s)
        {
            return s != null && s.Collectible is ItemLHHood && s.Attributes.GetBool(LockedKey);
        }

        /// <summary>
        /// Returns before touching any slot unless the target is a server player with a character
        /// inventory and the hood item exists. The item already in slot 0 is stashed first so it is
        /// not overwritten, then one hood is taken from fromSlot.
        /// </summary>
        public void PutOn(EntityPlayer target, EntityAgent by, ItemSlot fromSlot)
        {
            IServerPlayer plr = target.Player as IServerPlayer;
            if (plr == null) return;
            IInventory inv = CharInv(plr);
            if (inv == null || inv.Count < 1) return;
            ItemStack locked = LockedHood(sapi);
            if (locked == null) return;

            ItemSlot slot = inv[0];
            if (!slot.Empty) Stash(plr, slot);
            slot.Itemstack = locked;
            slot.MarkDirty();
            fromSlot.TakeOut(1);
            fromSlot.MarkDirty();

            // Progress starts at zero on every hooding, even if an earlier struggle left some.
            target.WatchedAttributes.SetBool(HoodedKey, true);
            target.WatchedAttributes.SetFloat(ProgKey, 0f);

            LHNotice.Send(plr, HoodedKey, "lhinsignia:hood-on-msg");
            // The captor notice only goes out when whoever applies the hood is a player.
            IServerPlayer captor = (by as EntityPlayer)?.Player as IServerPlayer;
            if (captor != null) LHNotice.Send(captor, "lhhoodok", "lhinsignia:hood-on-ok");

            sapi.World.PlaySoundAt(new AssetLocation("game:sounds/block/cloth"), target, null, true, 32f, 1f);
        }

        public void TakeOff(IServerPlayer plr, bool drop = false)
        {
            EntityPlayer e = plr.Entity;
            // Returns early when not hooded, so a second TakeOff does nothing.
            if (e == null || !e.WatchedAttributes.GetBool(HoodedKey)) return;

            // clear the locked copy from the head slot
            IInventory invH = CharInv(plr);
            if (invH != null && invH.Count > 0 && IsLockedHood(invH[0].Itemstack))
            {
                invH[0].Itemstack = null;
                invH[0].MarkDirty();
            }

            // clear any stray locked copy
            foreach (IInventory inv in OwnInvs(plr))
                for (int i = 0; i < inv.Count; i++)
                    if (IsLockedHood(inv[i]?.Itemstack))
                    {
                        inv[i].Itemstack = null;
                        inv[i].MarkDirty();
                    }
            // Locked hoods lying on the ground within 6 blocks across and 4 up or down are removed
            // as well.
            foreach (Entity en in sapi.World.GetEntitiesAround(e.Pos.XYZ, 6, 4, x =>
                         x is EntityItem && IsLockedHood((x as EntityItem).Itemstack)))
                en.Die(EnumDespawnReason.Removed);

            // Flags are cleared before the plain hood is created, so the player is freed even if
            // that item is missing.
            e.WatchedAttributes.SetBool(HoodedKey, false);
            e.WatchedAttributes.SetFloat(ProgKey, 0f);
            e.Stats.Remove("walkspeed", SlowCode);
            lastPull.Remove(plr.PlayerUID);

            Item plain = sapi.World.GetItem(new AssetLocation("lhinsignia:hood-sack"));
            if (plain == null) return;
            ItemStack back = new ItemStack(plain, 1);
            // With drop set, or when the inventory has no room, the plain hood spawns one block
            // above the player.
            if (drop || !plr.InventoryManager.TryGiveItemstack(back, true))
                sapi.World.SpawnItemEntity(back, e.Pos.XYZ.Add(0, 1, 0), null);
        }

        void OnPull(IServerPlayer plr, HoodStruggleMsg msg)
        {
            EntityPlayer e = plr.Entity;
            if (e == null || !e.WatchedAttributes.GetBool(HoodedKey)) return;
            // Knocked-out players are ignored silently, while restrained players get a notice.
            if (LHCore.LHKeys.IsKnockedOut(e)) return;
            if (LHBindSystem.IsBound(e) || LHShackleSystem.IsShackled(e) || BlockStocks.IsStocked(e))
            {
                LHNotice.Send(plr, "lhhoodbound", "lhinsignia:hood-cant-bound");
                return;
            }
            long now = sapi.World.ElapsedMilliseconds;
            long last;
            // Clicks under 90 ms after the last accepted one are dropped without updating the
            // time, so pulls at 0, 50 and 100 ms count at 0 and 100.
            if (lastPull.TryGetValue(plr.PlayerUID, out last) && now - last < 90) return;
            lastPull[plr.PlayerUID] = now;

            // each pull slows the wearer
            LHCore.LHStats.SetIfChanged(e, "walkspeed", SlowCode, -1f);
            LHRestraintFx.Strain(e);

            // Example: from 0.5 one pull gives about 0.571; once the sum reaches 1 the hood comes
            // off instead of the value being stored.
            float prog = e.WatchedAttributes.GetFloat(ProgKey, 0f) + 1f / Clicks;
            if (prog >= 1f)
            {
                // TakeOff zeroes progress and removes the slow, so nothing else needs resetting
                // here.
                TakeOff(plr);
                LHNotice.Send(plr, "lhhoodoff", "lhinsignia:hood-off-msg");
                sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/clothrip"), e, null, true, 32f, 1f);
                return;
            }
            e.WatchedAttributes.SetFloat(ProgKey, prog);
        }

        // hits break the hold on the knot
        public static void OnHit(Entity e)
        {
            if (e == null || !e.WatchedAttributes.GetBool(HoodedKey)) return;
            // Progress already at zero sends no notice, so hits on an idle wearer stay quiet.
            if (e.WatchedAttributes.GetFloat(ProgKey, 0f) <= 0f) return;
            e.WatchedAttributes.SetFloat(ProgKey, 0f);
            LHNotice.Send((e as EntityPlayer)?.Player as IServerPlayer, "lhhoodreset", "lhinsignia:hood-reset-msg");
        }

        void Tick()
        {
            long now = sapi.World.ElapsedMilliseconds;
            // Every 20th tick also unlocks locked copies held by players who are not hooded.
            bool sweep = (++sweepTick) % 20 == 0;
            foreach (IServerPlayer plr in sapi.World.AllOnlinePlayers)
            {
                // Players still connecting or without an entity are skipped.
                if (plr == null || plr.ConnectionState != EnumClientState.Playing || plr.Entity == null) continue;
                // An exception for one player is logged and the loop goes on with the next.
                try
                {
                    EntityPlayer e = plr.Entity;
                    if (!e.WatchedAttributes.GetBool(HoodedKey))
                    {
                        if (sweep) UnlockStray(plr);
                        continue;
                    }

                    long last;
                    // With no recorded pull, last stays zero, so the gap is the whole elapsed
                    // world time and both timers pass.
                    lastPull.TryGetValue(plr.PlayerUID, out last);
                    if (now - last > 1200) LHCore.LHStats.RemoveIfPresent(e, "walkspeed", SlowCode);
                    // After 3 s idle, progress drops 0.02 per tick, or 0.08 per second, so a bar
                    // at 0.5 empties in about 6.25 s.
                    if (now - last > 3000)
                    {
                        float p = e.WatchedAttributes.GetFloat(ProgKey, 0f);
                        if (p > 0) e.WatchedAttributes.SetFloat(ProgKey, Math.Max(0f, p - 0.02f));
                    }

                    EnforceHood(plr);
                }
                catch (Exception ex) { sapi.Logger.Warning("[elbevan] hood: {0}", ex.Message); }
            }
        }

        /// <summary>
        /// If slot 0 no longer holds a locked hood, other locked copies in the player's inventories
        /// and nearby ones on the ground are deleted, whatever took the slot is stashed, and a new
        /// locked hood goes back in, so a moved hood is replaced rather than duplicated.
        /// </summary>
        void EnforceHood(IServerPlayer plr)
        {
            IInventory invH = CharInv(plr);
            if (invH == null || invH.Count < 1) return;
            ItemSlot headSlot = invH[0];
            if (IsLockedHood(headSlot.Itemstack)) return;

            foreach (IInventory inv in OwnInvs(plr))
                for (int i = 0; i < inv.Count; i++)
                    if (inv[i] != headSlot && IsLockedHood(inv[i]?.Itemstack))
                    {
                        inv[i].Itemstack = null;
                        inv[i].MarkDirty();
                    }
            // Any locked hood item in range is removed, whichever player it came from.
            foreach (Entity en in sapi.World.GetEntitiesAround(plr.Entity.Pos.XYZ, 6, 4, x => x is EntityItem))
                if (IsLockedHood((en as EntityItem).Itemstack)) en.Die(EnumDespawnReason.Removed);

            if (!headSlot.Empty) Stash(plr, headSlot);
            headSlot.Itemstack = LockedHood(sapi);
            headSlot.MarkDirty();
        }

        /// <summary>
        /// Locked copies held by a player who is not hooded lose the attribute and become plain
        /// hoods instead of being deleted.
        /// </summary>
        void UnlockStray(IServerPlayer plr)
        {
            foreach (IInventory inv in OwnInvs(plr))
                for (int i = 0; i < inv.Count; i++)
                    if (IsLockedHood(inv[i]?.Itemstack))
                    {
                        inv[i].Itemstack.Attributes.RemoveAttribute(LockedKey);
                        inv[i].MarkDirty();
                    }
        }

        /// <summary>
        /// Exceptions and nulls for a class are skipped, so the list can be short or empty but is
        /// never null.
        /// </summary>
        static List<IInventory> OwnInvs(IServerPlayer plr)
        {
            List<IInventory> list = new List<IInventory>();
            IPlayerInventoryManager invM = plr == null ? null : plr.InventoryManager;
            if (invM == null) return list;
            foreach (string cls in OwnInvClasses)
            {
                try
                {
                    IInventory inv = invM.GetOwnInventory(cls);
                    if (inv != null) list.Add(inv);
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Empties the slot and gives the stack to the player; if it does not fit, it drops half a
        /// block up with byPlayerUid set to the player.
        /// </summary>
        void Stash(IServerPlayer plr, ItemSlot from)
        {
            ItemStack s = from.TakeOutWhole();
            from.MarkDirty();
            if (s == null) return;
            if (!plr.InventoryManager.TryGiveItemstack(s, true))
            {
                sapi.World.SpawnItemEntity(s, plr.Entity.Pos.XYZ.Add(0, 0.5, 0), null)?.WatchedAttributes.SetString("byPlayerUid", plr.PlayerUID);
            }
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            LHCore.LHOverlay.Init(api);
            api.Input.InWorldAction += OnAction;
            // The overlay is drawn each frame through LHOverlayHud with the Ortho stage passed in.
            LHCore.LHOverlayHud.Open(api,
                dt => OnRenderFrame(dt, EnumRenderStage.Ortho), 0.98);
            // The HUD polls HoodPanel, and a null result hides the panel.
            LHCore.Ui.LhHud.Add(api, HoodPanel, 5);
        }

        // another key click: send a pull to the server
        // gui-opening actions are left alone so the inventory works under the hood
        bool Hooded
        {
            // False whenever any link from the API down to the entity is missing, such as before
            // the player has spawned.
            get { return capi?.World?.Player?.Entity?.WatchedAttributes.GetBool(LHHoodSystem.HoodedKey) == true; }
        }

        /// <summary>
        /// Together with anyPull this holds the previous button: the first click after hooding is
        /// always sent, later ones only when the button differs.
        /// </summary>
        bool lastRight;
        bool anyPull;

        void OnAction(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            if (action != EnumEntityAction.LeftMouseDown && action != EnumEntityAction.RightMouseDown) return;
            if (!Hooded) return;
            // Press and release of either button are both consumed while hooded, so neither does
            // its usual action.
            handled = EnumHandling.PreventDefault;
            if (!on) return;
            bool right = action == EnumEntityAction.RightMouseDown;
            // Example: left, left, right sends left then right and drops the second left.
            if (anyPull && right == lastRight) return;
            lastRight = right;
            anyPull = true;
            capi.Network.GetChannel(Channel).SendPacket(new HoodStruggleMsg { Right = right });
        }

        // the sack is over your eyes too
        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            // Clearing anyPull while unhooded lets the first click of the next hooding count
            // whichever button it is.
            if (!Hooded) { anyPull = false; return; }
            float w = capi.Render.FrameWidth, h = capi.Render.FrameHeight;
            LHCore.LHOverlay.Sack(w, h, SackTint(dt));
}

        int sweepTick;
        /// <summary>
        /// Smoothed overlay brightness, kept between frames.
        /// </summary>
        float sackLight = 0.6f;
        readonly System.Random lrnd = new System.Random();

        Widget HoodPanel()
        {
            if (!Hooded) return null;
            EntityPlayer e = capi.World.Player.Entity;
            // Bound wearers get no panel, while shackled or stocked ones see that struggling is
            // blocked.
            if (LHBindSystem.IsBound(e)) return null;
            if (LHShackleSystem.IsShackled(e) || BlockStocks.IsStocked(e))
                return LHCore.Ui.HudPanel.Action(ColC(8,
                    LHCore.Ui.HudPanel.Line(L("hood-hud-title"), LHCore.Ui.HudPanel.Title(), 420),
                    LHCore.Ui.W.Rule(420),
                    LHCore.Ui.HudPanel.Line(L("hood-cant-bound"), LHCore.Ui.T.Centered(LHCore.Ui.T.Body(15, LHCore.Ui.Pal.Parchment)), 420)
                ), null);
            // The bar is capped at 1 below.
            float prog = e.WatchedAttributes.GetFloat(ProgKey, 0f);
            bool knock = LHCore.LHKeys.IsKnockedOut(e);
            return LHCore.Ui.HudPanel.Action(ColC(8,
                LHCore.Ui.HudPanel.Line(L("hood-hud-title"), LHCore.Ui.HudPanel.Title(), 420),
                LHCore.Ui.W.Rule(420),
                LHCore.Ui.HudPanel.Line(L(knock ? "hood-hud-ko" : "hood-hud-hint"),
                    T.Centered(T.Body(15, knock ? LHCore.Ui.Pal.ParchmentDim : LHCore.Ui.Pal.Parchment)), 420),
                new Tube(Math.Min(1f, prog), Pal.Hex("d6b26e"), 420, 2f),
                JUi.NoteC(L("hood-hud-rule"), 420)
            ), null);
        }

        /// <summary>
        /// Reads sky light and block light one block above the player, each divided by 24 and
        /// clamped to 0..1. Brightness eases toward 0.35 plus 1.1 times the stronger light, so full
        /// sky light aims at 1.45; where block light is present it flickers, and where it also
        /// exceeds sky light red rises and blue falls.
        /// </summary>
        Vec4f SackTint(float dt)
        {
            float sunLight = 0f, blockLight = 0f;
            try
            {
                BlockPos pos = capi.World.Player.Entity.Pos.AsBlockPos.Up();
                sunLight = capi.World.BlockAccessor.GetLightLevel(pos, EnumLightLevelType.TimeOfDaySunLight) / 24f;
                blockLight = capi.World.BlockAccessor.GetLightLevel(pos, EnumLightLevelType.OnlyBlockLight) / 24f;
            }
            catch { }
            sunLight = GameMath.Clamp(sunLight, 0f, 1f);
            blockLight = GameMath.Clamp(blockLight, 0f, 1f);
            float flick = blockLight > 0.05f ? (float)(lrnd.NextDouble() - 0.5) * 0.12f * blockLight : 0f;
            float target = 0.35f + 1.1f * Math.Max(sunLight, blockLight * 0.9f) + flick;
            // Eases at a rate of 3 per second: at 60 fps each frame closes 5% of the gap, and a dt
            // above a third of a second jumps straight to the target.
            sackLight += (target - sackLight) * Math.Min(1f, dt * 3f);
            // Example: block light 0.5 over sky light 0.2 gives w = 0.6.
            float w = blockLight > sunLight ? Math.Min(1f, (blockLight - sunLight) * 2f) : 0f;
            return new Vec4f(sackLight * (1f + 0.15f * w), sackLight * (1f - 0.05f * w), sackLight * (1f - 0.3f * w), 1f);
        }

        public double RenderOrder { get { return 1.1; } }
        public int RenderRange { get { return 0; } }

public override void Dispose()
        {
            LHCore.LHOverlay.Dispose();
        }

        /// <summary>
        /// Example: L("hood-hud-title") looks up lhinsignia:hood-hud-title with any arguments
        /// passed on.
        /// </summary>
        internal static string L(string k, params object[] a)
        {
            return Vintagestory.API.Config.Lang.Get("lhinsignia:" + k, a);
        }
    }
}
