// Stand-in for the game engine's block entity sync: a server block entity marked dirty is sent to the clients on the next step.
namespace GameHost
{
	public partial class GameHost
	{
		static GameHost() => BlockEntity.Dirtied += be => { if (be.Api?.World is ServerWorld world) world.MarkBlockEntityDirty(be); };
	}
}
