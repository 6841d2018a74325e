/*
 * Runs the rope-binding contest, the slow tug-free, leashing and the restraint poses, on both
 * server and client. On the server a rope click either starts an Attempt, unties, or toggles a
 * Leash. From then on every arrow key the client sends as a RopeTugMsg goes through OnTug: it
 * drives BindArrow while the player is in an attempt, and otherwise counts toward breaking free.
 * Bound state, progress gauges and leash ids live in entity WatchedAttributes, so clients read
 * them for the HUD and animations. A 200 ms server tick times out attempts, walks leashes and
 * drains idle tug gauges. The client ticks poses every 100 ms and the leash pull every 20 ms.
 */
using System;
using System.Collections.Generic;
using Gui.Widgets.Framework;
using LHCore;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ElbeVan;

/// <summary>
/// Rope binding of players: a reaction game between binder and victim decides the bind,
/// a bound victim can tug free, and bound or shackled players can be led on a leash.
/// </summary>
public class LHBindSystem : ModSystem
{
    // ---- state attributes (world side) ---------------------------------
    public const string BoundKey = "lhbound";
    public const string ProgKey = "lhbindProg";      // 0..1, synced, client anim
    public const string TiedKey = "lhboundBy";       // binder uid (tie ownership)
    public const string StackKey = "lhboundStack";   // the rope stack spent
    public const string LeashKey = "lhleashBy";      // leader entity id while leashed
    public const string LeadingKey = "lhleading";    // victim entity id, mirrored on leader
    public const string KneelKey = "lhboundKneel";   // mirrors the victim's sneak, synced for anims

    public const string StatCode = "lhbound";        // WalkSpeedModifier key (we own it)
    public const string Anim = "lhbound";
    public const string ArmsAnim = "lhbound-arms";

    // ---- rope tug break ----
    public const string RopeProgKey = "lhropeProg";  // 0..1 tug progress, synced
    public const string RopeNextKey = "lhropeNext";  // server: dir the victim must next tug

    /// <summary>
    /// At full power each correct tug adds 1/45 of the gauge, so a healthy unleashed victim needs
    /// 45 correct tugs in a row to snap the rope.
    /// </summary>
    const int TugsToBreak = 45;
    /// <summary>
    /// A wrong direction takes back 1/15 of the gauge, which is the gain of three correct tugs
    /// (3/45).
    /// </summary>
    const float TugMissCost = 1f / 15f;
    /// <summary>
    /// Also caps bind-game arrows, so neither side counts more than about nine presses a second.
    /// </summary>
    const long TugMinMs = 110;         // server rate-limit per player
    /// <summary>
    /// The tug gauge only starts draining after 1.5 s with no tug from the victim.
    /// </summary>
    const long TugIdleMs = 1500;
    /// <summary>
    /// Drained once per 200 ms tick, so 0.06 per second; a full gauge empties in about 17 s of
    /// idling.
    /// </summary>
    const float TugDecayPerTick = 0.012f;

    const string Channel = "lhinsignia-bind";

    /// <summary>
    /// The reaction window: if neither side presses an arrow for 3 s, Tick ends the attempt as
    /// failed.
    /// </summary>
    public const int TimeoutMs = 3000;

    /// <summary>
    /// Progress starts at 0.5. The binder's hits push it toward 1, where Bind fires, and the
    /// victim's hits push it toward 0, where the victim escapes.
    /// </summary>
    const float BindStep = 0.05f;
    const float BindMiss = 0.03f;
    /// <summary>
    /// Scaled by ResistPower, so an unconscious victim pulls back only 0.045 × 0.25 ≈ 0.011 per
    /// hit.
    /// </summary>
    const float ResistStep = 0.045f;
    const float ResistMiss = 0.015f;

    /// <summary>
    /// Bit patterns packed by Mask for the client HUD. Bit i is set where the entry is true, so the
    /// binder cycle gives 6 and the victim cycle gives 4.
    /// </summary>
    static readonly bool[] BinderCycle = { false, true, true };
    static readonly bool[] VictimCycle = { false, false, true };
    /// <summary>
    /// Index order matches the client key mapping in OnKeyDown: 0 up, 1 right, 2 down, 3 left.
    /// </summary>
    static readonly string[] DirLang = { "tug-up", "tug-right", "tug-down", "tug-left" };
    /// <summary>
    /// Pose codes read from the stocks attribute; ClientAnims starts the matching board pose and
    /// stops the others.
    /// </summary>
    public static readonly string[] PunishAnims = { "lhcage-sit", "lhcage-grip", "lhgibbet", "lhblock" };
    static readonly string[] DirKeys = { "tug-up", "tug-right", "tug-down", "tug-left" };

    /// <summary>
    /// One running bind contest. Step counts and last-press times are kept separately per side, so
    /// each player's rate limit and direction run on their own.
    /// </summary>
    class Attempt
    {
        public IServerPlayer Binder, Victim;
        public int BinderStep, VictimStep;
        public long LastClickMs;
        public int BinderDir, VictimDir;
        public long BinderLastMs, VictimLastMs;
        public float Progress = 0.5f;
    }

    /// <summary>
    /// Keyed by victim uid while byBinder holds the same Attempt under the binder uid. Both entries
    /// are always added in TryStartBind and removed in EndAttempt, so either player can find the
    /// contest.
    /// </summary>
    readonly Dictionary<string, Attempt> attempts = new Dictionary<string, Attempt>();
    readonly Dictionary<string, Attempt> byBinder = new Dictionary<string, Attempt>();

    /// <summary>How easily the victim is bound: knocked-out or stunned victims fully,
    /// otherwise each armoured piece makes it harder.</summary>
    public static float BindEase(EntityPlayer victim)
    {
        // A knocked-out or stunned victim is bound at full ease, so each binder hit adds the whole
        // BindStep of 0.05 and ten hits from 0.5 finish the bind.
        if (victim == null || LHKeys.IsKnockedOut(victim) || ItemLHHood.IsStunned(victim)) return 1f;
        float ease = 0.1f;
        // Each of slots 12, 13 and 14 holding tier 1 or higher multiplies ease by 0.7. All three
        // give 0.1 × 0.343 ≈ 0.034, so a binder hit moves progress only about 0.0017.
        foreach (int slot in new[] { 12, 13, 14 }) if (LHArmor.TierAt(victim, slot) >= 1) ease *= 0.7f;
        return ease;
    }

    /// <summary>How good the victim's pull is against the binder: awake = full strength,
    /// unconscious = 1/4, stunned = 1/2.</summary>
    public static float ResistPower(Entity e)
    {
        // Knockout is tested before stun, so a victim who is both gets the lower 0.25.
        if (LHKeys.IsKnockedOut(e)) return 0.25f;
        if (ItemLHHood.IsStunned(e)) return 0.5f;
        return 1f;
    }

    public static bool IsBound(Entity e)
    {
        if (e == null) return false;
        // The flag is a watched attribute, so the same check works on server and client entities.
        return e.WatchedAttributes.GetBool(BoundKey, false);
    }

