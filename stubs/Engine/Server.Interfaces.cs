// Stand-in for the game engine's API (its interfaces), namespace Vintagestory.API.Server: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Server
{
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
}
