// Stand-in for the game engine's API: host-only data the host keeps on the engine's blocks.
namespace Vintagestory.API.Common
{
	public partial class Block
	{
		/// <summary>The JSON "entityClass": the block entity class the host creates where this block is placed.</summary>
		internal string HostEntityClass { get; set; }
	}
}