    public static string BoundBy(Entity e)
    {
        if (e == null) return null;
        // Holds a player uid for rope binds, or "npc:" plus an entity id when BindByNpc tied the
        // player.
        return e.WatchedAttributes.GetString(TiedKey, null);
    }

    /// <summary>Entity id of whoever is leading this player, 0 = nobody.</summary>
    public static long LeashedBy(Entity e)
    {
        if (e == null) return 0;
        // Written by ToggleLeash and cleared by StopLeash and on join; ClientLeash uses it to find
        // the entity to pull toward.
        return e.WatchedAttributes.GetLong(LeashKey, 0);
    }

    ICoreServerAPI sapi;
    ICoreClientAPI capi;

    // ---- shared ---------------------------------------------------------
    public override void Start(ICoreAPI api)
    {
        // Start runs on both sides, so both register the same message types in the same order and
        // the channel matches on client and server.
        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<BindClickMsg>()
            .RegisterMessageType<BindStateMsg>()
            .RegisterMessageType<LootTakeMsg>()
            .RegisterMessageType<LootSnapshotMsg>()
            .RegisterMessageType<RopeTugMsg>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        api.Network.GetChannel(Channel).SetMessageHandler<BindClickMsg>(OnClick);
        api.Network.GetChannel(Channel).SetMessageHandler<LootTakeMsg>(OnTake);
        api.Network.GetChannel(Channel).SetMessageHandler<RopeTugMsg>(OnTug);
        // Every 200 ms: leash upkeep, bound-player state, tug decay and attempt timeouts.
        api.Event.RegisterGameTickListener(LHCore.LHTicks.W("Bind:183 Tick", Tick), 200);

        api.Event.PlayerDisconnect += plr =>
        {
            // Clears the tug rate-limit entry so the table does not grow with departed players.
            if (plr?.PlayerUID != null) { lastTug.Remove(plr.PlayerUID); }
            if (plr?.Entity == null) return;
            StopLeashesOf(plr.Entity, true);
            // The player may sit in either map, as victim or as binder; EndAttempt clears both
            // entries and tells whoever is still playing.
            if (attempts.TryGetValue(plr.PlayerUID, out Attempt a) || byBinder.TryGetValue(plr.PlayerUID, out a))
                EndAttempt(a);
        };

        api.Event.PlayerDeath += (plr, src) =>
        {
            if (plr?.Entity == null) return;
            StopLeashesOf(plr.Entity, true);
            // Death frees the victim and drops the spent rope at the body, half a block up.
            ItemStack returned = Unbind(plr.Entity);
            if (returned != null) sapi.World.SpawnItemEntity(returned, plr.Entity.Pos.XYZ.Add(0, 0.5, 0), null);
        };
        api.Event.PlayerNowPlaying += plr =>
        {
            EntityPlayer p = plr?.Entity;
            if (p == null) return;
            // The leash table lives only in this running system. Clearing both leash ids and the
            // walk-speed modifier on join makes sure no saved attribute claims a leash. The bound
            // flag itself is left alone, so a player who logs out bound comes back bound.
            p.Stats?.Remove("walkspeed", StatCode);
            p.WatchedAttributes.SetLong(LeashKey, 0);
            p.WatchedAttributes.SetLong(LeadingKey, 0);
        };
        api.Event.PlayerChat += (IServerPlayer byPlayer, int channelId, ref string message, ref string data, BoolRef consumed) =>
        {
            if (byPlayer?.Entity == null || !IsBound(byPlayer.Entity)) return;
            // A bound player may not kill themselves out of the ropes.
            string m = (message ?? "").TrimStart();
            // Trimming first stops leading spaces from slipping a kill command past the check; the
            // message is consumed and the sender gets a notice instead.
            if (m.StartsWith("/kill") || m.StartsWith(".kill") || m.StartsWith("?kill"))
            {
                consumed.value = true;
                LHNotice.Send(byPlayer, "lhbkill", "lhinsignia:bind-no-kill");
            }
        };
    }

    static void Msg(IServerPlayer p, string code, string key, params object[] args)
    {
        if (p == null) return;
        LHNotice.Send(p, code, "lhinsignia:" + key, args);
    }

    /// <summary>
    /// Click with the rope on a player: bound and sneaking → untie; bound or shackled
    /// victim → toggle leash; otherwise start the bind.
    /// </summary>
    public void OnRopeClick(EntityPlayer by, EntityPlayer target, ItemSlot slot)
    {
        var binder = by?.Player as IServerPlayer;
        if (binder == null || !(target?.Player is IServerPlayer)) return;
        // Squared distance, so the rope reaches 3 blocks.
        if (by.Pos.SquareDistanceTo(target.Pos) > 9) return;

        // Sneak is read from both the server and the plain control state, so either counts.
        bool shift = by.ServerControls?.Sneak == true || by.Controls?.Sneak == true;
        bool bound = IsBound(target);
        bool cuffed = LHShackleSystem.IsShackled(target);

        // Order matters: sneak-clicking a bound player unties, a plain click on a bound or
        // shackled player leads, and only an unrestrained target gets the bind game.
        if (bound && shift) { Untie(target, by); return; }
        if (bound || cuffed) { ToggleLeash(binder, target); return; }
        TryStartBind(by, target, slot);
    }

    public void TryStartBind(EntityPlayer binder, EntityPlayer victim, ItemSlot slot)
    {
        var b = binder?.Player as IServerPlayer;
        var v = victim?.Player as IServerPlayer;
        if (b == null || v == null) return;
        if (IsBound(victim)) { Msg(b, "lhbind", "bind-already"); return; }
        if (binder.Pos.SquareDistanceTo(victim.Pos) > 9) return;
        // A victim already in a contest, or a binder already running one, cannot start another.
        // The victim is not checked against byBinder, so a binder can still be targeted by someone
        // else.
        if (attempts.ContainsKey(v.PlayerUID) || byBinder.ContainsKey(b.PlayerUID)) return;
        Attempt a = new Attempt
        {
            Binder = b,
            Victim = v,
            LastClickMs = sapi.World.ElapsedMilliseconds,
            BinderDir = sapi.World.Rand.Next(4),
            VictimDir = sapi.World.Rand.Next(4)
        };
        attempts[v.PlayerUID] = a;
        byBinder[b.PlayerUID] = a;
        victim.WatchedAttributes.SetFloat(ProgKey, a.Progress);
        // Ease below 0.99 means the victim is neither knocked out nor stunned, so the binder gets
        // the awake-victim start notice.
        Msg(b, "lhbind", BindEase(victim) < 0.99f ? "bind-binder-start-awake" : "bind-binder-start");
        Msg(v, "lhbind", "bind-victim-start");
        SendState(a);
    }

