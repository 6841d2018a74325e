/*
 * Implements a pillory board whose "lhboard" block attributes set its kind, animation, message
 * prefix, standing offset, rope rule and term range. On the client, using an empty board checks
 * for a lockable prisoner nearby and opens a dialog for the term, which TryLock takes; LockIn then
 * writes the locked state into the victim's watched attributes and the block entity and teleports
 * the victim into place. Using an occupied board while holding a fitting key starts a timed hold.
 * When the hold completes, the server's Stop handler calls Release, which clears both the board
 * and the victim. The attribute keys declared here are also read back by the server guard system
 * to hold and time the prisoner.
 */
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace ElbeVan;

public class BlockPillory : Block
{
    /// <summary>
    /// LockIn writes these watched attribute keys and ClearState removes them. The guard system
    /// reads the position and term keys through them too.
    /// </summary>
    public const string KindKey = "lhstocksKind";
    public const string AnimKey = "lhstocksAnim";
    public const string YawKey = "lhpilloryYaw";
    public const string PosX = "lhstocksX";
    public const string PosY = "lhstocksY";
    public const string PosZ = "lhstocksZ";
    public const string LeftKey = "lhstocksLeftMs";
    public const string EidKey = "lhstocksEid";
    /// <summary>
    /// Hold time for unlocking with a key. Step ends the use at this value, and Stop accepts
    /// anything from 0.05 s below it. The client also waits this long after an unlock before it
    /// will open the lock dialog again.
    /// </summary>
    public const float UnlockSeconds = 1.5f;

    /// <summary>
    /// These are the defaults for a plain pillory. msg prefixes every lang key, so "needprisoner"
    /// becomes "lhinsignia:pillory-needprisoner".
    /// </summary>
    protected string kind = "pillory", anim = "lhpillory", msg = "pillory";
    /// <summary>Отступ места стояния назад от середины блока, против лицевой стороны (в блоках).</summary>
    protected double behind = .125;
    /// <summary>Высота места стояния над блоком, в блоках.</summary>
    protected double standY = 1.0;
    /// <summary>Брать только связанных, скованных без веревки не брать.</summary>
    protected bool needRope;
    public string Kind => kind;
    public string Msg => msg;

