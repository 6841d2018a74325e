// Stand-in for the game engine's API, namespace Vintagestory.GameContent: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.GameContent
{
	public partial class AppliedSkinnablePartVariant : SkinnablePartVariant
	{
		public string PartCode { get; set; }
	}

	public partial class BlockLiquidContainerBase : Block
	{
		public bool CanDrinkFrom { get; set; }
		public ItemStack GetContent(ItemStack containerStack) => throw new NotImplementedException();
		public FoodNutritionProperties GetNutritionPropertiesPerLitre(IWorldAccessor world, ItemStack itemstack, Entity forEntity) => throw new NotImplementedException();
	}

	public partial class BlockMeal : Block
	{
	}

	public partial class BlockReinforcement
	{
		public int GroupUid { get; set; }
		public string LastGroupname { get; set; }
		public string LastPlayername { get; set; }
		public bool Locked { get; set; }
		public string PlayerUID { get; set; }
		public int Strength { get; set; }
	}

	public partial class CollectibleBehaviorWearable
	{
	}

	public partial class DamageOverTimeEffect
	{
		public int EffectType { get; set; }
		public int TicksLeft { get; set; }
	}

	public partial class EntityBehaviorContainer
	{
		public static Shape addGearToShape(ICoreAPI api, Entity entity, ITextureAtlasAPI targetAtlas, Shape entityShape, ItemStack stack, IAttachableToEntity iatta, string slotCode, string shapePathForLogging, ref string[] willDeleteElements, Dictionary<string, CompositeTexture> intoDict) => throw new NotImplementedException();
	}

	public partial class EntityBehaviorExtraSkinnable
	{
		public IReadOnlyList<AppliedSkinnablePartVariant> AppliedSkinParts { get; set; }
		public SkinnablePart[] AvailableSkinParts { get; set; }
		public Dictionary<string, SkinnablePart> AvailableSkinPartsByCode { get; set; }
		public string mainTextureCode { get; set; }
	}

	public partial class EntityBehaviorHealth
	{
		public List<DamageOverTimeEffect> ActiveDoTEffects { get; set; }
		public void MarkDirty() => throw new NotImplementedException();
		public event Func<float, DamageSource, float> onDamaged;
	}

	public partial class EntityBehaviorHunger
	{
		public float Saturation { get; set; }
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

	public partial class ItemSlotCharacter : ItemSlot
	{
		public EnumCharacterDressType Type { get; set; }
	}

	public partial class ItemWearable : Item
	{
	}

	public partial class ModSystemBlockReinforcement
	{
		public EnumBlockAccessFlags GetAccessFlags(string owningPlayerUid, int owningGroupId, IPlayer forPlayer) => throw new NotImplementedException();
		public BlockReinforcement GetReinforcment(BlockPos pos) => throw new NotImplementedException();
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