    void SendState(Attempt a)
    {
        // Time left in the 3 s window since the last press by either side. For example, 700 ms
        // after a press the clients are told 2300.
        int msLeft = (int)Math.Max(0, TimeoutMs - (sapi.World.ElapsedMilliseconds - a.LastClickMs));
        var ch = sapi.Network.GetChannel(Channel);
        ch.SendPacket(new BindStateMsg
        {
            Active = true,
            Victim = false,
            Progress = a.Progress,
            NextRight = BinderCycle[a.BinderStep % BinderCycle.Length],
            Step = a.BinderStep,
            MsLeft = msLeft,
            CycleMask = Mask(BinderCycle),
            CycleLen = BinderCycle.Length,
            NextDir = a.BinderDir,
            Ease = BindEase(a.Victim.Entity)
        }, a.Binder);
        ch.SendPacket(new BindStateMsg
        {
            Active = true,
            Victim = true,
            Progress = a.Progress,
            NextRight = VictimCycle[a.VictimStep % VictimCycle.Length],
            Step = a.VictimStep,
            MsLeft = msLeft,
            CycleMask = Mask(VictimCycle),
            CycleLen = VictimCycle.Length,
            Power = ResistPower(a.Victim.Entity),
            NextDir = a.VictimDir
        }, a.Victim);
        // The next direction also goes out as a chat notice, alongside the HUD state.
        Hint(a.Binder, a.BinderDir, false);
        Hint(a.Victim, a.VictimDir, true);
    }

    /// <summary>A notice naming the direction to press next.</summary>
    static void Hint(IServerPlayer p, int dir, bool victim)
    {
        if (p == null) return;
        // Clamped so an out-of-range direction cannot index past the four names.
        string d = "lhinsignia:" + DirLang[Math.Clamp(dir, 0, 3)];
        string hintKey = victim ? "lhinsignia:bind-hint-victim" : "lhinsignia:bind-hint-binder";
        LHNotice.Send(p, "lhbindhint", hintKey, Lang.GetL(p.LanguageCode, d));
    }

    static int Mask(bool[] cycle)
    {
        int m = 0;
        // Example: the cycle {false, true, true} sets bits 1 and 2, giving 6.
        for (int i = 0; i < cycle.Length; i++) if (cycle[i]) m |= 1 << i;
        return m;
    }

    void EndAttempt(Attempt a)
    {
        if (a == null) { return; }
        attempts.Remove(a.Victim.PlayerUID);
        byBinder.Remove(a.Binder.PlayerUID);
        // Resets the synced progress so client poses and HUD see no contest running.
        a.Victim.Entity?.WatchedAttributes.SetFloat(ProgKey, 0);
        var ch = sapi.Network.GetChannel(Channel);
        foreach (IServerPlayer p in new[] { a.Binder, a.Victim })
            if (p != null && p.ConnectionState == EnumClientState.Playing) ch.SendPacket(new BindStateMsg { Active = false }, p);
    }

    void OnClick(IServerPlayer plr, BindClickMsg msg)
    {
    }

    void BindArrow(IServerPlayer plr, int dir)
    {
        // The victim map is checked first, so a player who is both a victim and a binder plays the
        // victim side.
        bool victim = attempts.TryGetValue(plr.PlayerUID, out var a);
        if (a == null) { byBinder.TryGetValue(plr.PlayerUID, out a); }
        if (a == null || dir < 0 || dir > 3) { return; }
        long now = sapi.World.ElapsedMilliseconds;
        // Each side is rate-limited on its own last press, so a fast binder cannot slow the
        // victim.
        if (now - (victim ? a.VictimLastMs : a.BinderLastMs) < TugMinMs) { return; }
        if (victim) { a.VictimLastMs = now; } else { a.BinderLastMs = now; }
        // Any accepted press from either side restarts the shared 3 s timeout.
        a.LastClickMs = now;
        var rng = sapi.World.Rand;
        if (victim)
        {
            if (dir == a.VictimDir)
            {
                // A hit moves progress toward 0 by ResistStep scaled by ResistPower; a miss moves
                // it up by the small ResistMiss.
                a.VictimStep++;
                a.Progress = Math.Max(0, a.Progress - ResistStep * ResistPower(a.Victim.Entity));
            }
            else
            {
                a.Progress = Math.Min(1, a.Progress + ResistMiss);
            }
            // Adding 1 to 3 modulo 4 always picks a different direction. For example, from 3 with
            // a roll of 1 the next is (3+2)%4 = 1.
            a.VictimDir = (a.VictimDir + 1 + rng.Next(3)) % 4;
        }
        else
        {
            if (dir == a.BinderDir)
            {
                a.BinderStep++;
                // A binder hit is scaled by BindEase, while a miss always costs the flat BindMiss
                // of 0.03, whatever armour the victim wears.
                a.Progress = Math.Min(1, a.Progress + BindStep * BindEase(a.Victim.Entity));
            }
            else
            {
                a.Progress = Math.Max(0, a.Progress - BindMiss);
            }
            a.BinderDir = (a.BinderDir + 1 + rng.Next(3)) % 4;
        }
        a.Victim.Entity?.WatchedAttributes.SetFloat(ProgKey, a.Progress);
        // Both outcome checks run after the synced value is written, so the clients see the final
        // 1 or 0 before the contest ends.
        LHRestraintFx.Strain(a.Victim.Entity);
        if (a.Progress >= 1) { Bind(a); return; }
        if (a.Progress <= 0)
        {
            Msg(a.Binder, "lhbind", "bind-escaped-binder");
            Msg(a.Victim, "lhbind", "bind-escaped-victim");
            EndAttempt(a);
            return;
        }
        SendState(a);
    }

    /// <summary>Takes 1 rope from the player (held first, then hotbar/backpack).</summary>
    static ItemStack TakeRope(IServerPlayer p)
    {
        ItemSlot right = p.Entity?.RightHandItemSlot;
        // The held rope is spent first, then the first rope found in the hotbar, then the
        // backpack; exactly one item is taken.
        if (ItemLHRope.IsRope(right?.Itemstack))
        {
            ItemStack s = right.TakeOut(1);
            right.MarkDirty();
            return s;
        }
        foreach (string code in new[] { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName })
        {
            IInventory inv = null;
            // An inventory that cannot be fetched is skipped rather than failing the search.
            try { inv = p.InventoryManager?.GetOwnInventory(code); } catch { }
            if (inv == null) continue;
            for (int i = 0; i < inv.Count; i++)
            {
                if (ItemLHRope.IsRope(inv[i]?.Itemstack))
                {
                    ItemStack s = inv[i].TakeOut(1);
                    inv[i].MarkDirty();
                    return s;
                }
            }
        }
        return null;
    }

    void Bind(Attempt a)
    {
        EntityPlayer target = a.Victim.Entity;
        // The rope is only taken once the contest is won; if none is left, the win turns into a
        // failed bind.
        ItemStack rope = TakeRope(a.Binder);
        if (rope == null || target == null)
        {
            Msg(a.Binder, "lhbind", "bind-no-rope");
            Msg(a.Victim, "lhbind", "bind-fail-victim");
            EndAttempt(a);
            return;
        }
        target.WatchedAttributes.SetBool(BoundKey, true);
        target.WatchedAttributes.SetString(TiedKey, a.Binder.PlayerUID);
        // The spent rope is kept on the victim so Untie, death or a torn rope can give or drop it
        // back later.
        target.WatchedAttributes.SetItemstack(StackKey, rope);
        target.WatchedAttributes.SetFloat(ProgKey, 0);
        // The victim starts a fresh tug gauge.
        target.WatchedAttributes.SetFloat(RopeProgKey, 0);
        // The victim's first tug direction is random, just like every later one.
        target.WatchedAttributes.SetInt(RopeNextKey, sapi.World.Rand.Next(4));
        // Ends the attempt after the bind flags are set, so EndAttempt's progress reset and
        // closing packets follow a finished bind.
        EndAttempt(a);
        sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/clothrip"), target, null, true, 32, 1);
        Msg(a.Binder, "lhbind", "bind-done-binder");
        Msg(a.Victim, "lhbind", "bind-done-victim");
    }

