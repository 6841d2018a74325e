/*
 * Tracks knocked-out players on the server and enforces the lock on each victim's own client.
 * KnockOut records an entity in the active map, pins its walk speed and writes the countdown
 * twice: exact in Attributes and rounded in WatchedAttributes. A 100 ms tick counts the exact
 * value down and rewrites the rounded copy only when it changes. At zero the tick calls Wake,
 * which clears both values, sets an immunity timestamp and notifies the player. Clients read only
 * the rounded value, through IsKnockedOut, to swallow input, freeze camera and movement in KoLock,
 * and drive the animations in ClientAnimFor.
 */
using System;
using System.Collections.Generic;
using LHArmory;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace ElbeVan;

/// <summary>
/// A knockout. The victim's walk speed is driven negative and, on their client, camera, facing
/// and actions are locked until the countdown ends. The exact countdown lives on the server; a
/// rounded copy is synced to clients. After waking the player is immune for ImmuneSeconds.
/// </summary>
public class LHKnockoutSystem : ModSystem
{
    public const string LeftKey = "lhkoLeft";
    public const string ImmuneKey = "lhkoImmuneUntil";
    public const string StatCode = "lhknockout";
    private const string ExactKey = "lhkoLeftExact";   // raw server countdown; the float key is a synced snapshot
    /// <summary>
    /// Set by the sap item on load, and read by Wake and by the immunity window.
    /// </summary>
    public static float ImmuneSeconds = 60;

    /// <summary>
    /// Used only on the server and keyed by entity id, it holds the entities that Tick counts down.
    /// </summary>
    private readonly Dictionary<long, Entity> active = new();
    public const string Anim = "lhknockout";     // lying-prone hold
    public const string AnimSway = "lhknockout-sway";  // looping companion to the hold
    public const string AnimGetUp = "lhknockout-getup";  // one-shot movie on release
    /// <summary>
    /// During this window KoLock keeps freezing the player and OnAction keeps swallowing input.
    /// </summary>
    public const int GetUpMs = 1850;              // controls stay locked this long after release

    private static readonly string[] KoBones =
    {
        "LowerTorso", "UpperTorso", "Neck", "Head",
        "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL",
        "UpperFootR", "LowerFootR", "UpperFootL", "LowerFootL",
    };

    /// <summary>
    /// Static so the input handler and the renderer share it; KoLock sets it when the local player
    /// wakes.
    /// </summary>
    private static long GetUpUntilMs;   // client lock lasts until this time after release

    public static LHKnockoutSystem Instance;
    private static ILogger slog;
    private ICoreServerAPI sapi;
    private ICoreClientAPI capi;

    /// <summary>Rounds the countdown up to whole seconds, or quarter seconds for the last three.</summary>
    public static float SyncedLeft(float left)
    {
        // For example, 7.3 gives 8, 2.1 gives 2.25 (2.1 / 0.25 = 8.4, ceiling 9), and exactly 3
        // stays 3.
        if (left <= 0) return 0;
        float quarter = left > 3 ? 1f : 0.25f;
        return (float)Math.Ceiling(left / quarter) * quarter;
    }

    /// <summary>
    /// Reads the synced value, so it gives the same answer on server and client.
    /// </summary>
    public static bool IsKnockedOut(Entity e) => e != null && e.WatchedAttributes.GetFloat(LeftKey) > 0;

    public static bool IsImmune(Entity e, long now)
    {
        if (e == null) return false;
        // Stored in Attributes as world elapsed milliseconds, so it stays on the server.
        long until = e.Attributes.GetLong(ImmuneKey);
        return until > now && until <= now + ImmuneMs;   // further out than one full immunity is stale
    }

