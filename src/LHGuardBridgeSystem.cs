/*
 * Publishes the server knockout and wake handlers and the accessory damage hook through static
 * bridges, and on the client dims the screen during a knockout. Dispose clears the server hooks
 * again.
 */
using LHCore;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace ElbeVan
{
    public class LHGuardBridgeSystem : ModSystem
    {
        ICoreAPI api;
        public override void Start(ICoreAPI api)
        {
            // Kept so Dispose can tell which side it runs on.
            this.api = api;
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            LHBridge.KnockOut = delegate(Entity e, float sec)
            {
                LHKnockoutSystem.Instance?.KnockOut(e, sec);
            };
            LHBridge.Wake = delegate(Entity e, bool immune)
            {
                sapi.ModLoader.GetModSystem<LHKnockoutSystem>(true)?.Wake(e, immune);
            };
            LHArmory.LHArmoryHooks.AccessoryArmor = LHAccessoryProps.Apply;
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            capi.Event.RegisterGameTickListener(LHTicks.W("CoreBridge ScreenFx", delegate
            {
                EntityPlayer localPlayer = capi.World?.Player?.Entity;
                float left = (localPlayer == null) ? 0f : localPlayer.WatchedAttributes.GetFloat(LHKnockoutSystem.LeftKey);
                // The effect is lhkoLeft divided by 3, capped at 1, e.g. 1.5 gives 0.5; a missing
                // or zero value clears it.
                LHCore.ScreenFx.Target[14] = (left > 0f) ? Math.Min(1f, left / 3f) : 0f;
            }), 50);
        }

        public override void Dispose()
        {
            if (this.api == null || this.api.Side != EnumAppSide.Server)
            {
                return;
            }
            LHBridge.KnockOut = null;
            LHBridge.Wake = null;
            LHArmory.LHArmoryHooks.AccessoryArmor = null;
        }
    }

}
