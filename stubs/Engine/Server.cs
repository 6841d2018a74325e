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
		GameReady
	}

	public interface ICoreServerAPI : ICoreAPI
	{
		IChatCommandApi ChatCommands { get; }
		IServerEventAPI Event { get; }
		T LoadModConfig<T>(string jsonfilename);
		IServerNetworkAPI Network { get; }
		void StoreModConfig<T>(T jsonSerializeableData, string filename);
		IServerWorldAccessor World { get; }
		IWorldManagerAPI WorldManager { get; }
	}

	public interface ISaveGame
	{
		byte[] GetData(string name);
		void StoreData(string name, byte[] value);
	}

	public interface IServerEventAPI : IEventAPI
	{
		event BlockBreakDelegate BreakBlock;
		event CanPlaceOrBreakDelegate CanPlaceOrBreakBlock;
		event BlockBrokenDelegate DidBreakBlock;
		event Action GameWorldSave;
		event OnHandInteractDelegate HandInteract;
		event Action<Entity> OnEntityLoaded;
		event Action<Entity> OnEntitySpawn;
		event OnPlayerInteractEntityDelegate OnPlayerInteractEntity;
		event PlayerChatDelegate PlayerChat;
		event Action<IServerPlayer, DamageSource> PlayerDeath;
		event Action<IServerPlayer> PlayerDisconnect;
		event Action<IServerPlayer> PlayerLeave;
		event Action<IServerPlayer> PlayerNowPlaying;
		event Action<IServerPlayer> PlayerRespawn;
		event Action SaveGameLoaded;
		void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
	}

	public interface IServerNetworkAPI
	{
		IServerNetworkChannel GetChannel(string channelName);
		IServerNetworkChannel RegisterChannel(string channelName);
	}

	public interface IServerNetworkChannel
	{
		IServerNetworkChannel RegisterMessageType<T>();
		void SendPacket<T>(T message, params IServerPlayer[] players);
		IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler);
	}

	public interface IServerPlayer : IPlayer
	{
		EnumClientState ConnectionState { get; }
		string LanguageCode { get; }
		void SendMessage(int groupId, string message, EnumChatType chatType, string data = default);
	}

	public interface IServerWorldAccessor : IWorldAccessor
	{
		IServerPlayer[] AllOnlinePlayers { get; }
		IPlayer[] AllPlayers { get; }
		EntityPos DefaultSpawnPosition { get; }
		Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches);
		Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = default);
	}

	public interface IWorldManagerAPI
	{
		ISaveGame SaveGame { get; }
	}

	public delegate void OnHandInteractDelegate(IServerPlayer a1, EnumHandInteractNw a2, float a3, ref EnumHandling a4);

	public delegate void OnPlayerInteractEntityDelegate(Entity a1, IPlayer a2, ItemSlot a3, Vec3d a4, int a5, ref EnumHandling a6);

	public delegate void PlayerChatDelegate(IServerPlayer a1, int a2, ref string a3, ref string a4, BoolRef a5);

	public static partial class Privilege
	{
		public static string chat { get; set; }
		public static string controlserver { get; set; }
	}

}
