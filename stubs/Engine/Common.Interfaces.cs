// Stand-in for the game engine's API (its interfaces), namespace Vintagestory.API.Common: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Common
{
	public interface IAnimationManager
	{
		IAnimator Animator { get; }
		bool IsAnimationActive(params string[] anims);
		void StopAnimation(string code);
		bool TryStartAnimation(AnimationMetaData animdata);
	}

	public interface IAnimator
	{
		AttachmentPointAndPose GetAttachmentPointPose(string code);
	}

	public interface IAssetManager
	{
	}

	public interface IAttachableToEntity
	{
		/// <summary>
		/// This stub always throws NotImplementedException, unlike the game's version, which looks
		/// up how the collectible attaches to an entity and returns that instead of throwing.
		/// </summary>
		static IAttachableToEntity FromCollectible(CollectibleObject cobj) => throw new NotImplementedException();
	}

	public interface IBlockAccessor
	{
		void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier);
		Block GetBlock(BlockPos pos);
		Block GetBlock(BlockPos pos, int layer);
		Block GetBlock(AssetLocation code);
		BlockEntity GetBlockEntity(BlockPos position);
		T GetBlockEntity<T>(BlockPos position);
		IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
		IWorldChunk GetChunkAtBlockPos(BlockPos pos);
		int GetLightLevel(BlockPos pos, EnumLightLevelType type);
		Vec4f GetLightRGBs(BlockPos pos);
		void SetBlock(int blockId, BlockPos pos);
		void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack);
	}

	public interface IChatCommand
	{
		IChatCommand BeginSubCommand(string name);
		IChatCommand EndSubCommand();
		IChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler);
		IChatCommand RequiresPlayer();
		IChatCommand RequiresPrivilege(string privilege);
		IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
		IChatCommand WithDescription(string description);
		IChatCommand WithPreCondition(Func<TextCommandCallingArgs, TextCommandResult> precond);
	}

	public interface IChatCommandApi
	{
		IChatCommand Create(string name);
		IChatCommand Get(string name);
		CommandArgumentParsers Parsers { get; }
	}

	public interface ICommandArgumentParser
	{
	}

	public interface ICoreAPI
	{
		IEventAPI Event { get; }
		ILogger Logger { get; }
		IModLoader ModLoader { get; }
		INetworkAPI Network { get; }
		void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
		void RegisterBlockClass(string className, Type blockType);
		void RegisterBlockEntityClass(string className, Type blockentityType);
		void RegisterCollectibleBehaviorClass(string className, Type behaviorType);
		void RegisterEntityBehaviorClass(string className, Type entityBehavior);
		void RegisterItemClass(string className, Type itemType);
		EnumAppSide Side { get; }
		IWorldAccessor World { get; }
	}

	public interface IEventAPI
	{
		event Action<Entity, EntityDespawnData> OnEntityDespawn;
		long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
		long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = default);
		void UnregisterGameTickListener(long listenerId);
	}

	public interface IGameCalendar
	{
		float CalendarSpeedMul { get; }
		int DaysPerMonth { get; }
		float SpeedOfTime { get; }
		double TotalDays { get; }
		double TotalHours { get; }
	}

	public interface IInventory : IEnumerable<ItemSlot>
	{
		string ClassName { get; }
		int Count { get; }
		ItemSlot this[int slotId] { get; }
	}

	public interface ILandClaimAPI
	{
		bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
	}

	public interface ILogger
	{
		void Audit(string format, params object[] args);
		void Error(string format, params object[] args);
		void Notification(string format, params object[] args);
		void Warning(string format, params object[] args);
	}

	public interface IModLoader
	{
		T GetModSystem<T>(bool withInheritance = default);
		bool IsModEnabled(string modId);
	}

	public interface INetworkAPI
	{
		INetworkChannel RegisterChannel(string channelName);
	}

	public interface INetworkChannel
	{
		INetworkChannel RegisterMessageType<T>();
	}

	public interface IPlayer
	{
		BlockSelection CurrentBlockSelection { get; }
		EntitySelection CurrentEntitySelection { get; }
		EntityPlayer Entity { get; }
		IPlayerInventoryManager InventoryManager { get; }
		string PlayerName { get; }
		string PlayerUID { get; }
		IWorldPlayerData WorldData { get; }
	}

	public interface IPlayerInventoryManager
	{
		ItemSlot ActiveHotbarSlot { get; }
		int ActiveHotbarSlotNumber { get; }
		object CloseInventory(IInventory inventory);
		IInventory GetHotbarInventory();
		IInventory GetOwnInventory(string inventoryClassName);
		Dictionary<string, IInventory> Inventories { get; }
		ItemSlot MouseItemSlot { get; }
		object OpenInventory(IInventory inventory);
		bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect);
	}

	public interface IRecipeBase
	{
	}

	public interface IWearableStatsSupplier
	{
		ProtectionModifiers GetProtectionModifiers(ItemSlot slot);
		bool IsArmorType(ItemSlot slot);
	}

	public interface IWorldAccessor
	{
		IPlayer[] AllOnlinePlayers { get; }
		ICoreAPI Api { get; }
		IBlockAccessor BlockAccessor { get; }
		IGameCalendar Calendar { get; }
		ILandClaimAPI Claims { get; }
		IList<CollectibleObject> Collectibles { get; }
		long ElapsedMilliseconds { get; }
		IList<EntityProperties> EntityTypes { get; }
		Block GetBlock(AssetLocation blockCode);
		Block GetBlock(int blockId);
		Entity GetEntityById(long entityId);
		Item GetItem(AssetLocation itemCode);
		ILogger Logger { get; }
		void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer, bool randomizePitch, float range = default, float volume = default);
		void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = default, bool randomizePitch = default, float range = default, float volume = default);
		void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume);
		IPlayer PlayerByUid(string playerUid);
		Random Rand { get; }
		void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, Func<BlockPos, Block, bool> bfilter, Func<Entity, bool> efilter);
		long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
		EnumAppSide Side { get; }
	}

	public interface IWorldChunk
	{
		Dictionary<BlockPos, BlockEntity> BlockEntities { get; }
	}

	public interface IWorldPlayerData
	{
		EnumGameMode CurrentGameMode { get; }
	}
}
