/*
 * Server parts of the evidence feature that show on the player entity. LHHotMark keeps each fresh
 * ("hot") evidence kind of a player in a watched tree, with the real-clock time it cools, so every
 * client can see who is hot and with what. LHEvidenceDowned marks a downed player's death as given
 * up (watched lhgaveupUntil, read by the murder check) unless another player's blow kills them.
 */
using System;
using System.Runtime.CompilerServices;
using LHCore;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ElbeVan.Evidence;

/// <summary>
/// Watched tree "lhhot" on a player: evidence kind → wall-clock ms until it cools, with the same
/// hot spans as the evidence marks. Cooled kinds are pruned every 10 s and on join.
/// </summary>
public static class LHHotMark
{
    public const string Tree = "lhhot";
    static readonly string[] Kinds = { EvKind.Blood, EvKind.Chips, EvKind.Stench };

    public static void StartServer(ICoreServerAPI api)
    {
        api.Event.PlayerNowPlaying += p => Prune(p?.Entity);
        api.Event.RegisterGameTickListener(LHTicks.W("HotMark Prune", _ =>
        {
            foreach (IServerPlayer p in api.World.AllOnlinePlayers) Prune(p?.Entity);
        }), 10000);
    }

    /// <summary>The player is hot with this kind until its span runs out; a later mark extends it.</summary>
    public static void Mark(IServerPlayer player, string kind)
    {
        Entity e = player?.Entity;
        if (e?.WatchedAttributes == null || string.IsNullOrEmpty(kind)) return;
        long until = LHEvidenceSystem.NowMs + LHEvidenceSystem.HotSpanMs(new EvMark { Kind = kind });
        ITreeAttribute t = e.WatchedAttributes.GetTreeAttribute(Tree);
        if (t == null)
        {
            t = new TreeAttribute();
            e.WatchedAttributes[Tree] = t;
        }
        t.SetLong(kind, Math.Max(until, t.GetLong(kind)));
        e.WatchedAttributes.MarkPathDirty(Tree);
    }

    static void Prune(Entity e)
    {
        ITreeAttribute t = e?.WatchedAttributes?.GetTreeAttribute(Tree);
        if (t == null) return;
        long now = LHEvidenceSystem.NowMs;
        bool changed = false, left = false;
        foreach (string k in Kinds)
        {
            if (!t.HasAttribute(k)) continue;
            if (t.GetLong(k) > now) { left = true; continue; }
            t.RemoveAttribute(k);
            changed = true;
        }
        if (!left) e.WatchedAttributes.RemoveAttribute(Tree);
        if (changed || !left) e.WatchedAttributes.MarkPathDirty(Tree);
    }
}

/// <summary>
/// Ties the Downed mod's watched "downed" state to the murder check. While a player is downed,
/// lhgaveupUntil is kept a little ahead of the clock, so a death from giving up (or bleeding out)
/// leaves no murder evidence. A blow from another player clears it first, so the player who
/// finishes a downed victim off is still found out.
/// </summary>
public static class LHEvidenceDowned
{
    public const string GaveUpKey = "lhgaveupUntil";
    const string DownedKey = "downed";
    /// <summary>How far ahead the mark is kept; the 500 ms tick renews it when under half is left.</summary>
    const long AheadMs = 2000;
    static readonly ConditionalWeakTable<Entity, object> hooked = new ConditionalWeakTable<Entity, object>();

    public static void Apply(ICoreServerAPI api)
    {
        api.Event.PlayerNowPlaying += p => Hook(p?.Entity);
        api.Event.PlayerRespawn += p => Hook(p?.Entity);
        api.Event.RegisterGameTickListener(LHTicks.W("EvidenceDowned Tick", _ =>
        {
            foreach (IServerPlayer p in api.World.AllOnlinePlayers) Refresh(p?.Entity);
        }), 500);
    }

    static void Hook(EntityPlayer e)
    {
        if (e == null || hooked.TryGetValue(e, out _)) return;
        var health = e.GetBehavior<EntityBehaviorHealth>();
        if (health == null) return;
        hooked.Add(e, new object());
        Refresh(e);
        health.onDamaged += (dmg, src) =>
        {
            // Runs before the death the blow may cause, so the murder check sees it cleared.
            if (dmg > 0 && src?.Type != EnumDamageType.Heal && src?.GetCauseEntity() is EntityPlayer by && by != e)
                e.WatchedAttributes.RemoveAttribute(GaveUpKey);
            return dmg;
        };
    }

    static void Refresh(Entity e)
    {
        var wa = e?.WatchedAttributes;
        if (wa == null) return;
        long now = LHEvidenceSystem.NowMs;
        if (wa.GetBool(DownedKey, false))
        {
            if (wa.GetLong(GaveUpKey) - now < AheadMs / 2) wa.SetLong(GaveUpKey, now + AheadMs);
        }
        else if (wa.HasAttribute(GaveUpKey)) wa.RemoveAttribute(GaveUpKey);
    }
}
