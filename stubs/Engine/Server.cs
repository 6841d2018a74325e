// Stand-in for the game engine's API, namespace Vintagestory.API.Server: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Server
{
	public delegate void BlockBreakDelegate(IServerPlayer a1, BlockSelection a2, ref float a3, ref EnumHandling a4);

	public delegate void BlockBrokenDelegate(IServerPlayer a1, int a2, BlockSelection a3);

	public delegate bool CanPlaceOrBreakDelegate(IServerPlayer a1, BlockSelection a2, out string a3);

	public enum EnumHandInteractNw
	{
		StartHeldItemUse, StepHeldItemUse, StartBlockUse, StepBlockUse
	}

	public enum EnumServerRunPhase
	{
		/// <summary>
		/// Only GameReady is declared here; the engine's enum has more run phases, so GameReady's
		/// number differs.
		/// </summary>
		GameReady
	}

	public delegate void OnHandInteractDelegate(IServerPlayer a1, EnumHandInteractNw a2, float a3, ref EnumHandling a4);

	public delegate void OnPlayerInteractEntityDelegate(Entity a1, IPlayer a2, ItemSlot a3, Vec3d a4, int a5, ref EnumHandling a6);

	public delegate void PlayerChatDelegate(IServerPlayer a1, int a2, ref string a3, ref string a4, BoolRef a5);

	public static partial class Privilege
	{
		public static string chat { get; set; } = "chat";
		public static string controlserver { get; set; } = "controlserver";
	}

}
