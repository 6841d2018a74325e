// Stand-in for the game engine's API, namespace Vintagestory.GameContent: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.GameContent
{
	public partial class AppliedSkinnablePartVariant : SkinnablePartVariant
	{
		public string PartCode { get; set; }
	}

	/// <summary>A container of liquid (a bucket, a jug): its content stack lives in the container stack's "contents" tree under "0".</summary>
	public partial class BlockLiquidContainerBase : Block
	{
		public bool CanDrinkFrom { get; set; }
		public ItemStack GetContent(ItemStack containerStack) => containerStack?.Attributes.GetTreeAttribute("contents")?.GetItemstack("0");
		/// <summary>The nutrition of a litre of the content.</summary>
		public FoodNutritionProperties GetNutritionPropertiesPerLitre(IWorldAccessor world, ItemStack itemstack, Entity forEntity)
		{
			var content = GetContent(itemstack);
			return content?.Collectible?.GetNutritionProperties(world, content, forEntity);
		}
	}

	public partial class BlockMeal : Block
	{
	}

	/// <summary>The reinforcement of one block: its owner, strength and lock.</summary>
	public partial class BlockReinforcement
	{
		public int GroupUid { get; set; }
		public string LastGroupname { get; set; }
		public string LastPlayername { get; set; }
		public bool Locked { get; set; }
		public string PlayerUID { get; set; }
		public int Strength { get; set; }
	}

	/// <summary>The behaviour that makes a collectible wearable (clothing, armour).</summary>
	public partial class CollectibleBehaviorWearable : CollectibleBehavior
	{
		public CollectibleBehaviorWearable(CollectibleObject collObj) : base(collObj) { }
	}

	/// <summary>One running damage-over-time effect (bleeding, poison) of an entity.</summary>
	public partial class DamageOverTimeEffect
	{
		public int EffectType { get; set; }
		public int TicksLeft { get; set; }
	}

	public partial class EntityBehaviorContainer
	{
		public static Shape addGearToShape(ICoreAPI api, Entity entity, ITextureAtlasAPI targetAtlas, Shape entityShape, ItemStack stack, IAttachableToEntity iatta, string slotCode, string shapePathForLogging, ref string[] willDeleteElements, Dictionary<string, CompositeTexture> intoDict)
			=> throw new NotSupportedException("the stand-in loads no shapes (Shape.TryGet finds none), so no gear is added to one");
	}

	/// <summary>A player's skin: the parts and variants on offer and the ones applied.</summary>
	public partial class EntityBehaviorExtraSkinnable : EntityBehavior
	{
		public EntityBehaviorExtraSkinnable(Entity entity) : base(entity) { HostLoadParts(); }
		public IReadOnlyList<AppliedSkinnablePartVariant> AppliedSkinParts { get; set; } = Array.Empty<AppliedSkinnablePartVariant>();
		public SkinnablePart[] AvailableSkinParts { get; set; } = Array.Empty<SkinnablePart>();
		public Dictionary<string, SkinnablePart> AvailableSkinPartsByCode { get; set; } = new();
		public string mainTextureCode { get; set; }
		public override string PropertyName() => "skinnableplayer";
	}

	/// <summary>An entity's health, kept in the watched "health" tree (currenthealth, maxhealth); a hit passes the onDamaged handlers, which may change the damage, before it counts.</summary>
	public partial class EntityBehaviorHealth : EntityBehavior
	{
		ITreeAttribute Tree => entity.WatchedAttributes.GetTreeAttribute("health");

		public EntityBehaviorHealth(Entity entity) : base(entity)
		{
			if (Tree != null) return;
			var tree = new TreeAttribute();
			tree.SetFloat("currenthealth", 15);
			tree.SetFloat("maxhealth", 15);
			entity.WatchedAttributes["health"] = tree;
		}

		public List<DamageOverTimeEffect> ActiveDoTEffects { get; set; } = new();
		/// <summary>Current health; the host reads it after a hit to see whether the entity died, and resets it on respawn.</summary>
		public float Health { get => Tree.GetFloat("currenthealth", 0); set { Tree.SetFloat("currenthealth", value); MarkDirty(); } }
		/// <summary>Maximum health.</summary>
		public float MaxHealth { get => Tree.GetFloat("maxhealth", 0); set { Tree.SetFloat("maxhealth", value); MarkDirty(); } }
		/// <summary>Marks the health tree for the sync to clients.</summary>
		public void MarkDirty() => entity.WatchedAttributes.MarkPathDirty("health");
		public event Func<float, DamageSource, float> onDamaged;

		/// <summary>Every onDamaged handler in turn replaces the damage; then it heals (Heal) or hurts, within 0 and the maximum.</summary>
		public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
		{
			if (onDamaged != null)
				foreach (Func<float, DamageSource, float> handler in onDamaged.GetInvocationList())
					damage = handler(damage, damageSource);
			float change = damageSource?.Type == EnumDamageType.Heal ? damage : -damage;
			Health = Math.Clamp(Health + change, 0, MaxHealth);
		}
		public override string PropertyName() => "health";
	}

	/// <summary>An entity's saturation, kept in the watched "hunger" tree (currentsaturation, maxsaturation).</summary>
	public partial class EntityBehaviorHunger : EntityBehavior
	{
		ITreeAttribute Tree => entity.WatchedAttributes.GetTreeAttribute("hunger");

		public EntityBehaviorHunger(Entity entity) : base(entity)
		{
			if (Tree != null) return;
			var tree = new TreeAttribute();
			tree.SetFloat("currentsaturation", 1500);
			tree.SetFloat("maxsaturation", 1500);
			entity.WatchedAttributes["hunger"] = tree;
		}

		public float Saturation
		{
			get => Tree.GetFloat("currentsaturation", 0);
			set { Tree.SetFloat("currentsaturation", value); entity.WatchedAttributes.MarkPathDirty("hunger"); }
		}
		/// <summary>The saturation the entity can hold.</summary>
		public float MaxSaturation => Tree.GetFloat("maxsaturation", 0);
		public override string PropertyName() => "hunger";
	}

	public enum EnumDamageOverTimeEffectType
	{
		Bleeding
	}

	public enum EnumSkinnableType
	{
		Shape, Texture, Voxel
	}

	public partial class ItemShield : Item
	{
	}

	/// <summary>A slot of the character (gear) inventory: it holds only clothing whose "clothescategory" attribute names its dress type.</summary>
	public partial class ItemSlotCharacter : ItemSlot
	{
		public ItemSlotCharacter(EnumCharacterDressType type, InventoryBase inventory) : base(inventory) { Type = type; }
		public EnumCharacterDressType Type { get; set; }
		public override bool CanHold(ItemSlot sourceSlot)
			=> string.Equals(sourceSlot?.Itemstack?.ItemAttributes?["clothescategory"].AsString(), Type.ToString(), StringComparison.OrdinalIgnoreCase);
	}

	public partial class ItemWearable : Item
	{
	}

	/// <summary>The world's block reinforcements by position, and who may build or break a reinforced block.</summary>
	public partial class ModSystemBlockReinforcement : ModSystem
	{
		/// <summary>The reinforcements by block position (the host or a test reinforces a block by adding one).</summary>
		public Dictionary<BlockPos, BlockReinforcement> Reinforcements { get; } = new();
		/// <summary>The owner may build or break; anyone else may not.</summary>
		public EnumBlockAccessFlags GetAccessFlags(string owningPlayerUid, int owningGroupId, IPlayer forPlayer)
			=> owningPlayerUid != null && owningPlayerUid == forPlayer?.PlayerUID ? EnumBlockAccessFlags.BuildOrBreak : EnumBlockAccessFlags.None;
		public BlockReinforcement GetReinforcment(BlockPos pos) => Reinforcements.TryGetValue(pos, out var rf) ? rf : null;
	}

	public partial class SkinnablePart
	{
		public string Code { get; set; }
		public string[] DisableElements { get; set; }
		public bool Hidden { get; set; }
		public CompositeShape ShapeTemplate { get; set; }
		public Vec2i TextureRenderTo { get; set; }
		public string TextureTarget { get; set; }
		public AssetLocation TextureTemplate { get; set; }
		public EnumSkinnableType Type { get; set; }
		public bool UseDropDown { get; set; }
		public SkinnablePartVariant[] Variants { get; set; }
		public Dictionary<string, SkinnablePartVariant> VariantsByCode { get; set; }
	}

	public partial class SkinnablePartVariant
	{
		public string Category { get; set; }
		public string Code { get; set; }
		public int Color { get; set; }
		public CompositeShape Shape { get; set; }
		public AssetLocation Texture { get; set; }
	}

}
