// Stand-in for the game engine's player skin: the skin parts and variants on offer come from the "skinnableParts" of the behaviour's entry in the player's entity JSON; a player wears the first variant of each part.
using Newtonsoft.Json.Linq;

namespace Vintagestory.GameContent
{
	public partial class EntityBehaviorExtraSkinnable
	{
		/// <summary>Reads the parts from this side's behaviour entry ("code", "type", "useDropDown", "hidden", "variants": code, color, category).</summary>
		void HostLoadParts()
		{
			var side = entity?.World?.Side == EnumAppSide.Client ? "client" : "server";
			var entry = (entity?.Properties?.HostJson?[side]?["behaviors"] as JArray)?.OfType<JObject>().FirstOrDefault(b => (string)b["code"] == PropertyName());
			if (entry?["skinnableParts"] is not JArray parts) return;
			AvailableSkinParts = parts.OfType<JObject>().Select(p =>
			{
				var variants = (p["variants"] as JArray ?? new JArray()).OfType<JObject>().Select(v => new SkinnablePartVariant
				{
					Code = (string)v["code"], Category = (string)v["category"], Color = (int?)v["color"] ?? 0,
				}).ToArray();
				return new SkinnablePart
				{
					Code = (string)p["code"],
					Type = Enum.TryParse((string)p["type"], true, out EnumSkinnableType t) ? t : EnumSkinnableType.Shape,
					UseDropDown = (bool?)p["useDropDown"] ?? false,
					Hidden = (bool?)p["hidden"] ?? false,
					Variants = variants,
					VariantsByCode = variants.ToDictionary(v => v.Code),
				};
			}).ToArray();
			AvailableSkinPartsByCode = AvailableSkinParts.ToDictionary(p => p.Code);
			AppliedSkinParts = AvailableSkinParts.Where(p => p.Variants.Length > 0)
				.Select(p => new AppliedSkinnablePartVariant { PartCode = p.Code, Code = p.Variants[0].Code, Category = p.Variants[0].Category, Color = p.Variants[0].Color }).ToArray();
		}
	}
}