    /// <summary>Пределы срока запора в минутах.</summary>
    public int MinMinutes = LHTermSystem.BoardMinMinutes, MaxMinutes = LHTermSystem.BoardMaxMinutes;
    /// <summary>
    /// Each override falls back to the current field value when it is absent, and nothing changes
    /// without an "lhboard" object.
    /// </summary>
    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        var a = Attributes?["lhboard"];
        if (a == null || !a.Exists) return;
        kind = a["kind"].AsString(kind);
        anim = a["anim"].AsString(anim);
        msg = a["msg"].AsString(msg);
        behind = a["behind"].AsDouble(behind);
        standY = a["standY"].AsDouble(standY);
        needRope = a["needRope"].AsBool(needRope);
        MinMinutes = a["minMinutes"].AsInt(MinMinutes);
        // MaxMinutes is never below MinMinutes: with minMinutes 10 and maxMinutes 5 the range
        // becomes 10..10.
        MaxMinutes = System.Math.Max(MinMinutes, a["maxMinutes"].AsInt(MaxMinutes));
    }

    /// <summary>
    /// Yields null when there is no block entity or it is of another type; the handlers below bail
    /// out in that case.
    /// </summary>
    public virtual BlockEntityStocks BE(IWorldAccessor world, BlockPos pos) => world.BlockAccessor.GetBlockEntity(pos) as BlockEntityStocks;

    /// <summary>Открывает на клиенте диалог выбора срока запора.</summary>
    protected virtual void OpenLockDialog(IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
    {
        // Passes the position, the message prefix and the term range to the dialog; nothing
        // happens if that mod system is absent.
        world.Api.ModLoader.GetModSystem<LHTermSystem>(true)?.OpenBoardDialog(pos.Copy(), msg, MinMinutes, MaxMinutes);
    }

    /// <summary>Действие на занятую доску без ключа; true, если обработал.</summary>
    protected virtual bool OnOccupiedUse(IWorldAccessor world, IPlayer byPlayer, BlockEntityStocks be, EntityPlayer occ) => false;

    /// <summary>Тик запертого; dtMs — время с прошлого тика.</summary>
    public virtual void OnPrisonerTick(IServerPlayer plr, EntityPlayer e, BlockEntityStocks be, long dtMs) { }

    /// <summary>Вызывается после запирания жертвы.</summary>
    protected virtual void OnLocked(BlockEntityStocks be, EntityPlayer victim, IPlayer by) { }

    /// <summary>
    /// Uses the player's language code, or "en" when the player is not a server player, under key
    /// "lhinsignia:" + msg + "-" + key.
    /// </summary>
    private string L(IPlayer p, string key, params object[] args) => Lang.GetL((p as IServerPlayer)?.LanguageCode ?? "en", "lhinsignia:" + msg + "-" + key, args);
    internal void Say(IPlayer p, string key, params object[] args) => LHNotice.SendText(p as IServerPlayer, "lhboard", L(p, key, args));

    /// <summary>
    /// An entity counts as boarded only while it is stocked and also carries PosX, which LockIn
    /// sets and ClearState removes.
    /// </summary>
    public static bool IsBoarded(Entity e) => BlockStocks.IsStocked(e) && e.WatchedAttributes.HasAttribute(PosX);
    public static bool IsPilloried(Entity e) => IsBoarded(e);

    /// <summary>Направление лицевой стороны блока.</summary>
    Vec3f Front => (BlockFacing.FromCode(Variant["side"]) ?? BlockFacing.NORTH).Normalf;

    /// <summary>Место, где стоит запертый: позади середины блока, над ним на standY.</summary>
    public Vec3d StandPos(BlockPos pos) => new(pos.X + .5 - Front.X * behind, pos.Y + standY + .01, pos.Z + .5 - Front.Z * behind);
    /// <summary>Поворот запертого лицом к лицевой стороне.</summary>
    public float FaceYaw => (float)System.Math.Atan2(Front.X, Front.Z);

    /// <summary>
    /// Accepts any shackle key regardless of its lock; KeyFits does the matching.
    /// </summary>
    private static bool HoldsKey(IPlayer p) => p?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible is ItemLHShackleKey;

    /// <summary>Время последнего отпирания на клиенте: тот же клик не откроет диалог.</summary>
    static long cliLastUnlockMs;
    /// <summary>Ключ в руке подходит к замку кандалов жертвы; если замка нет, подходит любой ключ.</summary>
    private static bool KeyFits(EntityPlayer occ, IPlayer byPlayer)
    {
        // Only the stack in the active hotbar slot is checked, unlike HasKeyFor.
        var held = byPlayer?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
        if (held?.Collectible is not ItemLHShackleKey) return false;
        // The required lock is read only while the occupant is shackled, so a missing or
        // unshackled occupant, or an empty lock id, accepts any key.
        string need = occ != null && LHShackleSystem.IsShackled(occ) ? occ.WatchedAttributes.GetString(LHShackleSystem.LockAttr) : null;
        if (string.IsNullOrEmpty(need)) return true;
        return ItemLHShackles.LockOf(held) == need;
    }
    /// <summary>
    /// Search radius in blocks for the nearest prisoner, compared squared (25) against squared
    /// distances.
    /// </summary>
    public const double PrisonerRange = 5;
    /// <summary>Дальность поиска того, кого запирающий ведет на привязи.</summary>
    public const double LeashedPrisonerRange = 9;
    /// <summary>Может ли by запереть e: только тот, кто его ведет, к кому он привязан, или у кого ключ от его кандалов. Не всякий чувак на улице.</summary>
    public static bool MayLock(Entity by, EntityPlayer e)
    {
        if (by == null || e == null) return false;
        long leash = LHBindSystem.LeashedBy(e);
        // A leash decides alone: if anyone else holds the leash, neither a rope bind nor a key
        // lets by lock this player.
        if (leash != 0) return leash == by.EntityId;
        string byUid = (by as EntityPlayer)?.PlayerUID;
        if (byUid != null && LHBindSystem.IsBound(e) && LHBindSystem.BoundBy(e) == byUid) return true;
        if (LHShackleSystem.IsShackled(e))
        {
            string lockId = e.WatchedAttributes.GetString("lhshackleLock");
            // Only a shackle with a non-empty lock id can be claimed by key.
            if (!string.IsNullOrEmpty(lockId) && HasKeyFor((by as EntityPlayer)?.Player, lockId)) return true;
        }
        return false;
    }

    /// <summary>Есть ли у игрока на поясе или в рюкзаке ключ от этого замка.</summary>
    private static bool HasKeyFor(IPlayer p, string lockId)
    {
        var inv = p?.InventoryManager;
        if (inv == null) return false;
        foreach (var name in new[] { "hotbar", "backpack" })
        {
            IInventory own = null;
            // Any exception from the lookup is swallowed and that inventory is skipped like a
            // missing one.
            try { own = inv.GetOwnInventory(name); }
            catch { }
            if (own == null) continue;
            foreach (ItemSlot slot in own)
            {
                if (slot?.Itemstack?.Collectible is ItemLHShackleKey && ItemLHShackles.LockOf(slot.Itemstack) == lockId) return true;
            }
        }
        return false;
    }


    /// <summary>Ищет связанного или скованного игрока рядом: сперва того, кого запирающий ведет на привязи, затем ближайшего, кого он вправе запереть.</summary>
    public static EntityPlayer FindPrisoner(IWorldAccessor world, BlockPos pos, Entity locker, bool ropeOnly = false)
    {
        EntityPlayer best = null;
        double bestD = PrisonerRange * PrisonerRange;
        var here = pos.ToVec3d().Add(.5, 0, .5);
        // The first pass runs only when a locker is given. It returns the first qualifying player
        // leashed by that locker within 9 blocks, in list order rather than by distance.
        if (locker != null)
        {
            foreach (var p in world.AllOnlinePlayers)
            {
                var e = p?.Entity;
                if (e == null || !e.Alive || e == locker || BlockStocks.IsStocked(e) || LHBindSystem.LeashedBy(e) != locker.EntityId) continue;
                var sp = p as IServerPlayer;
                if (sp != null && sp.ConnectionState != EnumClientState.Playing) continue;
                // A candidate must be rope-bound, or shackled when ropeOnly is false, so needRope
                // boards skip prisoners who are only shackled.
                if (!LHBindSystem.IsBound(e) && (ropeOnly || !LHShackleSystem.IsShackled(e))) continue;
                if (e.Pos.SquareDistanceTo(here) > LeashedPrisonerRange * LeashedPrisonerRange) continue;
                return e;
            }
        }
        // The second pass picks the nearest qualifying player within 5 blocks. With a locker it
        // also requires MayLock; with a null locker, anyone bound or shackled qualifies.
        foreach (var p in world.AllOnlinePlayers)
        {
            var e = p?.Entity;
            if (e == null || !e.Alive || e == locker || BlockStocks.IsStocked(e)) continue;
            var sp = p as IServerPlayer;
            if (sp != null && sp.ConnectionState != EnumClientState.Playing) continue;
            if (!LHBindSystem.IsBound(e) && (ropeOnly || !LHShackleSystem.IsShackled(e))) continue;
            if (locker != null && !MayLock(locker, e)) continue;
            double d = e.Pos.SquareDistanceTo(here);
            // Only a strictly greater distance is skipped, so on equal distance the later player
            // in the list wins.
            if (d > bestD) continue;
            bestD = d;
            best = e;
        }
        return best;
    }

    /// <summary>Запирает по данным диалога с клиента.</summary>
    public void TryLock(BlockEntityStocks be, IServerPlayer by, int minutes)
    {
        // The prisoner is searched again at lock time under the same rules. Someone who moved away
        // or was freed while the dialog was open gets "needprisoner" instead.
        var victim = FindPrisoner(be.Api.World, be.Pos, by?.Entity, needRope);
        if (victim == null) { Say(by, "needprisoner"); return; }
        LockIn(be, victim, by, minutes);
    }

    public void LockIn(BlockEntityStocks be, EntityPlayer victim, IPlayer by, int minutes)
    {
        // Any leash on the victim is ended before the locked state is written.
        victim.Api.ModLoader.GetModSystem<LHBindSystem>(true)?.StopLeashOfVictim(victim);
        var wa = victim.WatchedAttributes;
        wa.SetBool("lhstocks", true);
        wa.SetString(KindKey, kind);
        wa.SetString(AnimKey, anim);
        wa.SetFloat(YawKey, FaceYaw);
        wa.SetInt(PosX, be.Pos.X);
        wa.SetInt(PosY, be.Pos.Y);
        wa.SetInt(PosZ, be.Pos.Z);
        // Copies the current shackle lock id into the stocks state; ClearState removes it again.
        wa.SetString("lhstocksLock", wa.GetString("lhshackleLock"));
        // A walkspeed modifier of -1 under the "lhstocks" key stops walking; ClearState removes
        // that same key.
        victim.Stats?.Set("walkspeed", "lhstocks", -1f, false);
        // The term is stored in milliseconds: 10 minutes gives 600000.
        wa.SetLong(LeftKey, minutes * 60000L);
        // The guard system's Adopt compares this stored entity id to re-attach a board that knows
        // its occupant only by id.
        wa.SetLong(EidKey, victim.EntityId);
        be.SetOccupant(victim);
        be.LeftMin = minutes;
        // Subclass hook, run after the board holds the victim and before the dirty mark syncs it.
        OnLocked(be, victim, by);
        be.MarkDirty(true);
        victim.TeleportTo(StandPos(be.Pos));
        Say(victim.Player, "locked-victim", minutes);
        Say(by, "locked-binder", minutes);
        // The locker's name is logged as null when by is null.
        victim.World.Logger.Audit("{0} locked {1} in {2} at {3} for {4} min", by != null ? by.PlayerName : null, victim.Player?.PlayerName, kind, be.Pos, minutes);
        victim.World.PlaySoundAt(new AssetLocation("game:sounds/effect/latch"), victim, null, true, 32, 1f);
    }

    /// <summary>Освобождает запертого и снимает с него состояние колодки.</summary>
    public static void Release(IWorldAccessor world, BlockEntityStocks be, IPlayer by)
    {
        // The occupant is read before clearing, because afterwards the board no longer knows who
        // it held.
        var occ = be.Occupant(world);
        be.ClearOccupant();
        be.LeftMin = 0;
        be.MarkDirty(true);
        // An empty board is still reset and synced, but no messages are sent.
        if (occ == null) { return; }
        ClearState(occ);
        (world.BlockAccessor.GetBlock(be.Pos) as BlockPillory)?.Say(occ.Player, "free-victim");
        // Messages go out only while the block at the position is still a pillory; by may be null
        // for a timed release.
        if (world.BlockAccessor.GetBlock(be.Pos) is not BlockPillory b) return;
        b.Say(by, "free-binder");
    }

    public static void ClearState(Entity e)
    {
        var wa = e.WatchedAttributes;
        wa.SetBool("lhstocks", false);
        // Works on any entity: keys that are not present are simply removed with no effect.
        foreach (var a in new[] { "lhstocksPos", "lhstocksLock", KindKey, AnimKey, YawKey, PosX, PosY, PosZ, LeftKey, EidKey })
        {
            wa.RemoveAttribute(a);
        }
        e.Stats?.Remove("walkspeed", "lhstocks");
    }

    /// <summary>Заперт ли игрок в колодке на этом месте.</summary>
    public static bool SameSpot(Entity e, BlockPos pos)
    {
        var wa = e.WatchedAttributes;
        // Compares only x, y and z, not dimension.
        return wa.HasAttribute(PosX) && wa.GetInt(PosX) == pos.X && wa.GetInt(PosY) == pos.Y && wa.GetInt(PosZ) == pos.Z;
    }

    /// <summary>Пустая доска: диалог запирания; занятая: отпирание подходящим ключом.</summary>
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // Without a block entity this returns true, and Step then ends the use on its first call.
        var be = BE(world, blockSel.Position);
        if (be == null) return true;
        bool key = HoldsKey(byPlayer);
        if (world.Side == EnumAppSide.Client)
        {
            if (be.Occupied)
            {
                // On the client, a wrong key stops the use at once, a fitting key starts the hold
                // overlay, and no key leaves the decision to the server.
                if (key && !KeyFits(be.Occupant(world), byPlayer)) return false;
                if (key) LHCore.LHOverlay.Hold = .01f;
                return true;
            }
            // On an empty board, holding a key or being within 1500 ms of a completed unlock
            // blocks the dialog, so the click that freed a prisoner does not reopen it.
            if (key || world.ElapsedMilliseconds - cliLastUnlockMs < (long)(UnlockSeconds * 1000)) return false;
            // Runs the same prisoner search on the client so the notice can be shown without
            // opening the dialog.
            if (FindPrisoner(world, blockSel.Position, byPlayer?.Entity, needRope) == null) { LHNotice.Show(world.Api as Vintagestory.API.Client.ICoreClientAPI, "lhboard", Lang.Get("lhinsignia:" + msg + "-needprisoner")); return false; }
            OpenLockDialog(world, byPlayer, be.Pos);
            return false;
        }
        if (!be.Occupied) return false;
        var occ = be.Occupant(world);
        // If the recorded occupant is no longer stocked or is stocked elsewhere, the stale board
        // is cleared and the use ends.
        if (occ != null && (!BlockStocks.IsStocked(occ) || !SameSpot(occ, blockSel.Position)))
        {
            be.ClearOccupant();
            be.LeftMin = 0;
            be.MarkDirty(true);
            return false;
        }
        // Without a key, a subclass may handle the use; "needtool" is sent only if it declines.
        if (!key && OnOccupiedUse(world, byPlayer, be, occ)) return false;
        if (!key) { Say(byPlayer, "needtool"); return false; }
        if (!KeyFits(occ, byPlayer)) { Say(byPlayer, "wrongkey"); return false; }
        world.PlaySoundAt(new AssetLocation("game:sounds/effect/latch"), blockSel.Position, 0, byPlayer, true, 12, .5f);
        // Returning true keeps the use going so Step and Stop run.
        return true;
    }

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        var be = BE(world, blockSel.Position);
        if (be == null || !be.Occupied || !HoldsKey(byPlayer)) return false;
        // Progress is seconds over 1.5, capped at 1: 0.75 s shows 0.5.
        if (world.Side == EnumAppSide.Client) LHCore.LHOverlay.Hold = System.Math.Min(1f, secondsUsed / UnlockSeconds);
        // Returning false at 1.5 s ends the use, which leads to Stop.
        return secondsUsed < UnlockSeconds;
    }
    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.Side == EnumAppSide.Client)
        {
            LHCore.LHOverlay.Hold = 0;
            // A hold of at least 1.45 s records the time that Start checks before opening the
            // dialog.
            if (secondsUsed >= UnlockSeconds - .05f) cliLastUnlockMs = world.ElapsedMilliseconds;
            return;
        }
        // The server repeats the key, board and fit checks, since any of them may have changed
        // during the hold.
        if (secondsUsed < UnlockSeconds - .05f || !HoldsKey(byPlayer)) return;
        var be = BE(world, blockSel.Position);
        if (be == null || !be.Occupied) return;
        if (!KeyFits(be.Occupant(world), byPlayer)) { Say(byPlayer, "wrongkey"); return; }
        Release(world, be, byPlayer);
        world.PlaySoundAt(new AssetLocation("game:sounds/effect/latch"), be.Pos, 0, null, true, 16, 1f);
    }
    public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
    {
        // Clears the progress overlay; returning true lets the cancel proceed.
        if (world.Side == EnumAppSide.Client) LHCore.LHOverlay.Hold = 0;
        return true;
    }

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        var info = base.GetPlacedBlockInfo(world, pos, forPlayer);
        var be = BE(world, pos);
        // Remaining minutes appear only while the board is occupied and LeftMin is positive.
        if (be != null && be.Occupied && be.LeftMin > 0) info += Lang.Get("lhinsignia:board-info-left", be.LeftMin) + "\n";
        return info;
    }

    /// <summary>При поломке занятой доски запертый освобождается.</summary>
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        // Release runs on the server before base removal, so the block is still a pillory and both
        // messages are sent.
        if (world.Side == EnumAppSide.Server)
        {
            var be = BE(world, pos);
            if (be != null && be.Occupied)
            {
                Release(world, be, byPlayer);
            }
        }
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}
