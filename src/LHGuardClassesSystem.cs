/*
 * Registers the accessory and sap item class names on both sides so item definitions can use them.
 */
using Vintagestory.API.Common;

namespace ElbeVan
{
    public class LHGuardClassesSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            api.RegisterItemClass("LHInsignia.Accessory", typeof(ItemLHAccessory));
            api.RegisterItemClass("LHInsignia.Sap", typeof(ItemLHSap));
        }
    }
}