    /// <summary>Removes the ropes and hands one back to the one untying.</summary>
    public void Untie(Entity target, EntityPlayer by)
    {
        if (!IsBound(target)) return;
        ItemStack back = Unbind(target);
        if (back != null)
        {
            // The rope goes to the one untying; if that player is absent or has no room, it drops
            // at the victim.
            if (by == null || !by.TryGiveItemStack(back)) sapi.World.SpawnItemEntity(back, target.Pos.XYZ.Add(0, 0.5, 0), null);
        }
        Msg(by?.Player as IServerPlayer, "lhbind", "bind-untied-binder");
        if (target is EntityPlayer vp && vp.Player is IServerPlayer vic)
        {
            Msg(vic, "lhbind", "bind-untied-victim");
            // Untying also takes off a hood.
            if (target.WatchedAttributes.GetBool(LHHoodSystem.HoodedKey))
            {
                // Only a player who is hooded has the hood taken off.
                sapi.ModLoader.GetModSystem<LHHoodSystem>(true)?.TakeOff(vic, false);
            }
        }
    }

    /// <returns>The rope ItemStack of the cleared binding, or null if none.</returns>
    ItemStack Unbind(Entity e)
    {
        if (e == null || !IsBound(e)) return null;
        ITreeAttribute wa = e.WatchedAttributes;
        ItemStack rope = wa.GetItemstack(StackKey);
        // The stored stack must be resolved against the world before use. A stack whose item
        // cannot be resolved is discarded rather than returned.
        rope?.ResolveBlockOrItem(sapi.World);
        if (rope?.Collectible == null) rope = null;
        wa.SetBool(BoundKey, false);
        wa.SetBool(LHBindSystem.KneelKey, false);
        // Both tug attributes are removed, not zeroed, so a later bind starts from the fresh
        // values Bind writes.
        wa.RemoveAttribute(RopeProgKey);
        wa.RemoveAttribute(RopeNextKey);
        wa.RemoveAttribute(TiedKey);
        wa.RemoveAttribute(StackKey);
        e.Stats?.Remove("walkspeed", StatCode);
        // Without shackles there is nothing left to lead by.
        if (!LHShackleSystem.IsShackled(e) && leashes.TryGetValue((e as EntityPlayer)?.PlayerUID ?? "", out var l)) { StopLeash(l, false); }
        return rope;
    }

    void OnTug(IServerPlayer plr, RopeTugMsg msg)
    {
        if (plr == null || msg == null) return;
        // During a bind game the arrow keys drive that game instead.
        if (attempts.ContainsKey(plr.PlayerUID) || byBinder.ContainsKey(plr.PlayerUID))
        {
            BindArrow(plr, msg.Dir);
            return;
        }
        EntityPlayer self = plr?.Entity;
        if (self == null || !IsBound(self) || msg == null || msg.Dir < 0 || msg.Dir > 3) return;
        long now = sapi.World.ElapsedMilliseconds;
        // At most one counted tug per 110 ms; faster presses are dropped without any penalty.
        if (lastTug.TryGetValue(plr.PlayerUID, out long last) && now - last < TugMinMs) return;
        lastTug[plr.PlayerUID] = now;

        var wa = self.WatchedAttributes;
        // A knocked-out or stunned victim can't tug at all.
        float power = ResistPower(self);
        // ResistPower is below full only when knocked out or stunned, so tugging then is refused
        // with a notice rather than weakened.
        if (power < 0.99f)
        {
            Msg(plr, "lhtug", "tug-stunned");
            return;
        }
        // Resisting a leader costs extra: half power then.
        if (LeashedBy(self) != 0) { power *= 0.5f; }

        float prog = wa.GetFloat(RopeProgKey, 0);
        int next = wa.GetInt(RopeNextKey, 0);
        if (msg.Dir == next)
        {
            prog += power / TugsToBreak;
            LHRestraintFx.Strain(self);
        }
        else
        {
            // A wrong direction costs 1/15 of the gauge, clamped so the gauge never goes below
            // zero.
            prog -= TugMissCost;
        }
        prog = Math.Clamp(prog, 0f, 1f);
        // The next direction is drawn after every tug, hit or miss, and is never the same as the
        // last one.
        wa.SetInt(RopeNextKey, (next + 1 + sapi.World.Rand.Next(3)) % 4);

        if (prog < 1f)
        {
            wa.SetFloat(RopeProgKey, prog);
            return;
        }

        // The owner is read before Unbind removes the tie attribute, so the binder can still be
        // told.
        string owner = BoundBy(self);
        ItemStack returned = Unbind(self);
        if (returned != null) sapi.World.SpawnItemEntity(returned, self.Pos.XYZ.Add(0, 0.5, 0), null);
        sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/clothrip"), self, null, true, 32, 1);
        Msg(plr, "lhtug", "tug-broke-victim");
        // The binder only hears about it while playing and within 32 blocks of the victim.
        if (owner != null && sapi.World.PlayerByUid(owner) is IServerPlayer binder && binder.ConnectionState == EnumClientState.Playing
            && binder.Entity != null && binder.Entity.Pos.SquareDistanceTo(self.Pos) < 32 * 32)
        {
            Msg(binder, "lhtug", "tug-broke-binder");
        }
        sapi.Logger.Notification("[elbevan] {0} tore the ropes", plr.PlayerName);
    }

    /// <summary>Holding still without tugging drains the tug gauge.</summary>
    void TugDecay(IServerPlayer plr, long now)
    {
        var wa = plr.Entity.WatchedAttributes;
        float prog = wa.GetFloat(RopeProgKey, 0);
        if (prog <= 0f) return;
        // Any tug within the last 1.5 s holds the gauge. A player with no entry in lastTug, such
        // as after a reconnect, drains right away.
        if (lastTug.TryGetValue(plr.PlayerUID, out long last) && now - last < TugIdleMs) return;
        wa.SetFloat(RopeProgKey, Math.Max(0, prog - TugDecayPerTick));
    }

    // ==================================================================
    // Leash: a bound or cuffed player can be led by someone holding a rope.
    // The server keeps the victim near the leader; the client pulls them along.
    // ==================================================================
    class Leash
    {
        public IServerPlayer Leader, Victim;
        /// <summary>
        /// When the victim was first seen beyond LeashTeleport, or 0 while they are within it.
        /// </summary>
        public long FarSinceMs;
        public Vec3d LastPoint;
        /// <summary>Leader's recent path — where a stuck victim is put back.</summary>
        public readonly Queue<Vec3d> Trail = new Queue<Vec3d>();
    }

