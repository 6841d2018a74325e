/*
 * Registers the item, block, block entity and entity behaviour classes on both sides. On the
 * server it sets two LHBridge callbacks that reach the punishment and witness systems; on the
 * client it blocks mouse presses that LHHandRules refuses and shows why. Dispose clears the
 * callbacks on the server only.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using LHCore.Ui;

namespace ElbeVan
{
    public class ElbeVanModSystem : ModSystem
    {
        ICoreAPI api;
        ICoreClientAPI capi;

        public override void Start(ICoreAPI api)
        {
            this.api = api;
            api.RegisterItemClass("LHInsignia.Hood", typeof(ItemLHHood));
            api.RegisterItemClass("LHInsignia.Rope", typeof(ItemLHRope));
            api.RegisterBlockClass("LHInsignia.Stocks", typeof(BlockStocks));
            api.RegisterBlockClass("LHInsignia.Pillory", typeof(BlockPillory));
            api.RegisterBlockEntityClass("LHStocks", typeof(BlockEntityStocks));
            api.RegisterEntityBehaviorClass("lhbound", typeof(EntityBehaviorLHBound));
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            // Yields false when LHPunishSystem is not loaded.
            LHCore.LHBridge.ClearPunish = (uid) =>
                sapi.ModLoader.GetModSystem<LHPunishSystem>(true)?.Clear(uid) ?? false;
            LHCore.LHBridge.WitnessPoison = (p, name) =>
                ElbeVan.Evidence.LHWitnessSystem.Poison(p, name);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            api.Input.InWorldAction += OnClientAction;
        }

        void OnClientAction(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            // Only presses are checked, so releases pass through.
            if (!on) return;
            if (action != EnumEntityAction.LeftMouseDown && action != EnumEntityAction.RightMouseDown) return;
            string key = LHHandRules.RefusalKey(capi?.World?.Player,
                action == EnumEntityAction.RightMouseDown);
            // Null allows the action; any other key blocks it, and a key with characters also
            // shows its translated text.
            if (key == null) return;
            handled = EnumHandling.PreventDefault;
            if (key.Length > 0) LHNotice.Show(capi, "lhbound", Vintagestory.API.Config.Lang.Get(key), null);
        }

        public override void Dispose()
        {
            // The callbacks were only set on the server, so a client or null api skips clearing
            // them.
            if (api == null || api.Side != EnumAppSide.Server) return;
            LHCore.LHBridge.ClearPunish = null;
            LHCore.LHBridge.WitnessPoison = null;
        }
    }
}
