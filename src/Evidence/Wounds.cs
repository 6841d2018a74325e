/*
 * Maps an item stack to a wound kind code, which the corpse evidence uses to build its language
 * keys. Kind first checks the mod's own weapons by code path prefix, then the stack's vanilla tool
 * type, and otherwise falls back to Cut. IsBronze flags the mod's tin bronze items.
 */
using Vintagestory.API.Common;

namespace ElbeVan.Evidence;

public static class Wounds
{
    public const string Cut = "cut", Slash = "slash", Stab = "stab", Narrow = "narrow",
        Crush = "crush", Chop = "chop", Flail = "flail", Boar = "boar", Hatchet = "hatchet", Bare = "bare";

    public static readonly string[] All = { Cut, Slash, Stab, Narrow, Crush, Chop, Flail, Boar, Hatchet, Bare };

    /// <summary>
    /// Entries are path prefixes checked in this order, and the first match wins, so any path
    /// beginning with dagger counts as Narrow.
    /// </summary>
    private static readonly (string path, string kind)[] ModWeapons =
    {
        ("rapier", Narrow), ("dagger", Narrow), ("warpick", Narrow),
        ("imperialsword", Cut), ("zweihander", Cut), ("saber", Slash),
        ("guardspear", Stab), ("lance", Stab), ("boarspear", Boar),
        ("halberd", Chop), ("guisarme", Chop), ("daneaxe", Chop), ("francisca", Hatchet),
        ("warhammer", Crush), ("horseflail", Flail), ("flail", Flail),
    };

    // боезнак по ItemStack: сначала оружие мода по началу пути кода, дальше ванильный EnumTool; остальное — режущий
    public static string Kind(ItemStack stack)
    {
        CollectibleObject coll = stack?.Collectible;
        // No stack, or a stack with no code, counts as an unarmed hit.
        if (coll?.Code == null) return Bare;

        if (coll.Code.Domain == "lhinsignia")
            foreach ((string path, string kind) in ModWeapons)
                if (coll.Code.Path.StartsWith(path)) return kind;

        switch (coll.GetTool(new DummySlot(stack)))
        {
            case EnumTool.Knife or EnumTool.Shears or EnumTool.Sickle or EnumTool.Scythe: return Slash;
            case EnumTool.Sword: return Cut;
            case EnumTool.Axe or EnumTool.Poleaxe or EnumTool.Glaive: return Chop;
            case EnumTool.Spear or EnumTool.Pike or EnumTool.Lance or EnumTool.Trident: return Stab;
            case EnumTool.Pickaxe: return Narrow;
            case EnumTool.Shovel or EnumTool.Hammer or EnumTool.Mace or EnumTool.Club
                or EnumTool.Warhammer or EnumTool.Staff or EnumTool.Maul: return Crush;
        }
        // Any other tool type, or no tool at all, reads as Cut.
        return Cut;
    }

    public static bool IsBronze(ItemStack stack) =>
        stack?.Collectible?.Code is { } c && c.Domain == "lhinsignia" && c.Path.Contains("tinbronze");
}
