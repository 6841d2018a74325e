// Stand-in for the game engine's API (its interfaces), namespace Vintagestory.GameContent: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.GameContent
{
	public interface IMultiBlockColSelBoxes
	{
		Cuboidf[] MBGetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset);
		Cuboidf[] MBGetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset);
	}
}
