/*
 * Blocks putting items into a searched captive by adding Harmony prefixes to
 * InventoryBase.TryMoveItemStack and TryFlipItemStack. A prefix cancels the call with a false
 * result when the destination inventory id starts with "lhloot", or, for a swap, when either side
 * does. Apply installs both prefixes once, and every refused attempt is written to the server
 * audit log.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;

namespace ElbeVan;

/// <summary>
/// Закрывает подброс в обыскиваемого: префиксы на InventoryBase.TryMoveItemStack /
/// TryFlipItemStack запрещают класть предметы в инвентарь добычи и меняться с ним стаками.
/// Каждая попытка пишется в аудит сервера.
/// </summary>
public static class LHLootPatches
{
    /// <summary>
    /// Set by the first Apply call, so later calls return without patching the same methods a
    /// second time.
    /// </summary>
    static bool patched;
    static Harmony harmony;

    public static bool IsLootInv(string invId) => invId != null && invId.StartsWith("lhloot", StringComparison.Ordinal);

    /// <summary>Запрет перекладки предметов в инвентарь пленного.</summary>
    public static bool MoveForbidden(IPlayer by, string[] invIds)
    {
        // Only invIds[1], the destination, is checked, so moving items out of a loot view (loot id
        // at index 0) still goes through.
        if (invIds == null || invIds.Length < 2 || !IsLootInv(invIds[1])) return false;
        Audit(by, "put into", invIds);
        return true;
    }

    /// <summary>Запрет обмена стака с инвентарём пленного (и слот-источник, и цель).</summary>
    public static bool FlipForbidden(IPlayer by, string[] invIds)
    {
        // A swap moves stacks in both directions, so a loot id on either side is refused.
        if (invIds == null || invIds.Length < 2 || (!IsLootInv(invIds[0]) && !IsLootInv(invIds[1]))) return false;
        Audit(by, "swap with", invIds);
        return true;
    }

    static void Audit(IPlayer by, string what, string[] invIds)
    {
        try
        {
            // Only the server writes the audit line; on the client the same refusal happens
            // silently. Any exception is swallowed, so logging cannot change the refusal the
            // caller returns.
            var api = by?.Entity?.Api;
            if (api != null && api.Side == EnumAppSide.Server)
                api.Logger.Audit("[elbevan] {0} tried to {1} a searched captive's inventory ({2} -> {3}) - refused",
                    by.PlayerName, what, invIds[0], invIds[1]);
        }
        catch { }
    }

    public static void Apply(ILogger log)
    {
        if (patched) return;
        patched = true;
        harmony = new Harmony("elbevan.loot");
        Patch(log, "TryMoveItemStack", nameof(MovePre));
        Patch(log, "TryFlipItemStack", nameof(FlipPre));
    }

    static void Patch(ILogger log, string method, string prefix)
    {
        try
        {
            // DeclaredMethod looks only at methods declared on InventoryBase itself; if none is
            // found, a warning is logged and that path stays unpatched.
            var m = AccessTools.DeclaredMethod(typeof(InventoryBase), method);
            if (m == null) { log?.Warning("[elbevan] обыск: метод InventoryBase.{0} не найден — подброс общим каналом не закрыт", method); return; }
            harmony.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(LHLootPatches), prefix)));
        }
        catch (Exception ex) { log?.Warning("[elbevan] патч InventoryBase.{0} не лёг: {1}", method, ex.Message); }
    }

    /// <summary>
    /// Harmony prefix: returning true runs the original method, and returning false skips it with
    /// __result = false. The parameter names player and owningPlayer must match the patched
    /// methods' parameters for Harmony to bind them.
    /// </summary>
    public static bool MovePre(IPlayer player, string[] invIds, ref bool __result)
    {
        if (!MoveForbidden(player, invIds)) return true;
        __result = false; return false;
    }

    public static bool FlipPre(IPlayer owningPlayer, string[] invIds, ref bool __result)
    {
        if (!FlipForbidden(owningPlayer, invIds)) return true;
        __result = false; return false;
    }
}