    /// <summary>
    /// Keyed by victim uid, so a victim has at most one leader; ToggleLeash also limits each leader
    /// to one victim.
    /// </summary>
    readonly Dictionary<string, Leash> leashes = new Dictionary<string, Leash>();
    public const double LeashSlack = 2.5;  // victim may drift this far behind
    const double LeashTeleport = 7;       // farther than this counts as left behind
    const long LeashStuckMs = 1500;       // left behind this long → put back on the trail
    const double LeashBreak = 24;         // the rope snaps beyond this

    void ToggleLeash(IServerPlayer leader, EntityPlayer victim)
    {
        var v = victim.Player as IServerPlayer;
        if (v == null) return;
        if (leashes.TryGetValue(v.PlayerUID, out Leash cur))
        {
            // Clicking again as the same leader lets go; anyone else is told the victim is already
            // led.
            if (cur.Leader == leader) StopLeash(cur, false);
            else Msg(leader, "lhlead", "lead-busy");
            return;
        }
        // A linear scan, since the table is keyed by victim and not by leader.
        foreach (var c in leashes.Values) if (c.Leader == leader) { Msg(leader, "lhlead", "lead-one"); return; }

        var l = new Leash { Leader = leader, Victim = v };
        leashes[v.PlayerUID] = l;
        // Ids are mirrored on both players so clients can find the pair for the pull and for
        // LHLeashRenderer.
        victim.WatchedAttributes.SetLong(LeashKey, leader.Entity.EntityId);
        leader.Entity.WatchedAttributes.SetLong(LeadingKey, victim.EntityId);
        sapi.World.PlaySoundAt(new AssetLocation("game:sounds/block/cloth"), victim, null, true, 32, 1);
        Msg(leader, "lhlead", "lead-start-leader");
        Msg(v, "lhlead", "lead-start-victim");
    }

    void StopLeash(Leash l, bool silent)
    {
        if (l == null) return;
        // Removed first, so the table is right even if sending the notices afterwards fails.
        leashes.Remove(l.Victim.PlayerUID);
        l.Victim.Entity?.WatchedAttributes.SetLong(LeashKey, 0);
        l.Leader.Entity?.WatchedAttributes.SetLong(LeadingKey, 0);
        if (silent) return;
        if (l.Leader.ConnectionState == EnumClientState.Playing) Msg(l.Leader, "lhlead", "lead-stop-leader");
        if (l.Victim.ConnectionState == EnumClientState.Playing) Msg(l.Victim, "lhlead", "lead-stop-victim");
    }

    /// <summary>Silently drops the leash on this victim, if any.</summary>
    public void StopLeashOfVictim(EntityPlayer victim)
    {
        if (victim?.PlayerUID != null && leashes.TryGetValue(victim.PlayerUID, out var l)) { StopLeash(l, true); }
    }

    void StopLeashesOf(Entity e, bool silent)
    {
        List<Leash> doomed = null;
        foreach (Leash l in leashes.Values)
            if (l.Leader.Entity == e || l.Victim.Entity == e) (doomed ??= new List<Leash>()).Add(l);
        if (doomed != null) foreach (Leash l in doomed) StopLeash(l, silent);
    }

    void LeashTick(long now)
    {
        if (leashes.Count == 0) return;
        List<Leash> broken = null;
        foreach (Leash l in leashes.Values)
        {
            EntityPlayer leader = l.Leader.Entity, victim = l.Victim.Entity;
            // The lead breaks when either player leaves or dies, the victim is neither bound nor
            // shackled, the leader no longer holds a rope, they are in different dimensions, or
            // they are 24 blocks or more apart.
            bool goneWrong = l.Leader.ConnectionState != EnumClientState.Playing || l.Victim.ConnectionState != EnumClientState.Playing || leader == null || victim == null || !leader.Alive || !victim.Alive
                || !(IsBound(victim) || LHShackleSystem.IsShackled(victim)) || !ItemLHRope.IsRope(leader.RightHandItemSlot?.Itemstack)
                || leader.Pos.Dimension != victim.Pos.Dimension || leader.Pos.SquareDistanceTo(victim.Pos) >= LeashBreak * LeashBreak;
            if (goneWrong) { (broken ??= new List<Leash>()).Add(l); continue; }

            // Record the trail the leader walked.
            Vec3d lp = leader.Pos.XYZ;
            // A new trail point is added only after the leader moves more than half a block, and
            // only the newest 24 are kept.
            if (l.LastPoint == null || l.LastPoint.SquareDistanceTo(lp) > 0.25)
            {
                l.Trail.Enqueue(lp); l.LastPoint = lp;
                while (l.Trail.Count > 24) l.Trail.Dequeue();
            }
            // Horizontal distance only, so a victim under or over the leader does not count as
            // left behind.
            double dist = Math.Sqrt(leader.Pos.SquareHorDistanceTo(victim.Pos.XYZ));
            if (dist < LeashTeleport) { l.FarSinceMs = 0; continue; }
            // Give the client time to walk them back before stepping in.
            if (l.FarSinceMs == 0) { l.FarSinceMs = now; continue; }
            if (now - l.FarSinceMs < LeashStuckMs) continue;

            // Put them on the walked trail — the newest point still clear of the leader,
            // or the leader's current spot if there is none.
            Vec3d back = null;
            // The queue runs oldest to newest, so the last point at least 2 blocks from the leader
            // wins. That puts the victim just behind, not on top of the leader.
            foreach (Vec3d t in l.Trail) if (t.SquareDistanceTo(lp) >= 4.0) back = t;
            victim.TeleportTo(back ?? lp);
            l.FarSinceMs = 0;
        }
        // Broken leads are stopped after the loop, with notices, for the same reason as in
        // StopLeashesOf.
        if (broken != null) foreach (Leash l in broken) StopLeash(l, false);
    }

    // ==================================================================
    // Tick: leashes, bound players' state, and timed-out bind attempts.
    // ==================================================================
    readonly Dictionary<string, long> lastTug = new Dictionary<string, long>();

    void Tick(float dt)
    {
        long now = sapi.World.ElapsedMilliseconds;
        LeashTick(now);

        foreach (IServerPlayer plr in sapi.World.AllOnlinePlayers)
        {
            EntityPlayer self = plr?.Entity;
            if (self == null || plr.ConnectionState != EnumClientState.Playing || !IsBound(self)) continue;
            // The kneel pose mirrors the victim's sneak.
            bool crouch = self.ServerControls?.Sneak == true;
            // Written only on change, so the synced attribute is not dirtied every tick.
            if (self.WatchedAttributes.GetBool(KneelKey, false) != crouch) self.WatchedAttributes.SetBool(KneelKey, crouch);
            TugDecay(plr, now);
            // Bound players can't sprint.
            if (self.ServerControls != null) self.ServerControls.Sprint = false;
        }

        if (attempts.Count == 0) return;
        List<Attempt> timedOut = null;
        foreach (Attempt a in attempts.Values)
        {
            // An attempt stays only while both players are playing and within 4 blocks (squared
            // 16), and a press came within 3 s. Starting needs 3 blocks, so a little drift is
            // allowed.
            if (a.Binder != null && a.Binder.ConnectionState == EnumClientState.Playing && a.Victim != null && a.Victim.ConnectionState == EnumClientState.Playing
                && a.Victim.Entity != null && a.Binder.Entity != null && !(a.Binder.Entity.Pos.SquareDistanceTo(a.Victim.Entity.Pos) > 16)
                && now - a.LastClickMs <= TimeoutMs) continue;
            (timedOut ??= new List<Attempt>()).Add(a);
        }
        if (timedOut == null) return;
        foreach (Attempt a in timedOut)
        {
            // Any other ending, including a disconnect or drifting apart, is reported as a failed
            // bind to both sides.
            Msg(a.Binder, "lhbind", "bind-fail-binder");
            Msg(a.Victim, "lhbind", "bind-fail-victim");
            EndAttempt(a);
        }
    }

