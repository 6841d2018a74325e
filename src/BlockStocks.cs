/*
 * Marks the stocks block type and reads whether an entity carries the synced stocked flag.
 */
using Vintagestory.API.Common.Entities;

namespace ElbeVan
{
    public class BlockStocks : BlockPillory
    {
        public const string StockedKey = "lhstocks";

        public static bool IsStocked(Entity e)
        {
            return e?.WatchedAttributes.GetBool(StockedKey, false) == true;
        }
    }
}
