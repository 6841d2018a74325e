/*
 * Lets a lamp block with a side variant hang on a wall. Placement tries, in turn, the wall behind
 * the clicked side face, the wall in the look direction, every other horizontal wall, and finally
 * a free-standing lamp facing the look direction. Each try resolves the variant for one side,
 * checks that the neighbour in that direction accepts an attachment, and places through that
 * variant's own checks. Drops and pick-block always give the north variant.
 */
using LHArmory;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ElbeVan;

/// <summary>
/// Wall attachment for a lamp block with a "side" variant: placement picks the side variant
/// facing a supporting wall, and the block always drops its north variant.
/// </summary>
public sealed class BlockBehaviorLHWallLamp : BlockBehavior
{
    public BlockBehaviorLHWallLamp(Block block) : base(block) { }

    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer,
        ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
    {
        // This is set before any try, so the default placement never runs, even when every try
        // fails.
        handling = EnumHandling.PreventSubsequent;
        var lookFacing = LookFacing(byPlayer, blockSel);

        // A click on a wall's side face mounts the lamp on that wall first.
        if (blockSel.Face.IsHorizontal && TryPlace(world, byPlayer, itemstack, blockSel,
            blockSel.Face.Opposite, needWall: true, ref failureCode))
            return true;

        // Reached when the clicked face is a top or bottom face, or when the wall behind it
        // refused.
        if (TryPlace(world, byPlayer, itemstack, blockSel, lookFacing, needWall: true, ref failureCode))
            return true;

        // Corners are robust when the player aimed at the block edge and the ray's neighbour face
        // is the perpendicular wall rather than the exact selected wall.
        foreach (var alternate in BlockFacing.HORIZONTALS)
        {
            if (alternate != lookFacing && TryPlace(world, byPlayer, itemstack, blockSel,
                alternate, needWall: true, ref failureCode))
                return true;
        }

        // No wall found: place it free-standing, facing the look direction.
        return TryPlace(world, byPlayer, itemstack, blockSel, lookFacing, needWall: false, ref failureCode);
    }

    /// <summary>Dominant horizontal direction from the player to the block; the player's yaw when standing on it.</summary>
    private static BlockFacing LookFacing(IPlayer byPlayer, BlockSelection blockSel)
    {
        var pos = byPlayer?.Entity?.Pos;
        // Without a player entity, north is used.
        if (pos is null) return BlockFacing.NORTH;
        double dx = blockSel.Position.X + 0.5 - pos.X;
        double dz = blockSel.Position.Z + 0.5 - pos.Z;
        // When the player stands almost on the target block's centre, the offset has no direction,
        // so the yaw is turned into a direction vector instead.
        if (System.Math.Abs(dx) < 0.01 && System.Math.Abs(dz) < 0.01)
        {
            float yaw = pos.Yaw;
            dx = -System.Math.Sin(yaw);
            dz = -System.Math.Cos(yaw);
        }
        // Ties go to north or south. For example, dx 3 and dz -1 gives east, while dx 1 and dz -1
        // gives north.
        if (System.Math.Abs(dx) > System.Math.Abs(dz))
            return dx > 0 ? BlockFacing.EAST : BlockFacing.WEST;
        return dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH;
    }

    private bool TryPlace(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
        BlockSelection blockSel, BlockFacing wall, bool needWall, ref string failureCode)
    {
        // The side variant names the direction of the supporting wall: a click on a wall's east
        // face places the west variant.
        var placed = world.BlockAccessor.GetBlock(block.CodeWithVariant("side", wall.Code));
        // A variant that resolves to null or to Id 0 skips this side.
        if (placed is null || placed.Id == 0) return false;
        if (needWall)
        {
            var mount = blockSel.Position.AddCopy(wall);
            var mounted = world.BlockAccessor.GetBlock(mount);
            // The wall block is asked about its face turned toward the lamp.
            if (mounted is null || !mounted.CanAttachBlockAt(world.BlockAccessor, block, mount, wall.Opposite))
                return false;
        }
        // Works on a copy, so a failed wall check leaves failureCode alone and only a refusal from
        // CanPlaceBlock is reported. Across several tries, the last refusal wins.
        string refusal = failureCode;
        if (!placed.CanPlaceBlock(world, byPlayer, blockSel, ref refusal))
        {
            failureCode = refusal;
            return false;
        }
        placed.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        return true;
    }

    // Every side variant drops and picks as the north variant, so the lamp stacks as one item.
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
        ref float dropChanceMultiplier, ref EnumHandling handling)
    {
        handling = EnumHandling.PreventSubsequent;
        // Falls back to this block when no north variant resolves.
        return new ItemStack[] { new(world.BlockAccessor.GetBlock(block.CodeWithVariant("side", "north")) ?? block) };
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos, ref EnumHandling handling)
    {
        handling = EnumHandling.PreventSubsequent;
        return new ItemStack(world.BlockAccessor.GetBlock(block.CodeWithVariant("side", "north")) ?? block);
    }
}
