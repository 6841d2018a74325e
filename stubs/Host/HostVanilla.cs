// Stand-in for the game engine's own content: its item, entity-behaviour and system classes, its vanilla assets (stubs/assets/game), the type properties it reads from item JSON, and wearable stats.
using Newtonsoft.Json.Linq;

namespace GameHost
{
	/// <summary>What the engine brings before any mod: class registrations, vanilla assets and systems, the stand-in mods that are enabled.</summary>
	public static class HostVanilla
	{
		/// <summary>The engine's own classes, registered on each side before the mods' Start.</summary>
		internal static void RegisterClasses(HostApi api)
		{
			api.RegisterItemClass("ItemShield", typeof(ItemShield));
			api.RegisterItemClass("ItemWearable", typeof(ItemWearable));
			api.RegisterEntityBehaviorClass("health", typeof(EntityBehaviorHealth));
			api.RegisterEntityBehaviorClass("hunger", typeof(EntityBehaviorHunger));
			api.RegisterEntityBehaviorClass("skinnableplayer", typeof(EntityBehaviorExtraSkinnable));
		}

		/// <summary>The engine's own systems, then the stand-ins of the other mods that are enabled.</summary>
		internal static IEnumerable<Type> Systems(ICollection<string> enabledMods)
		{
			yield return typeof(ModSystemBlockReinforcement);
			if (enabledMods.Contains("downed")) yield return typeof(Downed.DownedModSystem);
			if (enabledMods.Contains("dead")) yield return typeof(Dead.DeadModSystem);
		}

		/// <summary>The vanilla item and block types go first, as the game loads its own before the mods'.</summary>
		internal static void AddAssets(GameHost host)
		{
			if (host.VanillaFolder == null || !Directory.Exists(host.VanillaFolder)) return;
			var vanilla = HostAssets.Read(host.VanillaFolder, host.Server.Logger);
			host.Assets.ItemTypes.InsertRange(0, vanilla.ItemTypes);
			host.Assets.BlockTypes.InsertRange(0, vanilla.BlockTypes);
		}

		/// <summary>An entity type file of the game (assets/game/&lt;path&gt;.json in the vanilla folder); null when there is none.</summary>
		internal static JObject EntityJson(GameHost host, string path)
		{
			string file = System.IO.Path.Combine(host.VanillaFolder ?? "", "assets", "game", path + ".json");
			return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
		}

		/// <summary>The type properties the engine reads from item and block JSON: tool, durability, attack power, nutrition, block material.</summary>
		internal static void FillProperties(CollectibleObject c, JObject json)
		{
			c.Durability = (int?)json["durability"] ?? 0;
			c.Tool = Enum.TryParse((string)json["tool"], true, out EnumTool tool) ? tool : null;
			c.HostAttackPower = (float?)json["attackpower"] ?? 0.5f;
			if (c is Block block) HostBlockTypes.Fill(block, json);
			if (json["nutritionProps"] is JObject n)
				c.NutritionProps = new FoodNutritionProperties
				{
					Satiety = (float?)n["satiety"] ?? 0,
					FoodCategory = Enum.TryParse((string)n["foodcategory"], true, out EnumFoodCategory cat) ? cat : default,
				};
		}
	}
}

namespace Vintagestory.API.Common
{
	public partial class CollectibleObject
	{
		/// <summary>The JSON "attackpower": the damage of a melee hit with this in hand (0.5 when not given, as a fist).</summary>
		internal float HostAttackPower { get; set; } = 0.5f;
	}
}

namespace Vintagestory.GameContent
{
	/// <summary>A worn item's stats: armour is what its "clothescategory" files under armor*, with the tier of its "protectionModifiers".</summary>
	public partial class ItemWearable : IWearableStatsSupplier
	{
		public bool IsArmorType(ItemSlot slot) => Attributes?["clothescategory"].AsString()?.StartsWith("armor", StringComparison.OrdinalIgnoreCase) == true;
		public ProtectionModifiers GetProtectionModifiers(ItemSlot slot)
			=> Attributes?["protectionModifiers"].Exists == true ? new ProtectionModifiers { ProtectionTier = Attributes["protectionModifiers"]["protectionTier"].AsInt(0) } : null;
	}
}
