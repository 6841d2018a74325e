/*
 * Tracks blood stains on clothing stacks by storing the time of staining under one attribute and
 * working out an age stage from it. IsWearable decides which items get the tooltip behavior, and
 * that behavior shows a colored line for stages one to three.
 */
using LHCore;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ElbeVan.Evidence;

public static class BloodStain
{
    public const string Key = "lhblood";
    public const double FreshDays = 7;
    public const double StainDays = 14;
    public const double OldDays = 28;

    public static void Mark(ItemStack stack, long nowMs)
    {
        if (stack?.Attributes == null) return;
        stack.Attributes.SetLong(Key, nowMs);
    }

    public static int Stage(ItemStack stack)      // 0 чисто, 1 свежее, 2 засохшее, 3 старое
    {
        long at = stack?.Attributes?.GetLong(Key) ?? 0L;
        if (at <= 0) return 0;
        // Example: a stain from ten days ago is past FreshDays but under StainDays, so stage 2;
        // after 28 days the stage drops back to 0 and no line shows.
        double days = (LHEvidenceSystem.NowMs - at) / 86_400_000.0;
        return days < FreshDays ? 1 : days < StainDays ? 2 : days < OldDays ? 3 : 0;
    }

    /// <summary>
    /// Only items qualify: those with the wearable behavior, the older wearable class, or a
    /// clothescategory or wearableAttachment attribute.
    /// </summary>
    public static bool IsWearable(CollectibleObject obj) =>
        obj is Item && (obj.HasBehavior<CollectibleBehaviorWearable>()
                        || OldWearable.Is(obj)   // старый ItemWearable без поведения одежды
                        || (obj.Attributes?["clothescategory"].Exists ?? false)
                        || (obj.Attributes?["wearableAttachment"].Exists ?? false));
}

// старый тип одежды ItemWearable
internal static class OldWearable
{
    public static bool Is(CollectibleObject obj) => obj is Vintagestory.GameContent.ItemWearable;
}

// подсказка о пятнах крови на одежде
public class CollectibleBehaviorLHBlood : CollectibleBehavior
{
    public CollectibleBehaviorLHBlood(CollectibleObject obj) : base(obj) { }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        int stage = BloodStain.Stage(inSlot?.Itemstack);
        if (stage <= 0) return;
        // The stage picks the language key, so a dried stain uses evid-cloth-2.
        dsc.AppendLine("<font color=\"#c05a4a\">" + Lang.Get("lhinsignia:evid-cloth-" + stage) + "</font>");
    }
}
