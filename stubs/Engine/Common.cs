// Stand-in for the game engine's API, namespace Vintagestory.API.Common: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Common
{
	public partial class AnimationMetaData
	{
		public string Animation { get; set; }
		public EnumAnimationBlendMode BlendMode { get; set; }
		public string Code { get; set; }
		public float EaseInSpeed { get; set; }
		public float EaseOutSpeed { get; set; }
		public Dictionary<string, EnumAnimationBlendMode> ElementBlendMode { get; set; }
		public Dictionary<string, float> ElementWeight { get; set; }
	}

	public partial class AssetLocation
	{
		public AssetLocation(string domainAndPath) { }
		public AssetLocation(string domain, string path) { }
		public AssetLocation Clone() => throw new NotImplementedException();
		public AssetLocation CopyWithPathPrefixAndAppendixOnce(string prefix, string appendix) => throw new NotImplementedException();
		public string Domain { get; set; }
		public string Path { get; set; }
		public string ToShortString() => throw new NotImplementedException();
		public AssetLocation WithPathAppendixOnce(string appendix) => throw new NotImplementedException();
		public static explicit operator string(AssetLocation loc) => throw new NotImplementedException();
	}

	public partial class AttachmentPoint
	{
		public double PosX { get; set; }
		public double PosY { get; set; }
		public double PosZ { get; set; }
	}

	public partial class AttachmentPointAndPose
	{
		public float[] AnimModelMatrix { get; set; }
		public AttachmentPoint AttachPoint { get; set; }
	}

	public partial class BakedCompositeTexture
	{
		public AssetLocation[] TextureFilenames { get; set; }
		public int TextureSubId { get; set; }
	}

	public partial class Block : CollectibleObject
	{
		public int BlockId { get; set; }
		public EnumBlockMaterial BlockMaterial { get; set; }
		public bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, object attachmentArea = default) => throw new NotImplementedException();
		public bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode) => throw new NotImplementedException();
		public AssetLocation CodeWithVariant(string type, string value) => throw new NotImplementedException();
		public Cuboidf[] CollisionBoxes { get; set; }
		public bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack) => throw new NotImplementedException();
		public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) { return default; }
		public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) { return default; }
		public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) { return default; }
		public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) { return default; }
		public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) { return default; }
		public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) { return default; }
		public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) { return default; }
		public bool IsReplacableBy(Block block) => throw new NotImplementedException();
		public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) { }
		public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) { return default; }
		public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { return default; }
		public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { return default; }
		public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }
		public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }
		public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) { return default; }
		public int Replaceable { get; set; }
		public bool[] SideSolid { get; set; }
		public BlockSounds Sounds { get; set; }
		public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode) { return default; }
	}

	public partial class BlockBehavior
	{
		public BlockBehavior(Block block) { }
		public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier, ref EnumHandling handling) { return default; }
		public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) { return default; }
		public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) { return default; }
		public Block block { get; set; }
	}

	public partial class BlockEntity
	{
		public ICoreAPI Api { get; set; }
		public Block Block { get; set; }
		public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
		public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
		public virtual void Initialize(ICoreAPI api) { }
		public void MarkDirty(bool redrawOnClient = default) => throw new NotImplementedException();
		public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
		public virtual void OnBlockRemoved() { }
		public virtual void OnBlockUnloaded() { }
		public BlockPos Pos { get; set; }
		public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = default) => throw new NotImplementedException();
		public virtual void ToTreeAttributes(ITreeAttribute tree) { }
	}

	public static partial class BlockLayersAccess
	{
		public static int Fluid { get; set; }
	}

	public partial class BlockSelection
	{
		public BlockFacing Face { get; set; }
		public BlockPos Position { get; set; }
	}

	public partial class BlockSounds
	{
		public AssetLocation Place { get; set; }
	}

	public partial class Caller
	{
		public Entity Entity { get; set; }
		public IPlayer Player { get; set; }
	}

	public partial class CollectibleBehavior
	{
		public CollectibleBehavior(CollectibleObject collObj) { }
		public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
		public CollectibleObject collObj { get; set; }
	}

	public partial class CollectibleObject
	{
		public JsonObject Attributes { get; set; }
		public AssetLocation Code { get; set; }
		public CollectibleBehavior[] CollectibleBehaviors { get; set; }
		public void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount, bool destroyOnZeroDurability) => throw new NotImplementedException();
		public T GetCollectibleInterface<T>() => throw new NotImplementedException();
		public virtual float GetDamageToEntity(float baseDamage, Entity entity, ItemStack itemStack, ref bool isCriticalHit) { return default; }
		public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) { return default; }
		public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
		public virtual string GetHeldItemName(ItemStack itemStack) { return default; }
		public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity) { return default; }
		public FoodNutritionProperties GetNutritionProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) => throw new NotImplementedException();
		public int GetRemainingDurability(ItemStack itemstack) => throw new NotImplementedException();
		public EnumTool? GetTool(ItemSlot slot) => throw new NotImplementedException();
		public bool HasBehavior<T>() => throw new NotImplementedException();
		public int Id { get; set; }
		public int MaxStackSize { get; set; }
		public virtual void OnAttackingWith(IWorldAccessor world, Entity byEntity, Entity attackedEntity, ItemSlot itemslot) { }
		public virtual void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) { }
		public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason) { return default; }
		public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }
		public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) { return default; }
		public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) { }
		public virtual void OnLoaded(ICoreAPI api) { }
		public virtual void OnModifiedInInventorySlot(IWorldAccessor world, ItemSlot slot, ItemStack extractedStack = null) { }
		public IReadOnlyDictionary<string, string> Variant { get; set; }
		public ICoreAPI api { get; set; }
	}

	public partial class CommandArgumentParsers
	{
		public ICommandArgumentParser Word(string argName) => throw new NotImplementedException();
	}

	public partial class CompositeShape
	{
		public AssetLocation Base { get; set; }
	}

	public partial class CompositeTexture
	{
		public CompositeTexture(AssetLocation baseLocation) { }
		public void Bake(IAssetManager assetManager) => throw new NotImplementedException();
		public BakedCompositeTexture Baked { get; set; }
	}

	public partial class DamageSource
	{
		public int DamageTier { get; set; }
		public Entity GetCauseEntity() => throw new NotImplementedException();
		public Entity SourceEntity { get; set; }
		public EnumDamageType Type { get; set; }
	}

	public partial class DummySlot : ItemSlot
	{
		public DummySlot(ItemStack stack) { }
	}

	public partial class EntityAgent : Entity
	{
		public float BodyYaw { get; set; }
		public AngleConstraint BodyYawLimits { get; set; }
		public float BodyYawServer { get; set; }
		public EntityControls Controls { get; set; }
		public AngleConstraint HeadYawLimits { get; set; }
		public ItemSlot LeftHandItemSlot { get; set; }
		public void ReceiveSaturation(float saturation, EnumFoodCategory foodCat, float saturationLossDelay, float nutritionGainMultiplier) => throw new NotImplementedException();
		public ItemSlot RightHandItemSlot { get; set; }
		public EntityControls ServerControls { get; set; }
		public bool TryGiveItemStack(ItemStack itemstack) => throw new NotImplementedException();
	}

	public partial class EntityControls
	{
		public bool Jump { get; set; }
		public bool ShiftKey { get; set; }
		public bool Sneak { get; set; }
		public bool Sprint { get; set; }
		public void StopAllMovement() => throw new NotImplementedException();
	}

	public partial class EntityItem : Entity
	{
		public ItemStack Itemstack { get; set; }
	}

	public partial class EntityPlayer : EntityAgent
	{
		public Vec3d CameraPos { get; set; }
		public IPlayer Player { get; set; }
		public string PlayerUID { get; set; }
	}

	public partial class EntitySelection
	{
		public Entity Entity { get; set; }
	}

	public enum EnumAnimationBlendMode
	{
		Average, Add
	}

	public enum EnumAppSide
	{
		Server, Client
	}

	public enum EnumBlockAccessFlags
	{
		BuildOrBreak
	}

	public enum EnumBlockMaterial
	{
		Stone, Ore, Gravel, Sand, Soil, Ice, Mantle, Glass, Ceramic, Brick, Metal
	}

	public enum EnumCharacterDressType
	{
		UpperBodyOver, UpperBody, Shoulder, Waist, Hand, ArmorBody
	}

	public enum EnumChatType
	{
		Notification, CommandSuccess
	}

	public enum EnumClientState
	{
		Queued, Playing
	}

	public enum EnumDamageType
	{
		BluntAttack, SlashingAttack, PiercingAttack, Heal
	}

	public enum EnumDespawnReason
	{
		Removed
	}

	public enum EnumEntityAction
	{
		Forward, Backward, Left, Right, Jump, Sprint, LeftMouseDown, RightMouseDown
	}

	public enum EnumFoodCategory
	{
		
	}

	public enum EnumGameMode
	{
		Survival, Creative, Spectator
	}

	public enum EnumHandHandling
	{
		PreventDefault, PreventDefaultAction
	}

	public enum EnumHandling
	{
		PreventDefault, PreventSubsequent
	}

	public enum EnumInteractMode
	{
		Interact
	}

	public enum EnumItemUseCancelReason
	{
		ReleasedMouse
	}

	public enum EnumLightLevelType
	{
		OnlyBlockLight, TimeOfDaySunLight
	}

	public enum EnumMergePriority
	{
		AutoMerge
	}

	public enum EnumParticleModel
	{
		Quad, Cube
	}

	public enum EnumTool
	{
		Knife, Shears, Sickle, Scythe, Sword, Axe, Poleaxe, Glaive, Spear, Pike, Lance, Trident, Pickaxe, Shovel, Hammer, Mace, Club, Warhammer, Staff, Maul
	}

	public enum EnumTransformFunction
	{
		LINEAR
	}

	public partial class EvolvingNatFloat
	{
		public static EvolvingNatFloat create(EnumTransformFunction function, float factor) => throw new NotImplementedException();
	}

	public partial class FoodNutritionProperties
	{
		public EnumFoodCategory FoodCategory { get; set; }
		public float Satiety { get; set; }
	}

	public static partial class GlobalConstants
	{
		public static int GeneralChatGroup { get; set; }
		public static string backpackInvClassName { get; set; }
		public static string characterInvClassName { get; set; }
		public static string craftingInvClassName { get; set; }
		public static string creativeInvClassName { get; set; }
		public static string groundInvClassName { get; set; }
		public static string hotBarInvClassName { get; set; }
		public static string mouseCursorInvClassName { get; set; }
	}

	public abstract partial class InventoryBase : IInventory
	{
		public InventoryBase(string className, string instanceID, ICoreAPI api) { }
		public virtual object ActivateSlot(int slotId, ItemSlot sourceSlot, ref ItemStackMoveOperation op) { return default; }
		public string ClassName { get; set; }
		public abstract int Count { get; }
		public abstract void FromTreeAttributes(ITreeAttribute tree);
		public virtual WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op = null, List<ItemSlot> skipSlots = null) { return default; }
		public InventoryNetworkUtil InvNetworkUtil { get; set; }
		public void MarkSlotDirty(int slotId) => throw new NotImplementedException();
		public event Action<IPlayer> OnInventoryClosed;
		public event Action<IPlayer> OnInventoryOpened;
		public virtual void ResolveBlocksOrItems() { }
		public event Action<int> SlotModified;
		public abstract void ToTreeAttributes(ITreeAttribute tree);
		public virtual bool TryFlipItemStack(IPlayer owningPlayer, string[] invIds, int[] slotIds, long[] lastChanged) { return default; }
		public virtual bool TryMoveItemStack(IPlayer player, string[] invIds, int[] slotIds, ref ItemStackMoveOperation op) { return default; }
		public abstract ItemSlot this[int slotId] { get; set; }
		public IEnumerator<ItemSlot> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public partial class InventoryNetworkUtil
	{
		public void HandleClientPacket(IPlayer player, int packetId, byte[] data) => throw new NotImplementedException();
	}

	public partial class Item : CollectibleObject
	{
		public string Class { get; set; }
		public CompositeTexture FirstTexture { get; set; }
	}

	public partial class ItemSlot
	{
		public virtual void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op) { }
		public string BackgroundIcon { get; set; }
		public virtual bool CanHold(ItemSlot sourceSlot) { return default; }
		public virtual bool CanTake() { return default; }
		public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) { return default; }
		public bool Empty { get; set; }
		public InventoryBase Inventory { get; set; }
		public ItemStack Itemstack { get; set; }
		public void MarkDirty() => throw new NotImplementedException();
		public int StackSize { get; set; }
		public virtual ItemStack TakeOut(int quantity) { return default; }
		public virtual ItemStack TakeOutWhole() { return default; }
		public virtual bool TryFlipWith(ItemSlot itemSlot) { return default; }
		public virtual int TryPutInto(ItemSlot sinkSlot, ref ItemStackMoveOperation op) { return default; }
		public int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity) => throw new NotImplementedException();
		public ItemStack itemstack { get; set; }
	}

	public partial class ItemSlotBackpack : ItemSlot
	{
	}

	public partial class ItemSlotOffhand : ItemSlot
	{
	}

	public partial class ItemSlotOutput : ItemSlot
	{
	}

	public partial class ItemSlotSurvival : ItemSlot
	{
		public ItemSlotSurvival(InventoryBase inventory) { }
	}

	public partial class ItemStack
	{
		public ItemStack(CollectibleObject collectible, int stacksize = default) { }
		public ItemStack(byte[] data) { }
		public ITreeAttribute Attributes { get; set; }
		public ItemStack Clone() => throw new NotImplementedException();
		public CollectibleObject Collectible { get; set; }
		public string GetName() => throw new NotImplementedException();
		public Item Item { get; set; }
		public JsonObject ItemAttributes { get; set; }
		public bool ResolveBlockOrItem(IWorldAccessor resolver) => throw new NotImplementedException();
		public int StackSize { get; set; }
		public byte[] ToBytes() => throw new NotImplementedException();
	}

	public partial class ItemStackMoveOperation
	{
		public IPlayer ActingPlayer { get; set; }
	}

	public partial class ModSystem
	{
		public virtual void AssetsFinalize(ICoreAPI api) { }
		public virtual void Dispose() { }
		public virtual double ExecuteOrder() { return default; }
		public virtual bool ShouldLoad(EnumAppSide forSide) { return default; }
		public virtual void Start(ICoreAPI api) { }
		public virtual void StartClientSide(ICoreClientAPI api) { }
		public virtual void StartServerSide(ICoreServerAPI api) { }
	}

	public partial class ProtectionModifiers
	{
		public int ProtectionTier { get; set; }
	}

	public partial class Shape
	{
		public void RemoveElements(string[] elementNames) => throw new NotImplementedException();
		public void ResolveReferences(ILogger errorLogger, string shapeNameForLogging) => throw new NotImplementedException();
		public void StepParentShape(Shape childShape, string childLocationForLogging, string parentLocationForLogging, ILogger logger, Action<string, AssetLocation> onTexture) => throw new NotImplementedException();
		public void SubclassForStepParenting(string texturePrefixCode, float damageEffect) => throw new NotImplementedException();
		public Dictionary<string, int[]> TextureSizes { get; set; }
		public static Shape TryGet(ICoreAPI api, AssetLocation shapePath) => throw new NotImplementedException();
	}

	public partial class SimpleParticleProperties
	{
		public Vec3d AddPos { get; set; }
		public float AddQuantity { get; set; }
		public Vec3f AddVelocity { get; set; }
		public int Color { get; set; }
		public float GravityEffect { get; set; }
		public float LifeLength { get; set; }
		public float MaxSize { get; set; }
		public Vec3d MinPos { get; set; }
		public float MinQuantity { get; set; }
		public float MinSize { get; set; }
		public Vec3f MinVelocity { get; set; }
		public EvolvingNatFloat OpacityEvolve { get; set; }
		public EnumParticleModel ParticleModel { get; set; }
		public bool SelfPropelled { get; set; }
		public EvolvingNatFloat SizeEvolve { get; set; }
		public int VertexFlags { get; set; }
		public bool WindAffected { get; set; }
		public bool WithTerrainCollision { get; set; }
		public float addLifeLength { get; set; }
	}

	public partial class TextCommandCallingArgs
	{
		public Caller Caller { get; set; }
		public object this[int index] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
	}

	public partial class TextCommandResult
	{
		public static TextCommandResult Error(string message, string errorCode = default) => throw new NotImplementedException();
		public static TextCommandResult Success(string message = default, object data = default) => throw new NotImplementedException();
	}

	public partial class WeightedSlot
	{
	}

}
