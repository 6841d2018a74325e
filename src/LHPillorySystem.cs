/*
 * A server-only guard runs every 500 ms over online, playing, living, stocked players. It
 * teleports each one back to their board's standing spot once they stray more than 0.5 blocks and
 * counts down their term. Remaining time is kept in memory per entity id. It is written to the
 * watched attribute only when the shown minute changes, and the prisoner is released at zero.
 * Death clears both the board and the player's state.
 */
using System.Linq;

using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using LHCore;

namespace ElbeVan;

/// <summary>Серверный надзор за запертыми в колодках: держит на месте, ведет таймер, освобождает по сроку и при смерти.</summary>
public class LHPillorySystem : ModSystem
{
    private ICoreServerAPI sapi;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        api.Event.RegisterGameTickListener(LHCore.LHTicks.W("Pillory:303 Guard", _ => Guard()), 500);
        api.Event.PlayerDeath += (plr, src) =>
        {
            var e = plr?.Entity;
            if (e == null || !BlockStocks.IsStocked(e)) return;
            Vintagestory.API.MathTools.BlockPos bpos;
            // The board is cleared only if it still holds this entity; the player's state is
            // cleared regardless.
            if (Spot(e, out bpos) && sapi.World.BlockAccessor.GetBlockEntity(bpos) is BlockEntityStocks be0 && be0.Holds(e))
            {
                be0.ClearOccupant();
                be0.MarkDirty(true);
            }
            BlockPillory.ClearState(e);
        };
    }

    private static bool Spot(Entity e, out BlockPos pos)
    {
        var wa = e.WatchedAttributes;
        pos = null;
        if (!wa.HasAttribute(BlockPillory.PosX)) return false;
        // The position uses the entity's current dimension.
        pos = new BlockPos(wa.GetInt(BlockPillory.PosX), wa.GetInt(BlockPillory.PosY), wa.GetInt(BlockPillory.PosZ), e.Pos.Dimension);
        return true;
    }

    /// <summary>Доска, что помнит запертого лишь по id сущности, переходит на вернувшегося игрока с тем же id; чужого не занимает.</summary>
    private void Adopt(BlockEntityStocks be, EntityPlayer e)
    {
        // Only a board that knows its occupant by entity id alone, without a uid, is adopted.
        if (!string.IsNullOrEmpty(be.OccupantUid) || be.OccupantId == 0 || e.PlayerUID == null) return;
        var wa = e.WatchedAttributes;
        if (!wa.HasAttribute(BlockPillory.EidKey)) return;
        if (wa.GetLong(BlockPillory.EidKey) != be.OccupantId) return;
        Entity other = sapi.World.GetEntityById(be.OccupantId);
        // A different live entity with that id keeps the board.
        if (other != null && other != e) return;
        be.SetOccupant(e);
        be.MarkDirty(true);
    }

    /// <summary>Доска держит по старому id сущности, которой уже нет, а у игрока метки id нет: игрок остается на месте.</summary>
    private bool LegacyHeld(BlockEntityStocks be, EntityPlayer e) =>
        string.IsNullOrEmpty(be.OccupantUid) && be.OccupantId != 0 && !e.WatchedAttributes.HasAttribute(BlockPillory.EidKey) && sapi.World.GetEntityById(be.OccupantId) == null;

    /// <summary>
    /// Maps entity id to remaining ms and the ElapsedMilliseconds of the last tick. It is not
    /// persisted; a missing entry makes Tick reload the time from the watched attribute.
    /// </summary>
    private readonly Dictionary<long, (long left, long stamp)> timers = new();
    private void Guard()
    {
        if (timers.Count > 0)
        {
            // Keys are copied first so entries of vanished or freed entities can be removed during
            // the loop.
            foreach (var id in new List<long>(timers.Keys))
                if (!(sapi.World.GetEntityById(id) is EntityPlayer ep && BlockStocks.IsStocked(ep))) timers.Remove(id);
        }
        foreach (IServerPlayer plr in sapi.World.AllOnlinePlayers)
        {
            var e = plr?.Entity;
            if (e == null || plr.ConnectionState != EnumClientState.Playing || !e.Alive || !BlockStocks.IsStocked(e) || !Spot(e, out var pos)) continue;
            if (sapi.World.BlockAccessor.GetChunkAtBlockPos(pos) == null) continue; // чанк не загружен: ждем
            var block = sapi.World.BlockAccessor.GetBlock(pos) as BlockPillory;
            var be = sapi.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityStocks;
            if (block != null && be != null) Adopt(be, e);
            // A legacy hold keeps the player in place, but no timer runs for it.
            if (block != null && be != null && !be.Holds(e) && LegacyHeld(be, e))
            {
                var st0 = block.StandPos(pos);
                if (e.Pos.SquareDistanceTo(st0) > .25) e.TeleportTo(st0);
                continue;
            }
            // If the block is gone, is not a pillory, or the board no longer holds the player, the
            // player's state is cleared.
            if (block == null || be == null || !be.Holds(e)) { BlockPillory.ClearState(e); continue; }
            var st = block.StandPos(pos);
            // 0.25 squared means 0.5 blocks.
            if (e.Pos.SquareDistanceTo(st) > .25) e.TeleportTo(st);
            Tick(plr, e, block, be);
        }
    }

    /// <summary>Отсчитывает срок запертого, при смене минуты сообщает остаток, по истечении освобождает.</summary>
    private void Tick(IServerPlayer plr, EntityPlayer e, BlockPillory block, BlockEntityStocks be)
    {
        long now = sapi.World.ElapsedMilliseconds;
        long left;
        long dt = 0;
        if (timers.TryGetValue(e.EntityId, out var tmr))
        {
            // The delta is clamped to 0..5000 ms, so a long stall costs at most 5 s of term.
            dt = System.Math.Clamp(now - tmr.stamp, 0, 5000);
            left = tmr.left - dt;
        }
        else
        {
            // The first tick reads the stored remaining time, defaulting to and capped at
            // MaxMinutes: 15 gives 900000 ms. Its dt stays 0, so the hook is skipped.
            left = e.WatchedAttributes.GetLong(BlockPillory.LeftKey, block.MaxMinutes * 60000L);
            left = System.Math.Min(left, block.MaxMinutes * 60000L);
        }
        if (dt > 0)
        {
            // Exceptions from the subclass hook are logged and swallowed.
            try { block.OnPrisonerTick(plr, e, be, dt); }
            catch (System.Exception ex) { sapi.Logger.Warning("[elbevan] доска {0}: {1}", block.Kind, ex.Message); }
            // The hook may have freed the prisoner, so the timer is dropped and the tick stops.
            if (!be.Holds(e)) { timers.Remove(e.EntityId); return; }
        }
        if (left <= 0)
        {
            timers.Remove(e.EntityId);
            BlockPillory.Release(sapi.World, be, null);
            block.Say(plr, "time-up");
            return;
        }
        // Rounds up: 61000 ms gives 2 minutes, 60000 gives 1.
        int min = (int)((left + 59999) / 60000);
        if (min != be.LeftMin)
        {
            be.LeftMin = min;
            be.MarkDirty(true);
            e.WatchedAttributes.SetLong(BlockPillory.LeftKey, left);
            // On the first tick the stamp is 0, so no "time-left" message is sent then.
            if (tmr.stamp != 0) block.Say(plr, "time-left", min);
        }
        timers[e.EntityId] = (left, now);
    }
}
