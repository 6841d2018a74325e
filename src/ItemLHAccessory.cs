/*
 * Adds the accessory's tier, flat protection, relative protection and coverage as percentages
 * (0.25 shows as 25) to the tooltip, plus a line about wearing it under armour; items without
 * lharmor show only base info.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ElbeVan
{
    public class ItemLHAccessory : Item
    {
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            LHAccessoryProps p = LHAccessoryProps.From(inSlot?.Itemstack);
            if (p == null)
            {
                return;
            }
            dsc.AppendLine(Lang.Get("lhinsignia:acc-protection", p.Tier, p.Flat, (int)Math.Round(p.Relative * 100f), (int)Math.Round(p.Coverage * 100f)));
            dsc.AppendLine(Lang.Get("lhinsignia:acc-under"));
        }
    }
}