    // ==================================================================
    // Client side
    // ==================================================================

    int cliCycleLen = 3;
    float cliPower = 1f;
    float cliEase = 1f;
    /// <summary>Entities whose facing is locked by the pillory.</summary>
    readonly HashSet<long> cliFacingLocked = new HashSet<long>();

    void OnState(BindStateMsg msg)
    {
        // The first three fields are always taken. The rest are kept from the last active state
        // when a closing packet arrives, since that packet carries only Active = false.
        cliActive = msg.Active;
        cliVictim = msg.Victim;
        cliProgress = msg.Progress;
        if (!msg.Active) { return; }
        cliNextRight = msg.NextRight;
        cliStep = msg.Step;
        cliMsLeft = msg.MsLeft;
        cliPower = msg.Power;
        cliDir = msg.NextDir;
        cliEase = msg.Ease;
        cliStateMs = capi.World.ElapsedMilliseconds;
        // A zero length means the cycle was not sent, so the previous mask and length are kept.
        if (msg.CycleLen > 0) { cliCycleMask = msg.CycleMask; cliCycleLen = msg.CycleLen; }
    }

    void OnAction(EnumEntityAction action, bool on, ref EnumHandling handled)
    {
        // Runs on the local player only and refuses the default action.
        bool bound = IsBound(capi.World.Player?.Entity);
        // Bound players can't sprint.
        if (action == EnumEntityAction.Sprint && on && bound)
        {
            handled = EnumHandling.PreventDefault;
            return;
        }
        // Stocked players can't jump.
        if (action == EnumEntityAction.Jump && on
            && BlockStocks.IsStocked(capi.World.Player?.Entity))
        {
            handled = EnumHandling.PreventDefault;
            return;
        }
        // During the bind game the mouse buttons do nothing.
        if (action == EnumEntityAction.LeftMouseDown || action == EnumEntityAction.RightMouseDown)
        {
            // Only presses are blocked; releases pass, so a button held when the contest started
            // can still be let go.
            if (!on) { return; }
            if (cliActive)
            {
                handled = EnumHandling.PreventDefault;
                return;
            }
        }
    }

    static AnimationMetaData BoundArmsMeta()
    {
        AnimationMetaData m = new AnimationMetaData
        {
            Code = ArmsAnim,
            Animation = ArmsAnim,
            BlendMode = EnumAnimationBlendMode.Average,
            EaseInSpeed = 6f,
            EaseOutSpeed = 4f
        };
        // Only the arms: the rest of the body stays free.
        foreach (string e in new[] { "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL" })
        {
            // Weighted only on the four arm bones at 200, so walking legs and head turns still
            // come from the normal animations.
            m.ElementWeight[e] = 200;
            m.ElementBlendMode[e] = EnumAnimationBlendMode.Average;
        }
        return m;
    }

    static AnimationMetaData BoundMeta()
    {
        AnimationMetaData m = new AnimationMetaData
        {
            Code = Anim,
            Animation = Anim,
            BlendMode = EnumAnimationBlendMode.Average,
            EaseInSpeed = 6f,
            EaseOutSpeed = 2f
        };
        foreach (string e in new[] { "LowerTorso", "UpperTorso", "Neck", "Head", "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL", "UpperFootR", "LowerFootR", "UpperFootL", "LowerFootL" })
        {
            // Weight 350 covers the whole body for the kneel, and ease-out is slower so the player
            // rises gently.
            m.ElementWeight[e] = 350;
            m.ElementBlendMode[e] = EnumAnimationBlendMode.Average;
        }
        return m;
    }

    /// <summary>Full-body pose while held in the stocks.</summary>
    static AnimationMetaData StocksMeta()
    {
        AnimationMetaData m = new AnimationMetaData { Code = "lhstocks", Animation = "lhstocks", BlendMode = EnumAnimationBlendMode.Average, EaseInSpeed = 6f, EaseOutSpeed = 3f };
        foreach (string e in new[] { "LowerTorso", "UpperTorso", "Neck", "Head", "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL", "UpperFootR", "LowerFootR", "UpperFootL", "LowerFootL" })
        {
            // Weight 500, above the bound poses, so a device pose wins when both are active.
            m.ElementWeight[e] = 500; m.ElementBlendMode[e] = EnumAnimationBlendMode.Average;
        }
        return m;
    }

    /// <summary>Full-body pose while held in the pillory.</summary>
    static AnimationMetaData PilloryMeta()
    {
        AnimationMetaData m = new AnimationMetaData { Code = "lhpillory", Animation = "lhpillory", BlendMode = EnumAnimationBlendMode.Average, EaseInSpeed = 5f, EaseOutSpeed = 3f };
        foreach (string e in new[] { "LowerTorso", "UpperTorso", "Neck", "Head", "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL", "UpperFootR", "LowerFootR", "UpperFootL", "LowerFootL" })
        {
            m.ElementWeight[e] = 500; m.ElementBlendMode[e] = EnumAnimationBlendMode.Average;
        }
        return m;
    }

    /// <summary>Full-body pose for the other punishment devices.</summary>
    static AnimationMetaData BoardMeta(string code)
    {
        AnimationMetaData m = new AnimationMetaData { Code = code, Animation = code, BlendMode = EnumAnimationBlendMode.Average, EaseInSpeed = 5f, EaseOutSpeed = 3f };
        foreach (string e in new[] { "LowerTorso", "UpperTorso", "Neck", "Head", "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL", "UpperFootR", "LowerFootR", "UpperFootL", "LowerFootL" })
        {
            m.ElementWeight[e] = 500; m.ElementBlendMode[e] = EnumAnimationBlendMode.Average;
        }
        return m;
    }

    /// <summary>A boarded subject may not turn: yaw limits are set while held and
    /// released the moment they're free.</summary>
    void PilloryFacing(EntityPlayer e, bool on)
    {
        if (e == null) return;
        if (on)
        {
            float yaw = e.WatchedAttributes.GetFloat(BlockPillory.YawKey, 0f);
            // Body yaw is held almost fixed at the stored yaw, while the head may still turn a
            // wider range around it.
            e.BodyYawLimits = new AngleConstraint(yaw, 0.05f);
            e.HeadYawLimits = new AngleConstraint(yaw, 1.30f);
            e.BodyYaw = yaw;
            cliFacingLocked.Add(e.EntityId);
        }
        else if (cliFacingLocked.Remove(e.EntityId))
        {
            e.BodyYawLimits = e.HeadYawLimits = null;
        }
    }

