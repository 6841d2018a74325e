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

	/// <summary>A domain-qualified name of an asset or a collectible ("domain:path"; the domain defaults to "game").</summary>
	public partial class AssetLocation
	{
		public AssetLocation(string domainAndPath)
		{
			int colon = domainAndPath?.IndexOf(':') ?? -1;
			Domain = colon > 0 ? domainAndPath.Substring(0, colon) : "game";
			Path = colon >= 0 ? domainAndPath.Substring(colon + 1) : domainAndPath;
		}
		public AssetLocation(string domain, string path) { Domain = string.IsNullOrEmpty(domain) ? "game" : domain; Path = path; }

		/// <summary>Parses a code, taking defaultDomain when it names none (null for null).</summary>
		internal static AssetLocation Create(string domainAndPath, string defaultDomain)
		{
			if (domainAndPath == null) return null;
			return domainAndPath.Contains(':') ? new AssetLocation(domainAndPath) : new AssetLocation(defaultDomain, domainAndPath);
		}

		public AssetLocation Clone() => new AssetLocation(Domain, Path);
		public AssetLocation CopyWithPathPrefixAndAppendixOnce(string prefix, string appendix)
			=> new AssetLocation(Domain, (Path.StartsWith(prefix, StringComparison.Ordinal) ? "" : prefix) + Path).WithPathAppendixOnce(appendix);
		public string Domain { get; set; }
		public string Path { get; set; }
		public string ToShortString() => Domain == "game" ? Path : ToString();
		/// <summary>Adds the appendix to this location's path unless it already ends with it; returns this location.</summary>
		public AssetLocation WithPathAppendixOnce(string appendix)
		{
			if (!Path.EndsWith(appendix, StringComparison.Ordinal)) Path += appendix;
			return this;
		}
		public static explicit operator string(AssetLocation loc) => loc?.ToString();
		public override string ToString() => Domain + ":" + Path;
		public override bool Equals(object obj) => obj is AssetLocation o && o.Domain == Domain && o.Path == Path;
		public override int GetHashCode() => HashCode.Combine(Domain, Path);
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

	/// <summary>A block type: placement, drops, interaction and boxes with the engine's default behaviour; its behaviours run first where the engine lets them.</summary>
	public partial class Block : CollectibleObject
	{
		static readonly Cuboidf[] UnitCube = { new Cuboidf(0, 0, 0, 1, 1, 1) };

		/// <summary>The behaviours attached from the block type's JSON (the host fills it).</summary>
		public BlockBehavior[] BlockBehaviors { get; set; } = Array.Empty<BlockBehavior>();

		public int BlockId { get => Id; set => Id = value; }
		public EnumBlockMaterial BlockMaterial { get; set; }
		/// <summary>Whether the given face of this block can carry another block: a solid side can.</summary>
		public bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, object attachmentArea = default)
			=> SideSolid[blockFace.Index];
		/// <summary>The target position must hold a block this one can replace, and a player must have build access there.</summary>
		public bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
		{
			var existing = world.BlockAccessor.GetBlock(blockSel.Position);
			if (existing != null && !existing.IsReplacableBy(this)) { failureCode = "notreplaceable"; return false; }
			if (byPlayer != null && world.Claims != null && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
			{
				failureCode = "claimed";
				return false;
			}
			return true;
		}
		/// <summary>This block's code with the variant group <paramref name="type"/> set to <paramref name="value"/>; variant values are the last parts of the code, in group order.</summary>
		public AssetLocation CodeWithVariant(string type, string value)
		{
			string[] parts = Code.Path.Split('-');
			int i = Variant.Keys.ToList().IndexOf(type);
			if (i < 0) throw new ArgumentException("block " + Code + " has no variant group " + type);
			parts[parts.Length - Variant.Count + i] = value;
			return new AssetLocation(Code.Domain, string.Join("-", parts));
		}
		public Cuboidf[] CollisionBoxes { get; set; } = UnitCube;
		public bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
		{
			world.BlockAccessor.SetBlock(BlockId, blockSel.Position, byItemStack);
			return true;
		}
		public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
		public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
		{
			bool preventDefault = false;
			ItemStack[] drops = null;
			foreach (var behavior in BlockBehaviors)
			{
				var handling = EnumHandling.PassThrough;
				var fromBehavior = behavior.GetDrops(world, pos, byPlayer, ref dropQuantityMultiplier, ref handling);
				if (handling == EnumHandling.PassThrough) continue;
				drops = fromBehavior;
				preventDefault = true;
				if (handling == EnumHandling.PreventSubsequent) return drops;
			}
			return preventDefault ? drops : new[] { new ItemStack(this) };
		}
		public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => GetCollisionBoxes(blockAccessor, pos);
		/// <summary>The block entity's info lines, if there is a block entity.</summary>
		public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
		{
			var sb = new StringBuilder();
			world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, sb);
			return sb.ToString();
		}
		public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => Array.Empty<WorldInteraction>();
		public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => (OnPickBlock(world, pos) ?? new ItemStack(this)).GetName();
		public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
		/// <summary>A block with replaceability of at least 6000 (air, plants) gives way to a less replaceable one.</summary>
		public bool IsReplacableBy(Block block) => Replaceable >= 6000 && block.Replaceable < Replaceable;
		/// <summary>On the server, drops the block's drops as item entities; then removes the block.</summary>
		public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
		{
			if (world is IServerWorldAccessor sworld)
				foreach (var drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? Array.Empty<ItemStack>())
					if (drop != null) sworld.SpawnItemEntity(drop, pos.ToVec3d().Add(0.5, 0.5, 0.5));
			world.BlockAccessor.SetBlock(0, pos);
		}
		public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;
		public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
		public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
		/// <summary>Nothing happens by default when the interaction ends.</summary>
		public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }
		/// <summary>A plain block ignores its neighbours.</summary>
		public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }
		public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
		{
			foreach (var behavior in BlockBehaviors)
			{
				var handling = EnumHandling.PassThrough;
				var picked = behavior.OnPickBlock(world, pos, ref handling);
				if (handling != EnumHandling.PassThrough) return picked;
			}
			return new ItemStack(this);
		}
		public int Replaceable { get; set; }
		/// <summary>Per face (BlockFacing.Index), whether that side is solid; all sides by default.</summary>
		public bool[] SideSolid { get; set; } = { true, true, true, true, true, true };
		public BlockSounds Sounds { get; set; }
		/// <summary>Behaviours first; unless one handled it, places this block where CanPlaceBlock allows.</summary>
		public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
		{
			bool preventDefault = false, result = true;
			foreach (var behavior in BlockBehaviors)
			{
				var handling = EnumHandling.PassThrough;
				bool placed = behavior.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref handling, ref failureCode);
				if (handling == EnumHandling.PassThrough) continue;
				result &= placed;
				preventDefault = true;
				if (handling == EnumHandling.PreventSubsequent) return result;
			}
			if (preventDefault) return result;
			return CanPlaceBlock(world, byPlayer, blockSel, ref failureCode) && DoPlaceBlock(world, byPlayer, blockSel, itemstack);
		}
	}

	/// <summary>A block behaviour: each hook leaves the handling at PassThrough unless it takes over.</summary>
	public partial class BlockBehavior
	{
		public BlockBehavior(Block block) { this.block = block; }
		public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier, ref EnumHandling handling) => null;
		public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) => null;
		public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) => false;
		public Block block { get; set; }
	}

	/// <summary>The data and logic attached to one placed block; its tree holds its position (posx, posy, posz).</summary>
	public partial class BlockEntity
	{
		/// <summary>Raised by MarkDirty: the host sends the block entity's tree to the clients of its side's world.</summary>
		public static event Action<BlockEntity> Dirtied;

		readonly List<long> tickListeners = new();

		public ICoreAPI Api { get; set; }
		public Block Block { get; set; }
		public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
		{
			Pos = new BlockPos(tree.GetInt("posx", 0), tree.GetInt("posy", 0), tree.GetInt("posz", 0), Pos?.dimension ?? 0);
		}
		/// <summary>A plain block entity adds no info lines.</summary>
		public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
		public virtual void Initialize(ICoreAPI api)
		{
			Api = api;
			Block ??= api.World.BlockAccessor.GetBlock(Pos);
		}
		public void MarkDirty(bool redrawOnClient = default) => Dirtied?.Invoke(this);
		/// <summary>Nothing to do by default when placed.</summary>
		public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
		public virtual void OnBlockRemoved() => StopTicking();
		public virtual void OnBlockUnloaded() => StopTicking();
		void StopTicking()
		{
			foreach (long id in tickListeners) Api?.Event.UnregisterGameTickListener(id);
			tickListeners.Clear();
		}
		public BlockPos Pos { get; set; }
		/// <summary>A tick listener that stops when the block entity is removed or unloaded.</summary>
		public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = default)
		{
			long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
			tickListeners.Add(id);
			return id;
		}
		public virtual void ToTreeAttributes(ITreeAttribute tree)
		{
			tree.SetInt("posx", Pos.X);
			tree.SetInt("posy", Pos.Y);
			tree.SetInt("posz", Pos.Z);
		}
	}

	public static partial class BlockLayersAccess
	{
		/// <summary>The layer index of fluids for IBlockAccessor.GetBlock(pos, layer).</summary>
		public static int Fluid { get; set; } = 2;
	}

	public partial class BlockSelection
	{
		public BlockFacing Face { get; set; }
		/// <summary>Where on the block the ray hit, within 0..1 on each axis.</summary>
		public Vec3d HitPosition { get; set; }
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

	/// <summary>A behaviour attached to an item or block type.</summary>
	public partial class CollectibleBehavior
	{
		public CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
		/// <summary>A plain behaviour adds no info lines.</summary>
		public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
		public CollectibleObject collObj { get; set; }
	}

	/// <summary>An item or block type: its code, JSON attributes, variant, behaviours and the engine's default reactions to use.</summary>
	public partial class CollectibleObject
	{
		IReadOnlyDictionary<string, string> variant = new RelaxedReadOnlyDictionary(null);

		public JsonObject Attributes { get; set; }
		public AssetLocation Code { get; set; }
		public CollectibleBehavior[] CollectibleBehaviors { get; set; } = Array.Empty<CollectibleBehavior>();
		/// <summary>The type's maximum durability from its JSON ("durability"); 0 for a type that does not wear.</summary>
		public int Durability { get; set; }
		/// <summary>The type's nutrition from its JSON ("nutritionProps"); null for what cannot be eaten.</summary>
		public FoodNutritionProperties NutritionProps { get; set; }
		/// <summary>The tool kind from its JSON ("tool"); null for no tool.</summary>
		public EnumTool? Tool { get; set; }

		/// <summary>Wears the stack in the slot by amount; at zero durability the stack is destroyed when asked to be.</summary>
		public void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount, bool destroyOnZeroDurability)
		{
			var stack = itemslot?.Itemstack;
			if (stack == null || Durability <= 0) return;
			int left = GetRemainingDurability(stack) - amount;
			stack.Attributes.SetInt("durability", Math.Max(0, left));
			if (left <= 0 && destroyOnZeroDurability) itemslot.Itemstack = null;
			itemslot.MarkDirty();
		}
		/// <summary>This type or the first of its behaviours that implements T.</summary>
		public T GetCollectibleInterface<T>()
		{
			if (this is T self) return self;
			foreach (var behavior in CollectibleBehaviors)
				if (behavior is T t) return t;
			return default;
		}
		public virtual float GetDamageToEntity(float baseDamage, Entity entity, ItemStack itemStack, ref bool isCriticalHit) => baseDamage;
		public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => Array.Empty<WorldInteraction>();
		/// <summary>The behaviours' info lines.</summary>
		public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
		{
			foreach (var behavior in CollectibleBehaviors) behavior.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
		}
		/// <summary>The translated name: lang key "domain:item-path" or "domain:block-path".</summary>
		public virtual string GetHeldItemName(ItemStack itemStack)
			=> Lang.Get(Code.Domain + ":" + (this is Block ? "block-" : "item-") + Code.Path);
		public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity) => "interactstatic";
		public FoodNutritionProperties GetNutritionProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) => NutritionProps;
		public int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", Durability);
		public EnumTool? GetTool(ItemSlot slot) => Tool;
		public bool HasBehavior<T>() => CollectibleBehaviors.Any(b => b is T);
		public int Id { get; set; }
		public int MaxStackSize { get; set; } = 64;
		/// <summary>A hit wears a tool that has durability by one.</summary>
		public virtual void OnAttackingWith(IWorldAccessor world, Entity byEntity, Entity attackedEntity, ItemSlot itemslot)
		{
			if (Durability > 0 && attackedEntity != null && attackedEntity.Alive) DamageItem(world, byEntity, itemslot, 1, true);
		}
		/// <summary>Nothing happens by default to a crafted stack.</summary>
		public virtual void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) { }
		public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason) => true;
		/// <summary>A plain item leaves the handling as it is, so the default action (placing, using the block) follows.</summary>
		public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }
		public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => false;
		/// <summary>Nothing happens by default when the use ends.</summary>
		public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) { }
		public virtual void OnLoaded(ICoreAPI api) { this.api = api; }
		/// <summary>Nothing happens by default when a slot holding this type changes.</summary>
		public virtual void OnModifiedInInventorySlot(IWorldAccessor world, ItemSlot slot, ItemStack extractedStack = null) { }
		/// <summary>The variant group values; a group the type does not have reads as null.</summary>
		public IReadOnlyDictionary<string, string> Variant { get => variant; set => variant = new RelaxedReadOnlyDictionary(value); }
		public ICoreAPI api { get; set; }
	}

	/// <summary>A read-only dictionary in insertion order whose indexer gives null for a missing key.</summary>
	sealed class RelaxedReadOnlyDictionary : IReadOnlyDictionary<string, string>
	{
		readonly List<KeyValuePair<string, string>> pairs;
		public RelaxedReadOnlyDictionary(IEnumerable<KeyValuePair<string, string>> source) { pairs = source?.ToList() ?? new(); }
		public string this[string key] => TryGetValue(key, out var v) ? v : null;
		public IEnumerable<string> Keys => pairs.Select(p => p.Key);
		public IEnumerable<string> Values => pairs.Select(p => p.Value);
		public int Count => pairs.Count;
		public bool ContainsKey(string key) => pairs.Any(p => p.Key == key);
		public bool TryGetValue(string key, out string value)
		{
			foreach (var p in pairs)
				if (p.Key == key) { value = p.Value; return true; }
			value = null;
			return false;
		}
		public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => pairs.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>The argument parsers a chat command can be built with.</summary>
	public partial class CommandArgumentParsers
	{
		public ICommandArgumentParser Word(string argName) => new WordArgParser(argName);
	}

	/// <summary>A command argument that is the next single word of the typed line (null when none is left); the host's command runner reads ArgName and parses with it.</summary>
	public sealed class WordArgParser : ICommandArgumentParser
	{
		public WordArgParser(string argName) { ArgName = argName; }
		public string ArgName { get; }
	}

	public partial class CompositeShape
	{
		public AssetLocation Base { get; set; }
	}

	/// <summary>A texture named by its base location; baking lists the files it is made of.</summary>
	public partial class CompositeTexture
	{
		public CompositeTexture(AssetLocation baseLocation) { Base = baseLocation; }
		/// <summary>The texture's base file location.</summary>
		public AssetLocation Base { get; set; }
		public void Bake(IAssetManager assetManager)
			=> Baked = new BakedCompositeTexture { TextureFilenames = new[] { Base.Clone().WithPathAppendixOnce(".png") } };
		public BakedCompositeTexture Baked { get; set; }
	}

	/// <summary>Where a hit comes from and what kind of damage it is.</summary>
	public partial class DamageSource
	{
		/// <summary>The entity behind the hit when another one delivers it (the shooter of a projectile); null when the source entity acted itself.</summary>
		public Entity CauseEntity { get; set; }
		public int DamageTier { get; set; }
		/// <summary>The entity responsible for the hit: the cause entity, else the source entity itself.</summary>
		public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
		public Entity SourceEntity { get; set; }
		public EnumDamageType Type { get; set; }
	}

	/// <summary>A slot outside any inventory, holding a stack for a check or a transfer.</summary>
	public partial class DummySlot : ItemSlot
	{
		public DummySlot(ItemStack stack) : base(null) { itemstack = stack; }
	}

	public partial class EntityAgent : Entity
	{
		public float BodyYaw { get; set; }
		public AngleConstraint BodyYawLimits { get; set; }
		public float BodyYawServer { get; set; }
		public EntityControls Controls { get; set; } = new EntityControls();
		public AngleConstraint HeadYawLimits { get; set; }
		public ItemSlot LeftHandItemSlot { get; set; }
		/// <summary>Feeds the entity through its hunger behaviour, up to its maximum saturation.</summary>
		public void ReceiveSaturation(float saturation, EnumFoodCategory foodCat, float saturationLossDelay, float nutritionGainMultiplier)
		{
			var hunger = GetBehavior<EntityBehaviorHunger>();
			if (hunger == null) return;
			hunger.Saturation = Math.Min(hunger.MaxSaturation, hunger.Saturation + saturation * nutritionGainMultiplier);
		}
		public ItemSlot RightHandItemSlot { get; set; }
		public EntityControls ServerControls { get; set; } = new EntityControls();
		/// <summary>A player takes the stack into their inventories; another agent into an empty hand.</summary>
		public bool TryGiveItemStack(ItemStack itemstack)
		{
			if (this is EntityPlayer { Player.InventoryManager: { } inv }) return inv.TryGiveItemstack(itemstack, true);
			foreach (var hand in new[] { RightHandItemSlot, LeftHandItemSlot })
				if (hand != null && hand.Empty && hand.CanHold(new DummySlot(itemstack)))
				{
					hand.Itemstack = itemstack;
					hand.MarkDirty();
					return true;
				}
			return false;
		}
	}

	/// <summary>An agent's movement controls.</summary>
	public partial class EntityControls
	{
		public bool Jump { get; set; }
		public bool ShiftKey { get; set; }
		public bool Sneak { get; set; }
		public bool Sprint { get; set; }
		public void StopAllMovement() { Jump = Sneak = Sprint = false; }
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

	[Flags]
	public enum EnumBlockAccessFlags
	{
		None = 0, BuildOrBreak = 1
	}

	public enum EnumBlockMaterial
	{
		Air, Wood, Stone, Ore, Gravel, Sand, Soil, Ice, Mantle, Glass, Ceramic, Brick, Metal
	}

	/// <summary>The character inventory's slots, in slot order, as the engine numbers them (the host's character inventory has one slot per value from Head on).</summary>
	public enum EnumCharacterDressType
	{
		Unknown = -1, Head, Shoulder, UpperBody, LowerBody, Foot, Hand, Neck, Emblem, Face, Waist, Arm, UpperBodyOver, ArmorHead, ArmorBody, ArmorLegs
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
		Removed, Death
	}

	public enum EnumEntityAction
	{
		Forward, Backward, Left, Right, Jump, Sprint, LeftMouseDown, RightMouseDown
	}

	public enum EnumFoodCategory
	{
		Fruit, Vegetable, Protein, Grain, Dairy
	}

	public enum EnumGameMode
	{
		Survival, Creative, Spectator
	}

	public enum EnumHandHandling
	{
		NotHandled, PreventDefault, PreventDefaultAction
	}

	public enum EnumHandling
	{
		PassThrough, PreventDefault, PreventSubsequent
	}

	/// <summary>How a player acts on an entity: a left-click attack (0) or a right-click interaction (1).</summary>
	public enum EnumInteractMode
	{
		Attack, Interact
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

	/// <summary>A value that changes over a particle's life by a transform function and a factor.</summary>
	public partial class EvolvingNatFloat
	{
		EnumTransformFunction function;
		float factor;
		public static EvolvingNatFloat create(EnumTransformFunction function, float factor) => new EvolvingNatFloat { function = function, factor = factor };
		public override string ToString() => function + " " + factor;
	}

	public partial class FoodNutritionProperties
	{
		public EnumFoodCategory FoodCategory { get; set; }
		public float Satiety { get; set; }
	}

	public static partial class GlobalConstants
	{
		public static int GeneralChatGroup { get; set; } = 0;
		public static string backpackInvClassName { get; set; } = "backpack";
		public static string characterInvClassName { get; set; } = "character";
		public static string craftingInvClassName { get; set; } = "craftinggrid";
		public static string creativeInvClassName { get; set; } = "creative";
		public static string groundInvClassName { get; set; } = "ground";
		public static string hotBarInvClassName { get; set; } = "hotbar";
		public static string mouseCursorInvClassName { get; set; } = "mouse";
	}

	/// <summary>An inventory of slots with the engine's plain slot clicks, moves and swaps; TryMoveItemStack and TryFlipItemStack are declared here so Harmony can patch them.</summary>
	public abstract partial class InventoryBase : IInventory, IReadOnlyCollection<ItemSlot>
	{
		public InventoryBase(string className, string instanceID, ICoreAPI api)
		{
			ClassName = className;
			InstanceID = instanceID;
			Api = api;
			InvNetworkUtil = new InventoryNetworkUtil(this);
		}
		/// <summary>The side's API the inventory lives on.</summary>
		public ICoreAPI Api { get; set; }
		/// <summary>The instance part of the id (a player uid, an entity id).</summary>
		public string InstanceID { get; }
		/// <summary>"className-instanceID": the key of this inventory in IPlayerInventoryManager.Inventories and in move and flip packets.</summary>
		public string InventoryID => ClassName + "-" + InstanceID;

		/// <summary>Clicks the slot with what the source slot (the mouse slot) holds; returns the client packet that repeats the click on the server.</summary>
		public virtual object ActivateSlot(int slotId, ItemSlot sourceSlot, ref ItemStackMoveOperation op)
		{
			var slot = this[slotId];
			if (slot == null) return null;
			slot.ActivateSlot(sourceSlot, ref op);
			return new Packet_Client { Id = Packet_Client.ActivateSlotId, InventoryIds = new[] { InventoryID }, SlotIds = new[] { slotId }, Quantity = op.RequestedQuantity };
		}
		public string ClassName { get; set; }
		public abstract int Count { get; }
		public abstract void FromTreeAttributes(ITreeAttribute tree);
		/// <summary>A slot already holding a stack this one merges into (weight 3), else the first empty slot that can hold it (weight 1); an empty result when none.</summary>
		public virtual WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op = null, List<ItemSlot> skipSlots = null)
		{
			var best = new WeightedSlot();
			if (sourceSlot?.Itemstack == null) return best;
			for (int i = 0; i < Count; i++)
			{
				var slot = this[i];
				if (slot == null || slot == sourceSlot || skipSlots?.Contains(slot) == true || !slot.CanTakeFrom(sourceSlot)) continue;
				float weight = slot.Empty ? 1 : 3;
				if (weight > best.weight) { best.slot = slot; best.weight = weight; }
			}
			return best;
		}
		public InventoryNetworkUtil InvNetworkUtil { get; set; }
		/// <summary>Reports the slot as changed (SlotModified); the host syncs changed slots to clients.</summary>
		public void MarkSlotDirty(int slotId) => SlotModified?.Invoke(slotId);
		/// <summary>A slot's stack changed: its collectible hears of it on the side's world, and SlotModified is raised.</summary>
		internal void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack)
		{
			int slotId = IndexOf(slot);
			(slot.Itemstack ?? extractedStack)?.Collectible?.OnModifiedInInventorySlot(Api?.World, slot, extractedStack);
			if (slotId >= 0) MarkSlotDirty(slotId);
		}
		internal int IndexOf(ItemSlot slot)
		{
			for (int i = 0; i < Count; i++)
				if (ReferenceEquals(this[i], slot)) return i;
			return -1;
		}
		public event Action<IPlayer> OnInventoryClosed;
		public event Action<IPlayer> OnInventoryOpened;
		/// <summary>The host calls it when a player opens the inventory (IPlayerInventoryManager.OpenInventory).</summary>
		public void Open(IPlayer player) => OnInventoryOpened?.Invoke(player);
		/// <summary>The host calls it when a player closes the inventory (IPlayerInventoryManager.CloseInventory).</summary>
		public void Close(IPlayer player) => OnInventoryClosed?.Invoke(player);
		/// <summary>Resolves every stack against the side's world.</summary>
		public virtual void ResolveBlocksOrItems()
		{
			foreach (var slot in this)
				slot?.Itemstack?.ResolveBlockOrItem(Api.World);
		}
		public event Action<int> SlotModified;
		public abstract void ToTreeAttributes(ITreeAttribute tree);
		/// <summary>Swaps the stacks of slot (invIds[0], slotIds[0]) and slot (invIds[1], slotIds[1]).</summary>
		public virtual bool TryFlipItemStack(IPlayer owningPlayer, string[] invIds, int[] slotIds, long[] lastChanged)
		{
			var from = SlotOf(owningPlayer, invIds[0], slotIds[0]);
			var to = SlotOf(owningPlayer, invIds[1], slotIds[1]);
			return from != null && to != null && from.TryFlipWith(to);
		}
		/// <summary>Moves op.RequestedQuantity (all when 0) from slot (invIds[0], slotIds[0]) into slot (invIds[1], slotIds[1]); true when something moved.</summary>
		public virtual bool TryMoveItemStack(IPlayer player, string[] invIds, int[] slotIds, ref ItemStackMoveOperation op)
		{
			var from = SlotOf(player, invIds[0], slotIds[0]);
			var to = SlotOf(player, invIds[1], slotIds[1]);
			if (from == null || to == null) return false;
			if (op.RequestedQuantity <= 0) op.RequestedQuantity = from.StackSize;
			return from.TryPutInto(to, ref op) > 0;
		}
		/// <summary>A slot by inventory id: this inventory, or one of the player's open or own inventories.</summary>
		ItemSlot SlotOf(IPlayer player, string invId, int slotId)
		{
			IInventory inv = invId == InventoryID ? this : null;
			if (inv == null && player?.InventoryManager?.Inventories is { } all) all.TryGetValue(invId, out inv);
			return inv != null && slotId >= 0 && slotId < inv.Count ? inv[slotId] : null;
		}
		public abstract ItemSlot this[int slotId] { get; set; }
		public IEnumerator<ItemSlot> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>An inventory packet from a client: a slot click, a move or a swap, with the inventory ids and slot ids it names. The host sends it as an entity packet (id offset + Id, data SerializerUtil.Serialize(packet)).</summary>
	[ProtoBuf.ProtoContract]
	public class Packet_Client
	{
		public const int MoveItemstackId = 7, ActivateSlotId = 8, FlipItemstacksId = 9;
		[ProtoBuf.ProtoMember(1)] public int Id { get; set; }
		[ProtoBuf.ProtoMember(2)] public string[] InventoryIds { get; set; }
		[ProtoBuf.ProtoMember(3)] public int[] SlotIds { get; set; }
		[ProtoBuf.ProtoMember(4)] public int Quantity { get; set; }
		[ProtoBuf.ProtoMember(5)] public long[] LastChanged { get; set; }
	}

	/// <summary>Applies a client's inventory packet to its inventory on the server.</summary>
	public partial class InventoryNetworkUtil
	{
		readonly InventoryBase inventory;
		internal InventoryNetworkUtil(InventoryBase inventory) { this.inventory = inventory; }

		/// <summary>Reads a Packet_Client (id 7 move, 8 slot click with the player's mouse slot, 9 swap) and applies it, acting as the player.</summary>
		public void HandleClientPacket(IPlayer player, int packetId, byte[] data)
		{
			var packet = SerializerUtil.Deserialize<Packet_Client>(data);
			var op = new ItemStackMoveOperation(inventory.Api?.World, packet.Quantity) { ActingPlayer = player };
			switch (packetId)
			{
				case Packet_Client.ActivateSlotId:
					inventory.ActivateSlot(packet.SlotIds[0], player.InventoryManager.MouseItemSlot, ref op);
					break;
				case Packet_Client.MoveItemstackId:
					inventory.TryMoveItemStack(player, packet.InventoryIds, packet.SlotIds, ref op);
					break;
				case Packet_Client.FlipItemstacksId:
					inventory.TryFlipItemStack(player, packet.InventoryIds, packet.SlotIds, packet.LastChanged);
					break;
				default:
					throw new ArgumentException("unknown inventory packet id " + packetId);
			}
		}
	}

	public partial class Item : CollectibleObject
	{
		public string Class { get; set; }
		public CompositeTexture FirstTexture { get; set; }
	}

	/// <summary>One place for a stack in an inventory, with the engine's plain take, put, swap and click rules.</summary>
	public partial class ItemSlot
	{
		/// <summary>A slot of the given inventory (null for a slot outside any).</summary>
		public ItemSlot(InventoryBase inventory) { Inventory = inventory; }

		/// <summary>A left click with the source (mouse) slot: take, put, merge or swap.</summary>
		public virtual void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
		{
			if (Empty && sourceSlot.Empty) return;
			if (Empty)
			{
				op.RequestedQuantity = sourceSlot.StackSize;
				sourceSlot.TryPutInto(this, ref op);
			}
			else if (sourceSlot.Empty)
			{
				op.RequestedQuantity = StackSize;
				TryPutInto(sourceSlot, ref op);
			}
			else if (itemstack.StacksWith(sourceSlot.itemstack))
			{
				op.RequestedQuantity = sourceSlot.StackSize;
				sourceSlot.TryPutInto(this, ref op);
			}
			else TryFlipWith(sourceSlot);
		}
		public string BackgroundIcon { get; set; }
		public virtual bool CanHold(ItemSlot sourceSlot) => true;
		public virtual bool CanTake() => true;
		/// <summary>Whether some of the source's stack can come into this slot: it must hold it, and be empty or hold the same kind of stack with room left.</summary>
		public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
		{
			var source = sourceSlot?.itemstack;
			if (source == null || !CanHold(sourceSlot)) return false;
			return itemstack == null || (itemstack.StacksWith(source) && itemstack.StackSize < itemstack.Collectible.MaxStackSize);
		}
		public bool Empty => itemstack == null;
		public InventoryBase Inventory { get; set; }
		public ItemStack Itemstack { get => itemstack; set => itemstack = value; }
		/// <summary>Reports this slot as changed to its inventory.</summary>
		public void MarkDirty()
		{
			int slotId = Inventory?.IndexOf(this) ?? -1;
			if (slotId >= 0) Inventory.MarkSlotDirty(slotId);
		}
		/// <summary>The stack in this slot changed (taken from, put into, swapped).</summary>
		protected void OnItemSlotModified(ItemStack extractedStack) => Inventory?.DidModifyItemSlot(this, extractedStack);
		public int StackSize => itemstack?.StackSize ?? 0;
		public virtual ItemStack TakeOut(int quantity)
		{
			if (itemstack == null) return null;
			if (quantity >= itemstack.StackSize) return TakeOutWhole();
			var split = itemstack.Clone();
			split.StackSize = quantity;
			itemstack.StackSize -= quantity;
			OnItemSlotModified(split);
			return split;
		}
		public virtual ItemStack TakeOutWhole()
		{
			var stack = itemstack;
			itemstack = null;
			if (stack != null) OnItemSlotModified(stack);
			return stack;
		}
		/// <summary>Swaps stacks with the other slot when both may give up and hold each other's stack.</summary>
		public virtual bool TryFlipWith(ItemSlot itemSlot)
		{
			if ((!Empty && !CanTake()) || (!itemSlot.Empty && !itemSlot.CanTake())) return false;
			if ((!itemSlot.Empty && !CanHold(itemSlot)) || (!Empty && !itemSlot.CanHold(this))) return false;
			(itemstack, itemSlot.itemstack) = (itemSlot.itemstack, itemstack);
			OnItemSlotModified(null);
			itemSlot.OnItemSlotModified(null);
			return true;
		}
		/// <summary>Moves up to op.RequestedQuantity into the sink slot (as much as its stack limit allows); returns and records the moved quantity.</summary>
		public virtual int TryPutInto(ItemSlot sinkSlot, ref ItemStackMoveOperation op)
		{
			op.MovedQuantity = 0;
			if (itemstack == null || !CanTake() || !sinkSlot.CanTakeFrom(this)) return 0;
			int room = itemstack.Collectible.MaxStackSize - sinkSlot.StackSize;
			int quantity = Math.Min(Math.Min(op.RequestedQuantity, StackSize), room);
			if (quantity <= 0) return 0;
			var taken = TakeOut(quantity);
			if (taken == null) return 0;
			if (sinkSlot.itemstack == null) sinkSlot.itemstack = taken;
			else sinkSlot.itemstack.StackSize += taken.StackSize;
			sinkSlot.OnItemSlotModified(null);
			return op.MovedQuantity = taken.StackSize;
		}
		public int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity)
		{
			var op = new ItemStackMoveOperation(world, quantity);
			return TryPutInto(sinkSlot, ref op);
		}
		public ItemStack itemstack { get; set; }
	}

	/// <summary>A backpack's bag slot: it holds only bags (collectibles with a "backpack" attribute).</summary>
	public partial class ItemSlotBackpack : ItemSlot
	{
		public ItemSlotBackpack(InventoryBase inventory) : base(inventory) { }
		public override bool CanHold(ItemSlot sourceSlot) => sourceSlot?.Itemstack?.ItemAttributes?["backpack"].Exists == true;
	}

	/// <summary>The off-hand slot of the hotbar.</summary>
	public partial class ItemSlotOffhand : ItemSlot
	{
		public ItemSlotOffhand(InventoryBase inventory) : base(inventory) { }
	}

	/// <summary>A crafting output slot: it can be taken from but nothing can be put into it.</summary>
	public partial class ItemSlotOutput : ItemSlot
	{
		public ItemSlotOutput(InventoryBase inventory) : base(inventory) { }
		public override bool CanHold(ItemSlot sourceSlot) => false;
	}

	/// <summary>An ordinary slot of a player's or a container's inventory.</summary>
	public partial class ItemSlotSurvival : ItemSlot
	{
		public ItemSlotSurvival(InventoryBase inventory) : base(inventory) { }
	}

	/// <summary>A quantity of one item or block type with its own attribute tree; a stack read from bytes knows only its code until resolved against a world.</summary>
	public partial class ItemStack
	{
		bool isBlock;
		AssetLocation code;

		public ItemStack(CollectibleObject collectible, int stacksize = 1)
		{
			Collectible = collectible;
			StackSize = stacksize;
		}
		public ItemStack(byte[] data)
		{
			using var r = new BinaryReader(new MemoryStream(data));
			ReadInto(r);
		}
		ItemStack() { }

		public ITreeAttribute Attributes { get; set; } = new TreeAttribute();
		public ItemStack Clone()
			=> new ItemStack { Collectible = Collectible, isBlock = isBlock, code = code, StackSize = StackSize, Attributes = ((TreeAttribute)Attributes).Clone() };
		public CollectibleObject Collectible
		{
			get => collectible;
			set { collectible = value; if (value != null) { code = value.Code; isBlock = value is Block; } }
		}
		CollectibleObject collectible;
		public string GetName() => Collectible?.GetHeldItemName(this) ?? code?.ToString();
		public Item Item => Collectible as Item;
		public JsonObject ItemAttributes => Collectible?.Attributes;
		/// <summary>Finds this stack's item or block by code in the given world; false when the world has none.</summary>
		public bool ResolveBlockOrItem(IWorldAccessor resolver)
		{
			if (code == null) return false;
			CollectibleObject found = isBlock ? resolver.GetBlock(code) : resolver.GetItem(code);
			if (found == null) return false;
			Collectible = found;
			return true;
		}
		public int StackSize { get; set; }
		public byte[] ToBytes()
		{
			using var ms = new MemoryStream();
			using (var w = new BinaryWriter(ms)) Write(w);
			return ms.ToArray();
		}
		/// <summary>Same type and equal attributes, so the two can share a slot.</summary>
		internal bool StacksWith(ItemStack other)
			=> other != null && Equals(code, other.code) && isBlock == other.isBlock
			&& ((TreeAttribute)Attributes).ToBytes().AsSpan().SequenceEqual(((TreeAttribute)other.Attributes).ToBytes());

		internal void Write(BinaryWriter w)
		{
			w.Write(isBlock);
			w.Write(code?.ToString() ?? "");
			w.Write(StackSize);
			((TreeAttribute)Attributes).Write(w);
		}
		internal static ItemStack Read(BinaryReader r)
		{
			var stack = new ItemStack();
			stack.ReadInto(r);
			return stack;
		}
		void ReadInto(BinaryReader r)
		{
			isBlock = r.ReadBoolean();
			string c = r.ReadString();
			code = c == "" ? null : new AssetLocation(c);
			StackSize = r.ReadInt32();
			Attributes = TreeAttribute.Read(r);
		}
		public override string ToString() => StackSize + "x " + code;
	}

	/// <summary>One inventory transfer: who does it, how much is asked for and how much moved.</summary>
	public partial class ItemStackMoveOperation
	{
		public ItemStackMoveOperation(IWorldAccessor world, int requestedQuantity) { World = world; RequestedQuantity = requestedQuantity; }
		public IPlayer ActingPlayer { get; set; }
		public IWorldAccessor World { get; set; }
		public int RequestedQuantity { get; set; }
		public int MovedQuantity { get; set; }
	}

	/// <summary>A mod's system: the loader calls these in order on each side; each does nothing unless overridden.</summary>
	public partial class ModSystem
	{
		public virtual void AssetsFinalize(ICoreAPI api) { }
		public virtual void Dispose() { }
		public virtual double ExecuteOrder() => 0.1;
		public virtual bool ShouldLoad(EnumAppSide forSide) => true;
		public virtual void Start(ICoreAPI api) { }
		public virtual void StartClientSide(ICoreClientAPI api) { }
		public virtual void StartServerSide(ICoreServerAPI api) { }
	}

	public partial class ProtectionModifiers
	{
		public int ProtectionTier { get; set; }
	}

	/// <summary>An entity or block model. The stand-in loads none (TryGet finds no shape file), so no instance exists and the model operations are not supported.</summary>
	public partial class Shape
	{
		Shape() { }
		const string NoShapes = "the stand-in loads no shape files";
		public void RemoveElements(string[] elementNames) => throw new NotSupportedException(NoShapes);
		public void ResolveReferences(ILogger errorLogger, string shapeNameForLogging) => throw new NotSupportedException(NoShapes);
		public void StepParentShape(Shape childShape, string childLocationForLogging, string parentLocationForLogging, ILogger logger, Action<string, AssetLocation> onTexture) => throw new NotSupportedException(NoShapes);
		public void SubclassForStepParenting(string texturePrefixCode, float damageEffect) => throw new NotSupportedException(NoShapes);
		public Dictionary<string, int[]> TextureSizes { get; set; }
		/// <summary>The stand-in loads no shape files (the mod ships no shapes and the game's are not here), so no shape is found.</summary>
		public static Shape TryGet(ICoreAPI api, AssetLocation shapePath) => null;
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

	/// <summary>A chat command call: who called it and the parsed arguments in order.</summary>
	public partial class TextCommandCallingArgs
	{
		readonly List<object> args = new();
		public Caller Caller { get; set; }
		/// <summary>The parsed argument at index (null when not given); the host's command runner sets them in order.</summary>
		public object this[int index]
		{
			get => index >= 0 && index < args.Count ? args[index] : null;
			set
			{
				while (args.Count <= index) args.Add(null);
				args[index] = value;
			}
		}
	}

	/// <summary>What a chat command handler answers: success or error, and the message for the caller.</summary>
	public partial class TextCommandResult
	{
		public EnumCommandStatus Status { get; set; }
		public string StatusMessage { get; set; }
		public static TextCommandResult Error(string message, string errorCode = default) => new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message };
		public static TextCommandResult Success(string message = default, object data = default) => new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message };
	}

	public enum EnumCommandStatus
	{
		Success, Error
	}

	/// <summary>A candidate slot for a stack and how well it suits (0 with no slot: none suits).</summary>
	public partial class WeightedSlot
	{
		public ItemSlot slot;
		public float weight;
	}

}
