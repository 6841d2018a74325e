/*
 * Handles a poster item that is either blank or carries WantedData read from its stack.
 * Right-clicking a blank poster opens the client editor. Right-clicking a filled one first tries
 * to hang it as a block on the clicked side face, and otherwise opens the client viewer. Both
 * sides check placement and claims, but only the server places the block, copies the data into its
 * block entity and takes the item. Name, tooltip and interaction help all depend on whether the
 * stack holds data.
 */
using System.Text;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ElbeVan.Wanted;

public class ItemWantedPoster : Item
{
    /// <summary>
    /// The placed block code ends with the face code, so each wall side maps to its own block
    /// variant.
    /// </summary>
    public static AssetLocation BlockCode(BlockFacing facing) => new("lhcoins", "wantedposter-" + facing.Code);

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
        EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        // Only the initial press acts; repeated held-interact events return without touching
        // handling.
        if (!firstEvent) return;
        if (byEntity is not EntityPlayer ep || ep.Player is not { } player) return;

        var data = WantedData.From(slot.Itemstack);
        // No data means a blank poster: it is never hung, and on the server the action is only
        // marked handled.
        if (data is null)
        {
            if (api.Side == EnumAppSide.Client) LHWantedSystem.Wanted?.OpenEditor();
            handling = EnumHandHandling.PreventDefaultAction;
            return;
        }

        // Only side faces qualify; top or bottom clicks, or a failed hang, fall through to opening
        // the viewer.
        if (blockSel is not null && blockSel.Face.IsHorizontal && TryHang(api.World, player, slot, blockSel, data))
        {
            handling = EnumHandHandling.PreventDefaultAction;
            return;
        }

        if (api.Side == EnumAppSide.Client) LHWantedSystem.Wanted?.OpenView(data);
        handling = EnumHandHandling.PreventDefaultAction;
    }

    private bool TryHang(IWorldAccessor world, IPlayer player, ItemSlot slot, BlockSelection blockSel, WantedData data)
    {
        var block = world.GetBlock(BlockCode(blockSel.Face));
        if (block is null) return false;

        // The poster goes into the neighbouring block on the clicked face, which must be
        // replaceable, while the clicked block must accept an attachment on that face.
        var pos = blockSel.Position.AddCopy(blockSel.Face);
        if (!world.BlockAccessor.GetBlock(pos).IsReplacableBy(block)) return false;
        if (!world.BlockAccessor.GetBlock(blockSel.Position)
                .CanAttachBlockAt(world.BlockAccessor, block, blockSel.Position, blockSel.Face)) return false;

        // A denied claim still returns true, so the caller neither hangs the poster nor opens the
        // viewer.
        if (!world.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak)) return true;

        if (world.Side == EnumAppSide.Server)
        {
            // A one-item clone goes to SetBlock, leaving the held slot to be reduced by TakeOut
            // below.
            var stack = slot.Itemstack.Clone();
            stack.StackSize = 1;
            world.BlockAccessor.SetBlock(block.BlockId, pos, stack);

            // The pattern matches only a block entity whose Data is still null, so data it already
            // holds is not overwritten.
            if (world.BlockAccessor.GetBlockEntity<BlockEntityWantedPoster>(pos) is { Data: null } be)
            {
                be.Data = data;
                be.MarkDirty(true);
            }

            if (player.WorldData.CurrentGameMode != EnumGameMode.Creative)
            {
                slot.TakeOut(1);
                slot.MarkDirty();
            }

            if (block.Sounds is not null) world.PlaySoundAt(block.Sounds.Place, pos, 0);
        }
        return true;
    }

    public override string GetHeldItemName(ItemStack itemStack)
    {
        var data = WantedData.From(itemStack);
        return data is null ? Lang.Get("lhcoins:item-wantedposter-blank") : Lang.Get("lhcoins:item-wantedposter-filled", data.Name);
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);

        var data = WantedData.From(inSlot.Itemstack);
        if (data is null) return;

        AppendInfo(data, dsc);
    }

    public static void AppendInfo(WantedData data, StringBuilder dsc)
    {
        // Blank crime and author lines are skipped, and a reward line appears only for an amount
        // above zero, formatted with its coin.
        if (!string.IsNullOrWhiteSpace(data.Crime))
        {
            dsc.AppendLine(Lang.Get("lhcoins:wanted-info-crime", data.Crime));
        }
        if (data.Alive > 0)
        {
            dsc.AppendLine(Lang.Get("lhcoins:wanted-info-alive", WantedData.Amount(data.Alive, data.AliveCoin)));
        }
        if (data.Dead > 0)
        {
            dsc.AppendLine(Lang.Get("lhcoins:wanted-info-dead", WantedData.Amount(data.Dead, data.DeadCoin)));
        }
        if (!string.IsNullOrWhiteSpace(data.By))
        {
            dsc.AppendLine(Lang.Get("lhcoins:wanted-info-by", data.By));
        }
    }

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
    {
        if (!WantedData.IsFilled(inSlot.Itemstack))
        {
            return
            [ new() { ActionLangCode = "lhcoins:heldhelp-wanted-fill", MouseButton = EnumMouseButton.Right } ];
        }
        return
        [
            new() { ActionLangCode = "lhcoins:heldhelp-wanted-hang", MouseButton = EnumMouseButton.Right },
            new() { ActionLangCode = "lhcoins:heldhelp-wanted-view", MouseButton = EnumMouseButton.Right }
        ];
    }
}
