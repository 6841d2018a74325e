/*
 * Reads the protection tier of the armour worn in one slot of a player's character inventory.
 */
using Vintagestory.API.Common;

namespace ElbeVan
{
    public static class LHArmor
    {
        /// <summary>
        /// Returns -1 when there is no character inventory, the slot index is beyond it, the slot
        /// is empty, the item is not armour or its durability is used up. Otherwise it returns the
        /// tier, or 0 when no protection modifiers are given.
        /// </summary>
        public static int TierAt(EntityPlayer target, int slotId)
        {
            var inv = target?.Player?.InventoryManager?.GetOwnInventory("character");
            if (inv == null || inv.Count <= slotId) return -1;
            var slot = inv[slotId];
            if (slot?.Itemstack == null) return -1;
            var stats = slot.Itemstack.Collectible.GetCollectibleInterface<IWearableStatsSupplier>();
            if (stats == null || !stats.IsArmorType(slot) || slot.Itemstack.Collectible.GetRemainingDurability(slot.Itemstack) <= 0) return -1;
            return stats.GetProtectionModifiers(slot)?.ProtectionTier ?? 0;
        }
    }
}
