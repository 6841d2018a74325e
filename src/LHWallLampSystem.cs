/*
 * Registers the wall lamp behaviour under the class name that blocks use to attach it.
 */
using LHArmory;
using Vintagestory.API.Common;

namespace ElbeVan;

public sealed class LHWallLampSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        api.RegisterBlockBehaviorClass("LHInsignia.WallLamp", typeof(BlockBehaviorLHWallLamp));
    }
}