    /// <summary>
    /// This is one full immunity plus one second of slack: 61000 ms at the default 60. A negative
    /// setting is clamped to 0, which leaves 1000.
    /// </summary>
    private static long ImmuneMs => (long)(Math.Max(0, ImmuneSeconds) * 1000) + 1000;

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        slog = api.Logger;
        Instance = this;
        // The dt passed to Tick is in seconds, about 0.1 per call.
        api.Event.RegisterGameTickListener(LHTicks.W("Knockout:64 Tick", Tick), 100);
        // Disconnect and death end a knockout without granting immunity.
        api.Event.PlayerDisconnect += plr => { if (plr?.Entity != null) Wake(plr.Entity, false); };
        api.Event.PlayerDeath += (plr, _) => { if (plr?.Entity != null) Wake(plr.Entity, false); };
        // The active map has no entry for a joining player, so any knockout values saved on the
        // entity are cleared here. Otherwise they would lock the player with nothing counting them
        // down.
        api.Event.PlayerNowPlaying += plr =>
        {
            var tp = plr?.Entity;
            if (tp == null) return;
            tp.Stats?.Remove("walkspeed", StatCode);
            tp.Attributes.RemoveAttribute(ExactKey);
            if (tp.WatchedAttributes.GetFloat(LeftKey) > 0) tp.WatchedAttributes.SetFloat(LeftKey, 0);
            ClearStale(tp, api.World.ElapsedMilliseconds);
        };
    }

    /// <summary>
    /// Drops an immunity that has run out or lies further out than one full immunity,
    /// such as a timestamp left from an earlier session.
    /// </summary>
    private static void ClearStale(Entity e, long now)
    {
        if (e == null || !e.Attributes.HasAttribute(ImmuneKey)) return;
        long until = e.Attributes.GetLong(ImmuneKey);
        if (until <= now || until > now + ImmuneMs)
            e.Attributes.RemoveAttribute(ImmuneKey);
    }

    public void KnockOut(Entity target, float seconds)
    {
        if (target == null || !target.Alive) return;
        // Only the server side sets sapi, so a call on a client instance only logs and returns.
        if (sapi == null) { slog?.Warning("[elbevan] knockout: серверный ModSystem не найден — оглушение не применено"); return; }

        // A -1 walkspeed modifier under StatCode pins the player in place, and Wake removes it by
        // the same code.
        target.Stats?.Set("walkspeed", StatCode, -1f, false);
        // A repeated knockout restarts the countdown with the new length.
        target.Attributes.SetFloat(ExactKey, seconds);
        target.WatchedAttributes.SetFloat(LeftKey, SyncedLeft(seconds));
        if (target is EntityAgent ag) ag.Controls.Sprint = false;
        active[target.EntityId] = target;
    }

    /// <summary>Ends a knockout. With <paramref name="immune"/> the player is immune for ImmuneSeconds afterwards.</summary>
    public void Wake(Entity e, bool immune = true)
    {
        if (e == null) return;
        // True if Tick tracked the entity or the synced value still shows a knockout, so a player
        // who was never down gets no immunity and no message. Remove is first, so it always runs.
        bool was = active.Remove(e.EntityId) || e.WatchedAttributes.GetFloat(LeftKey) > 0;
        e.Stats?.Remove("walkspeed", StatCode);
        e.Attributes.RemoveAttribute(ExactKey);
        if (e.WatchedAttributes.GetFloat(LeftKey) > 0) e.WatchedAttributes.SetFloat(LeftKey, 0);
        if (was && immune && sapi != null)
            e.Attributes.SetLong(ImmuneKey, sapi.World.ElapsedMilliseconds + (long)(ImmuneSeconds * 1000));
        if (was && (e as EntityPlayer)?.Player is IServerPlayer plr)
            LHNotice.Send(plr, "lhkowake", "lhinsignia:sap-wake-msg");
    }

    /// <summary>Counts down every active knockout and wakes those that ran out or died.</summary>
    private void Tick(float dt)
    {
        if (active.Count == 0) return;
        // Wakes happen after the loop because Wake removes entries from active, and changing a
        // Dictionary while enumerating it throws.
        List<Entity> expired = new();
        foreach (var e in active.Values)
        {
            if (e == null || !e.Alive) { expired.Add(e); continue; }

            // Falls back to the synced value when the exact key is missing. For example, 0.05 left
            // minus a 0.1 tick goes below zero and the player wakes.
            float left = e.Attributes.GetFloat(ExactKey, e.WatchedAttributes.GetFloat(LeftKey)) - dt;
            if (left <= 0) { expired.Add(e); continue; }

            e.Attributes.SetFloat(ExactKey, left);
            float quantized = SyncedLeft(left);
            // Writing only on a real change means the synced value changes about once a second
            // until the last three seconds.
            if (Math.Abs(e.WatchedAttributes.GetFloat(LeftKey) - quantized) > 0.001f)
                e.WatchedAttributes.SetFloat(LeftKey, quantized);
            if (e is EntityAgent ag) ag.Controls.Sprint = false;   // defense in depth — walkspeed already starves it
        }
        foreach (var e in expired)
            if (e != null) Wake(e);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Client: locks the local player while knocked out.
    // ─────────────────────────────────────────────────────────────────────────
    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        LHOverlay.Init(api);

        api.Input.InWorldAction += OnAction;
        // Runs in the Before stage every frame, so camera and movement are overwritten before the
        // frame is drawn.
        api.Event.RegisterRenderer(new KoLock(api), EnumRenderStage.Before, "elbevan-kolock");
    }

    /// <summary>
    /// True while knocked out and through the get-up window that follows.
    /// </summary>
    private bool InputLocked => IsKnockedOut(capi?.World?.Player?.Entity)
                      || (capi != null && capi.ElapsedMilliseconds < GetUpUntilMs);

    private static AnimationMetaData KoMeta()
        => BodyMeta(Anim, easeInSpeed: 6, easeOutSpeed: 1.2f);

    private static AnimationMetaData GetUpMeta()
        => BodyMeta(AnimGetUp, easeInSpeed: 30, easeOutSpeed: 2);

    private static AnimationMetaData BodyMeta(string code, float easeInSpeed, float easeOutSpeed)
    {
        // The hold eases in at 6 and out at 1.2, while the get-up eases in at 30 so that it starts
        // almost at once.
        var m = new AnimationMetaData
        {
            Code = code, Animation = code,
            BlendMode = EnumAnimationBlendMode.Average,
            EaseInSpeed = easeInSpeed,
            EaseOutSpeed = easeOutSpeed,
        };
        foreach (var bone in KoBones)
        {
            m.ElementWeight[bone] = 300f;   // high weight so the pose wins over other animations
            m.ElementBlendMode[bone] = EnumAnimationBlendMode.Average;
        }
        return m;
    }

    private static AnimationMetaData SwayMeta() => new()
    {
        Code = AnimSway, Animation = AnimSway, BlendMode = EnumAnimationBlendMode.Add,   // light sway added on top of the hold
        EaseInSpeed = 1f,
        ElementWeight = new() { ["UpperTorso"] = 1, ["Head"] = 1 },
    };

    /// <summary>
    /// Reconciles an avatar's animations with its knockout state: starts the hold and sway
    /// when knocked out, and plays the get-up once it wakes.
    /// </summary>
    internal static void ClientAnimFor(Entity e, IAnimationManager am)
    {
        bool ko = IsKnockedOut(e);
        // The checks on the hold animation make repeated calls harmless: animations start or stop
        // only when the state changes.
        if (ko && !am.IsAnimationActive(Anim))
        {
            am.TryStartAnimation(KoMeta());
            am.TryStartAnimation(SwayMeta());
        }
        else if (!ko && am.IsAnimationActive(Anim))
        {
            am.StopAnimation(Anim);
            am.StopAnimation(AnimSway);
            am.TryStartAnimation(GetUpMeta());
        }
        if (ko && am.IsAnimationActive(AnimGetUp)) am.StopAnimation(AnimGetUp);   // a re-hit supersedes the movie
    }

    private void OnAction(EnumEntityAction action, bool on, ref EnumHandling handled)
    {
        // Only presses are swallowed; releases pass through, so keys held before the knockout can
        // still be let go.
        if (!on || !InputLocked) return;
        // While knocked out or getting up, every action is swallowed.
        handled = EnumHandling.PreventSubsequent;
    }

    public override void Dispose()
    {
        LHOverlay.Dispose();
    }

    /// <summary>Holds the local player's camera, facing and movement still while knocked out and getting up.</summary>
    private class KoLock : IRenderer
    {
        private readonly ICoreClientAPI capi;
        private bool wasKo;
        private float camYaw;
        private float yaw;
        private float bodyYaw;
        private long holdUntil;

        public KoLock(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        public double RenderOrder => 0.05;
        public int RenderRange => 0;

        public void Dispose() { }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            var plr = capi.World?.Player;
            var ent = plr?.Entity;
            if (ent == null) return;
            bool ko = IsKnockedOut(ent) && ent.Alive;
            long now = capi.ElapsedMilliseconds;
            // The facing is captured on the first knocked-out frame and reapplied on every frame
            // after it.
            if (ko && !wasKo)
            {
                camYaw = plr.CameraYaw;
                yaw = ent.Pos.Yaw;
                bodyYaw = ent.BodyYaw;
            }
            // Only a living player who wakes gets the get-up hold; on death the lock simply ends.
            if (!ko && wasKo && ent.Alive) holdUntil = GetUpUntilMs = now + GetUpMs;
            wasKo = ko;
            // Outside a knockout and past the hold, nothing is touched.
            if (!ko && now >= holdUntil) return;
            plr.CameraYaw = camYaw;
            ent.Pos.Yaw = yaw;
            ent.BodyYaw = bodyYaw;
            ent.Controls.StopAllMovement();
            // Vertical motion is left alone, so the player still falls.
            ent.Pos.Motion.X = 0;
            ent.Pos.Motion.Z = 0;
        }
    }
}