    void ClientAnims()
    {
        // While a contest runs, negative progress is lifted to zero.
        if (cliActive) { cliProgress = Math.Max(cliProgress, 0f); }
        foreach (IPlayer online in capi.World.AllOnlinePlayers)
        {
            EntityPlayer e = online?.Entity;
            IAnimationManager am = e?.AnimManager;
            if (am?.Animator == null) continue;
            bool stocked = BlockStocks.IsStocked(e);
            // A stocked player's pose code comes from the stocks attribute, falling back to the
            // plain stocks pose when none is set.
            string pose = stocked ? (e.WatchedAttributes.GetString(BlockPillory.AnimKey, null) ?? "lhstocks") : null;
            bool inPillory = pose == "lhpillory", inStocks = pose == "lhstocks";
            // Kneel and upright never hold together, and a downed player gets neither, leaving the
            // pose to the knockout animation.
            bool kneel = !stocked && IsBound(e) && !e.WatchedAttributes.GetBool("downed") && e.WatchedAttributes.GetBool(KneelKey, false);
            bool upright = !stocked && IsBound(e) && !e.WatchedAttributes.GetBool("downed") && !kneel;
            if (inStocks && !am.IsAnimationActive("lhstocks")) am.TryStartAnimation(StocksMeta());
            else if (!inStocks && am.IsAnimationActive("lhstocks")) am.StopAnimation("lhstocks");
            if (inPillory && !am.IsAnimationActive("lhpillory")) am.TryStartAnimation(PilloryMeta());
            else if (!inPillory && am.IsAnimationActive("lhpillory")) am.StopAnimation("lhpillory");
            foreach (string cc in PunishAnims)
            {
                bool on = pose == cc;
                if (on && !am.IsAnimationActive(cc)) am.TryStartAnimation(BoardMeta(cc));
                else if (!on && am.IsAnimationActive(cc)) am.StopAnimation(cc);
            }
            // Facing locked while boarded.
            PilloryFacing(e, stocked && BlockPillory.IsBoarded(e));
            // Kneel pose while a bound player sneaks.
            if (kneel && !am.IsAnimationActive(Anim)) am.TryStartAnimation(BoundMeta());
            else if (!kneel && am.IsAnimationActive(Anim)) am.StopAnimation(Anim);
            // Tied arms for a bound player standing up.
            if (upright && !am.IsAnimationActive(ArmsAnim)) am.TryStartAnimation(BoundArmsMeta());
            else if (!upright && am.IsAnimationActive(ArmsAnim)) am.StopAnimation(ArmsAnim);
            // Shackle and knockout poses are applied in the same pass, and a failure in either
            // does not stop the other players' animations.
            try { LHShackleSystem.ClientAnimFor(e, am); } catch { }
            try { LHKnockoutSystem.ClientAnimFor(e, am); } catch { }
        }
    }

    /// <summary>Client-side movement limits for restrained players and the leash pull.</summary>
    void ClientLeash()
    {
        EntityPlayer self = capi?.World?.Player?.Entity;
        if (self == null || !self.Alive) return;
        if (IsBound(self) || LHShackleSystem.IsShackled(self))
        {
            // Sprint is also cleared here for shackled players, not only bound ones.
            if (self.Controls.Sprint) self.Controls.Sprint = false;
        }
        // Stocked bodies can't jump.
        if (BlockStocks.IsStocked(self) && self.Controls.Jump) self.Controls.Jump = false;
        // Refuse held mouse buttons the hand rules don't allow.
        if (capi.Input.InWorldMouseButton is MouseButtonState mb && (mb.Left || mb.Right))
        {
            // Clearing a held button in the input state stops it acting, as the hand rules
            // require, even when it is held down.
            if (mb.Left && LHHandRules.MouseRefused(capi.World.Player, false)) mb.Left = false;
            if (mb.Right && LHHandRules.MouseRefused(capi.World.Player, true)) mb.Right = false;
        }
        long lid = LeashedBy(self);
        if (lid == 0) return;
        Entity leader = capi.World.GetEntityById(lid);
        if (leader == null) return;
        double dx = leader.Pos.X - self.Pos.X, dz = leader.Pos.Z - self.Pos.Z;
        double d = Math.Sqrt(dx * dx + dz * dz);
        // No pull inside the 2.5 block slack, and none past 30 blocks, where the leader is too far
        // to chase.
        if (d <= LeashSlack || d > 30) return;
        // Gentle pull toward the leader, capped.
        double ux = dx / d, uz = dz / d;
        // Grows 0.035 per block of overshoot, capped at 0.16. At 5 blocks: (5 − 2.5) × 0.035 =
        // 0.0875.
        double pull = Math.Min(0.16, (d - LeashSlack) * 0.035);
        double along = self.Pos.Motion.X * ux + self.Pos.Motion.Z * uz;
        // Only the motion along the leader direction is raised to the pull; a victim already
        // moving that way faster is not slowed, and sideways motion is kept.
        if (along < pull)
        {
            self.Pos.Motion.X += ux * (pull - along);
            self.Pos.Motion.Z += uz * (pull - along);
        }
        // A small step-assist against a wall when the leader is not below.
        if (self.CollidedHorizontally && self.OnGround && leader.Pos.Y > self.Pos.Y - 0.5)
            self.Pos.Motion.Y = Math.Max(self.Pos.Motion.Y, 0.11);
    }

    void OnKeyDown(KeyEvent e)
    {
        var self = capi?.World?.Player?.Entity;
        // Only while the mouse is captured by the game, so arrow keys typed in dialogs are left
        // alone.
        if (self == null || !capi.Input.MouseGrabbed) return;
        if (!cliActive && !IsBound(self)) return;
        int dir = e.KeyCode == (int)GlKeys.Up ? 0 : e.KeyCode == (int)GlKeys.Right ? 1
            : e.KeyCode == (int)GlKeys.Down ? 2 : e.KeyCode == (int)GlKeys.Left ? 3 : -1;
        if (dir < 0) return;
        // Marking the key handled keeps it from doing its normal action. The server decides from
        // its own state whether the press is a bind-game move or a tug.
        e.Handled = true;
        capi.Network.GetChannel(Channel).SendPacket(new RopeTugMsg { Dir = dir });
    }

    float cliProgress = 0f;
    bool cliVictim;
    bool cliNextRight;
    int cliStep, cliMsLeft;
    int cliCycleMask;           // bit i = 1 → right reaction
    int cliDir;
    long cliStateMs;            // local time of the last state, for the countdown
    bool cliActive;

    Widget TugPanel()
    {
        EntityPlayer self = capi.World.Player?.Entity;
        if (self == null || !IsBound(self)) return null;
        // Both values come from the victim's synced attributes, so the panel follows the server
        // gauge with no extra message.
        float prog = self.WatchedAttributes.GetFloat(RopeProgKey, 0);
        int next = self.WatchedAttributes.GetInt(RopeNextKey, 0);
        return HudPanel.Action(
            W.ColC(8,
            HudPanel.Line(Lang.Get("elbevan:ui-tug-title"), HudPanel.Title(), 420f),
            W.Rule(420f),
            HudPanel.Line(L("tug-next", L(DirKeys[Math.Clamp(next, 0, 3)])), HudPanel.Key(), 420f),
            new Tube(Math.Min(1f, prog), Pal.Hex("d69660"), 420f, 2f),
            JUi.NoteC(L("tug-hint"), 420f)));
    }

