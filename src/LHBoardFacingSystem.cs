/*
 * Runs only on the client and keeps every boarded player's body turned to the yaw stored in their
 * "lhpilloryYaw" watched attribute. It does this in several render stages each frame. A cached
 * list of boarded players is rebuilt at most every 250 ms from all online players, and each entry
 * is checked again with BlockPillory.IsBoarded before it is adjusted. The nested Late renderer
 * calls the same method at a later render order, so the lock is applied again before shadow
 * passes. Any exception during a frame is swallowed, so the frame carries on.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace ElbeVan;

/// <summary>Locks each boarded player's body to their board every frame. The body yaw, body yaw limits and
///  server body yaw are reset to the recorded board yaw. Other players also get their view yaw set to it,
///  and their head yaw is clamped.</summary>
public class LHBoardFacingSystem : ModSystem, IRenderer
{
    ICoreClientAPI capi;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "lhboardfacing");
        api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "lhboardfacing");
        // Re-lock late as well, before the world and before each shadow pass paints the entities.
        var late = new Late(this);
        api.Event.RegisterRenderer(late, EnumRenderStage.Before, "lhboardfacing-late");
        api.Event.RegisterRenderer(late, EnumRenderStage.ShadowFar, "lhboardfacing-late");
        api.Event.RegisterRenderer(late, EnumRenderStage.ShadowNear, "lhboardfacing-late");
    }

    long lastScan = -100000;
    readonly List<EntityPlayer> boarded = new List<EntityPlayer>();

    public double RenderOrder => 0;
    public int RenderRange => 999;

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        try
        {
            var self = capi.World.Player?.Entity;
            long now = capi.World.ElapsedMilliseconds;
            // Rescans when more than 250 ms have passed or when the clock reads earlier than the
            // last scan. Because lastScan starts at -100000, the first frame always scans.
            if (now - lastScan > 250 || now < lastScan)
            {
                lastScan = now;
                boarded.Clear();
                foreach (var p in capi.World.AllOnlinePlayers)
                {
                    var e = p?.Entity;
                    if (e != null && BlockPillory.IsBoarded(e)) boarded.Add(e);
                }
            }
            if (boarded.Count == 0) return;
            foreach (var e in boarded)
            {
                if (e == null || !BlockPillory.IsBoarded(e)) continue;
                float yaw = e.WatchedAttributes.GetFloat(BlockPillory.YawKey);
                // A new constraint is created only when its center differs from the yaw by more
                // than 0.0001 rad, so a board that doesn't move keeps its existing constraint. The
                // 0.05 rad width allows only a slight swing.
                if (e.BodyYawLimits == null || Math.Abs(e.BodyYawLimits.CenterRad - yaw) > 0.0001f)
                    e.BodyYawLimits = new AngleConstraint(yaw, 0.05f);
                e.BodyYaw = yaw;
                e.BodyYawServer = yaw;
                // The local player's own view and head stay free to move. Only other players have
                // their view yaw set and their head yaw clamped to ±1.3 rad.
                if (e != self)
                {
                    e.Pos.Yaw = yaw;
                    if (e.Pos.HeadYaw > 1.3f) e.Pos.HeadYaw = 1.3f;
                    else if (e.Pos.HeadYaw < -1.3f) e.Pos.HeadYaw = -1.3f;
                }
            }
        }
        catch { }
    }

    sealed class Late : IRenderer
    {
        readonly LHBoardFacingSystem sys;
        public Late(LHBoardFacingSystem s) { sys = s; }
        /// <summary>
        /// Order 0.98 makes this run after the main instance, which has order 0, within the Before
        /// stage.
        /// </summary>
        public double RenderOrder => 0.98;
        public int RenderRange => 999;
        public void OnRenderFrame(float dt, EnumRenderStage stage) => sys.OnRenderFrame(dt, stage);
        public void Dispose() { }
    }
    public override void Dispose() { }
}
