/*
 * Block for a poster hung on a wall; its content lives in BlockEntityWantedPoster, not in the
 * block. A right-click on the client opens the viewer through LHWantedSystem. Breaking the block
 * or picking it turns the entity's data back into a wantedposter item stack. The block's name and
 * info text come from the same entity. The side variant gives the facing, and the poster breaks
 * itself when the block it hangs on can no longer hold it.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace ElbeVan.Wanted;

/// <summary>Постер «Разыскивается» на стене: открывает вьюер, данные держит в своей сущности.</summary>
public class BlockWantedPoster : Block
{
    /// <summary>
    /// Falls back to north when FromCode gives null, so callers always get a facing.
    /// </summary>
    public BlockFacing Facing => BlockFacing.FromCode(Variant["side"]) ?? BlockFacing.NORTH;

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // Only the client opens the viewer; true is returned on both sides, also when there is no
        // data to show.
        if (world.Side == EnumAppSide.Client)
        {
            BlockEntityWantedPoster be = world.BlockAccessor.GetBlockEntity<BlockEntityWantedPoster>(blockSel.Position);
            if (be?.Data != null)
            {
                LHWantedSystem.Wanted?.OpenView(be.Data);
            }
        }
        return true;
    }

    /// <summary>Предмет-постер с данными этого блока.</summary>
    private ItemStack PosterStack(IWorldAccessor world, BlockPos pos)
    {
        // Null when the item isn't registered: GetDrops then drops nothing and OnPickBlock returns
        // null.
        Item item = world.GetItem(new AssetLocation("lhcoins", "wantedposter"));
        if (item == null)
        {
            return null;
        }

        var s = new ItemStack(item, 1);
        // With no entity or no data the stack gets no attribute and stays a blank poster.
        world.BlockAccessor.GetBlockEntity<BlockEntityWantedPoster>(pos)?.Data?.WriteTo(s.Attributes);
        return s;
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        ItemStack s = PosterStack(world, pos);
        return s == null ? new ItemStack[0] : new[] { s };
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        return PosterStack(world, pos);
    }

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        BlockFacing facing = Facing;
        // The supporting block is one step opposite the facing; changes to any other neighbour are
        // ignored.
        BlockPos attachedPos = pos.AddCopy(facing.Opposite);
        if (!neibpos.Equals(attachedPos))
        {
            return;
        }

        // If that block no longer allows attaching on this face, the poster is broken with a drop
        // multiplier of 1.
        if (!world.BlockAccessor.GetBlock(attachedPos).CanAttachBlockAt(world.BlockAccessor, this, attachedPos, facing, null))
        {
            world.BlockAccessor.BreakBlock(pos, null, 1);
        }
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        BlockEntityWantedPoster be = world.BlockAccessor.GetBlockEntity<BlockEntityWantedPoster>(pos);
        // With no data the blank name is used; otherwise the poster's name goes into the filled
        // name, even when it is empty.
        return (be?.Data == null)
            ? Lang.Get("lhcoins:item-wantedposter-blank")
            : Lang.Get("lhcoins:item-wantedposter-filled", be.Data.Name);
    }

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        var be = world.BlockAccessor.GetBlockEntity<BlockEntityWantedPoster>(pos);
        if (be?.Data == null)
        {
            return base.GetPlacedBlockInfo(world, pos, forPlayer);
        }

        var sb = new StringBuilder();
        // Uses the same info helper as the held item, so the wall and the hand show the same text.
        ItemWantedPoster.AppendInfo(be.Data, sb);
        return sb.ToString();
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        // The only hint is a right-click, which opens the viewer.
        return new[] { new WorldInteraction { ActionLangCode = "lhcoins:heldhelp-wanted-view", MouseButton = EnumMouseButton.Right } };
    }
}