    static string L(string key, params object[] args) => Lang.Get("lhinsignia:" + key, args);

    /// <summary>A click sequence (bit set = right) as button words.</summary>
    static string SeqText(int mask, int len)
    {
        // Example: mask 6 with length 3 gives left, right, right as button words.
        string[] parts = new string[Math.Max(0, len)];
        for (int i = 0; i < parts.Length; i++) parts[i] = L((mask & (1 << i)) != 0 ? "bind-click-rmb" : "bind-click-lmb");
        return string.Join(", ", parts);
    }

    Widget Panel()
    {
        // Outside a contest the HUD falls back to the tug panel, which shows only for a bound
        // player.
        if (!cliActive) return TugPanel();
        Vector4 acc = cliVictim ? Pal.Danger : Pal.Brass;
        // The server's reaction window measured against local time.
        int left = cliMsLeft - (int)(capi.World.ElapsedMilliseconds - cliStateMs);
        float fuse = left <= 0 ? 0f : Math.Min(1f, left / (float)TimeoutMs);
        string ease = null;
        // The binder sees ease as a whole percent, kept at 1% or more. A fully armoured victim's
        // 0.034 shows as 3%.
        if (!cliVictim && cliEase < 0.99f) ease = L("bind-hud-ease", Math.Max(1, (int)Math.Round(cliEase * 100f)));
        else if (cliVictim && cliPower < 0.99f) ease = L("bind-hud-weak", (int)Math.Round(cliPower * 100f));
        return HudPanel.Action(
            W.ColC(8,
            HudPanel.Line(L(cliVictim ? "bind-hud-title-victim" : "bind-hud-title-binder"), HudPanel.Title(acc), 420f),
            W.Rule(420f),
            HudPanel.Line(L("tug-next", L(DirKeys[Math.Clamp(cliDir, 0, 3)])), HudPanel.Key(), 420f),
            ease != null ? HudPanel.Line(ease, T.Centered(T.Body(14f, Pal.Brass)), 420f) : null,
            // Two bars: the bind progress and the time left to react.
            new Tube(Math.Clamp(cliProgress, 0f, 1f), cliVictim ? Pal.Hex("96ce78") : Pal.Hex("d6b26e"), 420f, 2f),
            new Tube(fuse, Pal.Mix(Pal.Danger, Pal.Hex("c8aa5a"), fuse), 420f, 1f),
            JUi.NoteC(L(cliVictim ? "bind-hud-rule-victim" : "bind-hud-rule-binder"), 420f)));
    }

    // ---- Leash renderer ---------------
    LHLeashRenderer leashRenderer;

    public override void Dispose()
    {
        if (leashRenderer != null)
        {
            // The renderer exists only on the client side, so this runs only where it was
            // registered.
            capi?.Event.UnregisterRenderer(leashRenderer, EnumRenderStage.Opaque);
            leashRenderer.Dispose();
            leashRenderer = null;
        }
    }

    /// <summary>
    /// Binds a player on behalf of an NPC: no reaction game and no rope taken from anyone.
    /// </summary>
    public bool BindByNpc(Entity by, EntityPlayer victim)
    {
        if (sapi == null) { return false; }
        IServerPlayer target = victim?.Player as IServerPlayer;
        if (target == null || !victim.Alive) { return false; }
        // Reports success without changing anything when the victim is already tied.
        if (IsBound(victim)) { return true; }    // already held
        if (BlockStocks.IsStocked(victim)) { return false; }
        // A contest the victim is in, on either side, is ended first so its state cannot overwrite
        // the NPC tie.
        if (attempts.TryGetValue(target.PlayerUID, out Attempt a) || byBinder.TryGetValue(target.PlayerUID, out a)) { EndAttempt(a); }
        Item rope = sapi.World.GetItem(new AssetLocation("lhinsignia:bindrope"));
        if (rope == null) { return false; }
        ITreeAttribute wa = victim.WatchedAttributes;
        wa.SetBool(BoundKey, true);
        // The owner is marked with the npc prefix and the NPC's entity id, or 0 when no NPC is
        // given.
        wa.SetString(TiedKey, "npc:" + (by?.EntityId ?? 0));
        // A new rope stack is stored, so untying or breaking free still hands out a rope though
        // nobody spent one.
        wa.SetItemstack(StackKey, new ItemStack(rope));
        wa.SetFloat(ProgKey, 0);
        // The victim starts a fresh tug gauge.
        wa.SetFloat(RopeProgKey, 0);
        wa.SetInt(RopeNextKey, sapi.World.Rand.Next(4));
        sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/clothrip"), victim, null, true, 32, 1);
        Msg(target, "lhbind", "bind-done-victim");
        return true;
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;

        api.Network.GetChannel(Channel).SetMessageHandler<BindStateMsg>(OnState);
        api.Network.GetChannel(Channel).SetMessageHandler<LootSnapshotMsg>(_ => { });
        api.Input.InWorldAction += OnAction;
        api.Event.KeyDown += OnKeyDown;
        // Poses every 100 ms; the leash pull and input limits every 20 ms, so the pull stays
        // smooth.
        api.Event.RegisterGameTickListener(LHCore.LHTicks.W("Loot:867 ClientAnims", dt => ClientAnims()), 100);
        api.Event.RegisterGameTickListener(LHCore.LHTicks.W("Loot:868 ClientLeash", dt => ClientLeash()), 20);

        leashRenderer = new LHLeashRenderer(api);
        api.Event.RegisterRenderer(leashRenderer, EnumRenderStage.Opaque, "lhleash");
        LHOverlay.Init(api);
        // The HUD calls Panel each frame, which picks the contest panel or the tug panel.
        LhHud.Add(api, Panel, 20);
    }

    // ---- client→server: take a piece out of a looted player ---------------
    void OnTake(IServerPlayer looter, LootTakeMsg msg)
    {
        if (sapi == null || msg == null) return;
        EntityPlayer target = sapi.World.GetEntityById(msg.TargetId) as EntityPlayer;
        IServerPlayer owner = target?.Player as IServerPlayer;
        // Only a target the loot rules allow this looter to search is acted on.
        if (owner == null || !LHLootSystem.MaySearch(looter, target)) return;
        if (looter.Entity.Pos.SquareDistanceTo(target.Pos) > 9) return;  // moved away: refuse
        // The hood slot is handled by taking the hood off; a take-all request loots everything,
        // and any other slot key is left as is.
        if (msg.SlotKey == "hood")
        {
            sapi.ModLoader.GetModSystem<LHHoodSystem>(true)?.TakeOff(owner, false);
            return;
        }
        if (msg.All) sapi.ModLoader.GetModSystem<LHLootSystem>(true)?.LootAll(looter, target);
    }
}
