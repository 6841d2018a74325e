/*
 * Registers the wanted poster item, block and block entity on both sides and keeps a WantedClient
 * on the client for the session. On the server, a blank poster becomes a filled one from a
 * player's WantedSetPacket. The handler checks the held item, builds and cleans the poster data,
 * and writes it onto a single new stack.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ElbeVan.Wanted
{
    public class LHWantedSystem : ModSystem
    {
        public static WantedClient Wanted;

        private ICoreServerAPI sapi;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            api.RegisterItemClass("LHCoins.WantedPoster", typeof(ItemWantedPoster));
            api.RegisterBlockClass("LHCoins.WantedPosterBlock", typeof(BlockWantedPoster));
            api.RegisterBlockEntityClass("LHCoins.WantedPoster", typeof(BlockEntityWantedPoster));
        }

        public override void StartClientSide(Vintagestory.API.Client.ICoreClientAPI api)
        {
            Wanted = new WantedClient(api);
            // Disposing on leaving the world, and again in Dispose, clears the static reference,
            // so a later session creates a fresh client.
            api.Event.LeaveWorld += () => { Wanted?.Dispose(); Wanted = null; };
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            api.Network
                .RegisterChannel(WantedClient.Channel)
                .RegisterMessageType<WantedSetPacket>()
                .SetMessageHandler<WantedSetPacket>(OnWantedSet);
        }

        private void OnWantedSet(IServerPlayer player, WantedSetPacket packet)
        {
            var held = player.InventoryManager?.ActiveHotbarSlot;
            if (held?.Itemstack?.Collectible is not ItemWantedPoster) return;
            // A poster that already holds data cannot be overwritten.
            if (WantedData.IsFilled(held.Itemstack)) return;

            var d = WantedData.FromPacket(packet);
            // The author comes from the sending player after the packet is read, so the packet
            // cannot choose it; the name check runs after Sanitize, so it sees the cleaned name.
            d.By = player.PlayerName;
            d.Sanitize();
            d.Parts = Portrait.Validate(player.Entity?.GetBehavior<Vintagestory.GameContent.EntityBehaviorExtraSkinnable>(), d.Parts);
            if (d.Name.Length == 0) return;

            var stack = new ItemStack(held.Itemstack.Collectible, 1);
            d.WriteTo(stack.Attributes);

            // A single poster is replaced in place. From a larger stack, one poster is taken out
            // and the filled copy given back, or dropped at the player's position if the inventory
            // has no room.
            if (held.Itemstack.StackSize <= 1)
            {
                held.Itemstack = stack;
            }
            else
            {
                held.TakeOut(1);
                if (!player.InventoryManager.TryGiveItemstack(stack, true))
                {
                    sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
                }
            }
            held.MarkDirty();
        }

        public override void Dispose()
        {
            Wanted?.Dispose();
            Wanted = null;
        }
    }
}
