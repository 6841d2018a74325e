/*
 * Provides the hood item: right-clicking a stunned player within three blocks hands the work to
 * LHHoodSystem on the server, while the client shows a notice when the target is not stunned.
 * IsStunned judges stun from a knockout flag or from known walk-speed modifier codes.
 */
using System.Text;
using LHCore;
using LHCore.Ui;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace ElbeVan;

/// <summary>
/// Колпак. ПКМ по оглушённому игроку рядом — надеть на него колпак (на сервере, через LHHoodSystem).
/// </summary>
public class ItemLHHood : Item
{
    /// <summary>Коды модификаторов скорости ходьбы, которые означают оглушение.</summary>
    public static readonly string[] StunCodes =
    {
        "lhstun", "lhheadstun", "lhlanceslow",
        "lharrowstun", "lhpinned", "lhknockout"
    };

    /// <summary>Оглушён ли: нокаут или один из модификаторов скорости ходьбы.</summary>
    public static bool IsStunned(Entity e)
    {
        if (e == null) return false;
        // A knockout counts as stunned whatever the walk-speed modifiers are.
        if (LHKeys.IsKnockedOut(e)) return true;
        EntityFloatStats ws = null;
        try
        {
            // If reading the stat throws, the entity is treated as not stunned.
            ws = e.Stats?["walkspeed"];
        }
        catch { return false; }
        if (ws?.ValuesByKey == null) return false;
        // One listed modifier key being present is enough, whatever its value.
        foreach (var code in StunCodes)
            if (ws.ValuesByKey.ContainsKey(code)) return true;
        return false;
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
                                             EntitySelection entitySel, bool firstEvent,
                                             ref EnumHandHandling handling)
    {
        if (!firstEvent) return;
        // Non-player targets and the user itself fall back to the base item behavior.
        if (entitySel?.Entity is not EntityPlayer target || target == byEntity) { base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling); return; }
        handling = EnumHandHandling.PreventDefault;

        // Squared distance compared with 9, so the target must be within three blocks.
        if (target.Pos.SquareDistanceTo(byEntity.Pos) > 3*3) return;
        // An already hooded target is skipped without any notice.
        if (target.WatchedAttributes.GetBool(LHHoodSystem.HoodedKey)) return;

        // This check runs on both sides, and only on the client does the cast yield a client api
        // for the notice.
        if (!IsStunned(target)) { LHNotice.Show(api as ICoreClientAPI, "lhhoodnotstunned", Lang.Get("lhinsignia:hood-notstunned")); return; }
        if (api.Side != EnumAppSide.Server) return;
        var sys = api.ModLoader.GetModSystem<LHHoodSystem>();
        // The server passes target, user and slot to LHHoodSystem; nothing happens if that system
        // is not loaded.
        sys?.PutOn(target, byEntity, slot);
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // Adds the usage hint after the base item info.
        dsc.AppendLine(Lang.Get("lhinsignia:hood-howto"));
    }
}
