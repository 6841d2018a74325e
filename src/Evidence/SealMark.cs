/*
 * Reads and writes a wax-seal record kept in a tree attribute on a single-item stack, tracking
 * owner, release, scratch and filing. Put creates or refreshes an active seal, and Release marks
 * it off. File strips the owner data but leaves a filed flag, while FileClean removes the record
 * entirely. Describe turns the record into tooltip lines for the seal-mark behaviour. WaxSlots and
 * CountWax find sealing wax across the hotbar, backpack and character inventories, and ItemLHSeal
 * opens the sealing dialog on the client.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace ElbeVan.Evidence;

// Печать на бумаге. Хранится в атрибутах предмета под ключом "lhseal":
// владелец, имя, снята ли печать, когда поставлена.
public static class SealMark
{
    public const string Key = "lhseal";

    public const string RaspCode = "lhinsignia:rasp";

    /// <summary>
    /// Only items with a max stack size of one can be sealed, so a seal belongs to a single
    /// document. Seal items themselves are excluded.
    /// </summary>
    public static bool Sealable(ItemStack st) =>
        st?.Collectible != null && st.Collectible.MaxStackSize <= 1 && st.Collectible is not ItemLHSeal;

    public static ITreeAttribute Tree(ItemStack st) => st?.Attributes?.GetTreeAttribute(Key);

    public static string Uid(ItemStack st) => Tree(st)?.GetString("uid");
    public static string Name(ItemStack st) => Tree(st)?.GetString("name");
    /// <summary>
    /// A missing record or flag reads as false.
    /// </summary>
    public static bool Off(ItemStack st) => Tree(st)?.GetBool("off") ?? false;
    public static bool Filed(ItemStack st) => Tree(st)?.GetBool("filed") ?? false;

    // Владелец действующей (не снятой) печати.
    public static string ActiveUid(ItemStack st)
    {
        var t = Tree(st);
        // Released seals, and records with no owner such as after File, both count as having no
        // active owner.
        if (t == null || t.GetBool("off")) return null;
        string u = t.GetString("uid");
        return string.IsNullOrEmpty(u) ? null : u;
    }

    /// <summary>
    /// Creates and attaches an empty record when none exists, so setters need no null check; st
    /// itself must not be null.
    /// </summary>
    static ITreeAttribute Ensure(ItemStack st)
    {
        var t = Tree(st);
        if (t == null)
        {
            t = new TreeAttribute();
            st.Attributes[Key] = t;
        }
        return t;
    }

    /// <summary>
    /// Overwrites the owner and time and clears off, but leaves the scratched and filed flags as
    /// they are.
    /// </summary>
    public static void Put(ItemStack st, string uid, string name, long at)
    {
        var t = Ensure(st);
        t.SetString("uid", uid);
        t.SetString("name", name ?? "?");
        t.SetBool("off", false);
        t.SetLong("at", at);
    }

    public static void Release(ItemStack st) => Ensure(st).SetBool("off", true);

    /// <summary>
    /// Unlike File, this leaves no trace of the seal on the stack.
    /// </summary>
    public static void FileClean(ItemStack st) => st?.Attributes?.RemoveAttribute(Key);

    // Пометка о царапине на печати.
    public static void Scratch(ItemStack st) => Ensure(st).SetBool("scratched", true);

    public static bool Scratched(ItemStack st) => Tree(st)?.GetBool("scratched") ?? false;

    // Спиленная печать: данные владельца стираются, остаётся отметка о спиле.
    public static void File(ItemStack st)
    {
        var t = Ensure(st);
        t.RemoveAttribute("uid");
        t.RemoveAttribute("name");
        t.RemoveAttribute("off");
        t.RemoveAttribute("at");
        t.RemoveAttribute("scratched");
        // The filed flag is the only key File sets; every owner field is removed.
        t.SetBool("filed", true);
    }

    public static void Describe(ItemStack st, StringBuilder dsc)
    {
        var t = Tree(st);
        if (t == null) return;
        // The owner line appears only when a uid exists, so after File only the filed line shows.
        // The scratched line also needs an owner.
        string name = t.GetString("uid") != null ? t.GetString("name") : null;
        if (name != null)
            dsc.AppendLine(Lang.Get(t.GetBool("off") ? "lhinsignia:sealmark-off" : "lhinsignia:sealmark-on", name));
        if (name != null && t.GetBool("scratched"))
            dsc.AppendLine(Lang.Get("lhinsignia:sealmark-scratched"));
        if (t.GetBool("filed"))
            dsc.AppendLine(Lang.Get("lhinsignia:sealmark-filed"));
    }

    /// <summary>
    /// Compares the full code string, domain included, with RaspCode.
    /// </summary>
    public static bool IsFiler(CollectibleObject c) => c?.Code != null && c.Code.ToString() == RaspCode;

    public static int CountWax(IPlayer plr)
    {
        int n = 0;
        // Sums all matching slots; stacks of 3 and 2 give 5.
        foreach (var s in WaxSlots(plr)) n += s.StackSize;
        return n;
    }

    /// <summary>
    /// Wax is searched in this order: hotbar, backpack, character.
    /// </summary>
    public static readonly string[] InvClasses = { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName, GlobalConstants.characterInvClassName };

    /// <summary>
    /// A lazy enumerator that yields nothing for a null player or manager and skips missing
    /// inventories.
    /// </summary>
    public static IEnumerable<ItemSlot> WaxSlots(IPlayer plr)
    {
        var m = plr?.InventoryManager;
        if (m == null) yield break;
        foreach (var icl in InvClasses)
        {
            var inv = m.GetOwnInventory(icl);
            if (inv == null) continue;
            foreach (var s in inv)
                if (s?.Itemstack?.Collectible?.Code?.ToString() == ItemLHSeal.WaxCode && s.StackSize > 0)
                    yield return s;
        }
    }
}

// Печать: предмет, открывающий диалог скрепления.
public class ItemLHSeal : Item
{
    public const string OwnerKey = "lhsealOwner";
    public const string OwnerNameKey = "lhsealOwnerName";
    public const string WaxCode = "lhinsignia:sealingwax";

    /// <summary>
    /// Only the first event of a use is handled. The default interaction is blocked on both sides,
    /// but the dialog opens only on the client.
    /// </summary>
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
                                             EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        if (!firstEvent) return;
        handling = EnumHandHandling.PreventDefault;
        // Диалог открывается только на клиенте.
        if (api is ICoreClientAPI capi)
            capi.ModLoader.GetModSystem<LHSealSystem>(true)?.OpenDialog(SealDialog.Mode.Seal);
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // The owner name comes from the seal item's own attributes under OwnerNameKey, separate
        // from the lhseal record on sealed papers.
        string who = inSlot?.Itemstack?.Attributes?.GetString(OwnerNameKey);
        dsc.AppendLine(who != null ? Lang.Get("lhinsignia:seal-owner", who) : Lang.Get("lhinsignia:seal-unbound"));
        dsc.AppendLine(Lang.Get("lhinsignia:seal-howto"));
    }
}

// Оттиск на бумаге: описание и, у рашпиля, подсказка.
public class CollectibleBehaviorLHSealMark : CollectibleBehavior
{
    public CollectibleBehaviorLHSealMark(CollectibleObject collObj) : base(collObj) { }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        // Writes only the seal lines and adds the rasp hint when the item with this behaviour is
        // the rasp itself.
        SealMark.Describe(inSlot?.Itemstack, dsc);
        if (SealMark.IsFiler(collObj)) dsc.AppendLine(Lang.Get("lhinsignia:seal-file-howto"));
    }
}
