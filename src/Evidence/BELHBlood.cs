/*
 * Places short-lived blood splat blocks under players who are bleeding, and removes them again. A
 * server tick runs once a second and checks each playing player for an active bleeding
 * damage-over-time effect. For a bleeding player it sets a splat on the first free spot above the
 * floor, at most once every eight seconds. Each splat's block entity holds a wall-clock expiry.
 * LHBloodSystem keeps a per-player queue capped at twelve splats and a global oldest-first list
 * capped at 2500, and every fifth tick a sweep erases expired splats and forgets those already
 * gone.
 */
using LHCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ElbeVan.Evidence;

// сгусток крови: блок на полу под кровоточащим игроком
public class BlockLHBlood : Block
{
    /// <summary>
    /// Players can never place a splat by hand, so only Splash sets them, and breaking one drops
    /// nothing.
    /// </summary>
    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
                                       BlockSelection blockSel, ref string failureCode)
    {
        // вручную пятно не ставится
        failureCode = "__ignore__";
        return false;
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
                                         float dropQuantityMultiplier = 1)
        => Array.Empty<ItemStack>();
}

// срок жизни пятна хранится в блок-сущности
public class BELHBlood : BlockEntity
{
    public const string UntilKey = "lhbloodUntil";
    /// <summary>
    /// Expiry in Unix milliseconds from the system clock, so time keeps running while the world is
    /// unloaded; zero means not yet set.
    /// </summary>
    public long UntilMs;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side != EnumAppSide.Server) return;
        try
        {
            // A new splat has no saved expiry and gets twenty minutes from now, while a loaded one
            // keeps its saved time.
            if (UntilMs <= 0) UntilMs = LHBloodSystem.NowUnix + LHBloodSystem.LifeMs;
            // просроченное пятно снимаем отложенно, после загрузки
            if (UntilMs <= LHBloodSystem.NowUnix)
                api.Event.RegisterCallback(_ =>
                {
                    // Block id 0 clears the spot, and any failure during removal is swallowed.
                    try { Api?.World?.BlockAccessor?.SetBlock(0, Pos); } catch { }
                }, 50);
            else LHBloodSystem.Registered(this);
        }
        catch (Exception e) { api.Logger.Warning("[elbevan] кровь: {0}", e.Message); }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetLong(UntilKey, UntilMs);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        UntilMs = tree.GetLong(UntilKey);
    }
}

public class LHBloodSystem : ModSystem
{
    public const long LifeMs = 20L * 60_000;   // жизнь сгустка: 20 минут
    private const int PerPlayer = 12;
    private const int GlobalMax = 2500;
    private const long DropEveryMs = 8000;     // не чаще одной капли в 8 секунд на игрока
    private static ICoreServerAPI sapi;
    /// <summary>
    /// Shared by Tick and Splash, so only the first problem from either is logged for the whole
    /// session.
    /// </summary>
    private static bool warned;
    /// <summary>
    /// live keeps insertion order for eviction, and liveSet gives fast duplicate checks; both
    /// change together under lock(live).
    /// </summary>
    private static readonly LinkedList<BELHBlood> live = new();   // очередь глобального потолка
    private static readonly HashSet<BELHBlood> liveSet = new();
    private static readonly Dictionary<string, Queue<BELHBlood>> byPlayer = new();
    private static readonly Dictionary<string, long> lastDrop = new();
    private static readonly Random rnd = new();
    /// <summary>
    /// Counts one-second ticks, and every fifth one runs Sweep, so expiry is checked about every
    /// five seconds.
    /// </summary>
    private int tick;

    public static long NowUnix => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        api.Event.RegisterGameTickListener(LHTicks.W("EvidenceBlood:94 Tick", _ => Tick()), 1000, 0);
        // Dropping the throttle time lets a reconnecting player bleed at once.
        api.Event.PlayerDisconnect += p => lastDrop.Remove(p.PlayerUID);
    }

    public static void Registered(BELHBlood be)
    {
        if (be == null) return;
        // The set stops the same block entity from being added twice, whether Initialize or Splash
        // reaches it first.
        lock (live)
            if (liveSet.Add(be)) live.AddLast(be);
    }

    private static void DropFirst()
    {
        // The caller must hold lock(live) and make sure the list is not empty.
        BELHBlood be = live.First.Value;
        live.RemoveFirst();
        liveSet.Remove(be);
        Erase(be);
    }

    private void Tick()
    {
        if (sapi == null) return;
        try
        {
            long now = NowUnix;
            if (++tick % 5 == 0) Sweep(now);
            foreach (IServerPlayer pl in sapi.World.AllOnlinePlayers)
            {
                if (pl?.ConnectionState != EnumClientState.Playing) continue;
                Entity ent = pl.Entity;
                if (ent == null || !ent.Alive || !Bleeding(ent)) continue;
                // Example: a drop at 10 000 ms makes the ticks at 11 000 to 17 000 skip, and the
                // tick at 18 000 drops again.
                if (lastDrop.TryGetValue(pl.PlayerUID, out long last) && now - last < DropEveryMs) continue;
                lastDrop[pl.PlayerUID] = now;
                Splash(pl.PlayerUID, ent);
            }
        }
        catch (Exception e)
        {
            if (!warned)
            {
                warned = true;
                sapi.Logger.Warning("[elbevan] кровь на блоках: {0}", e);
            }
        }
    }

    // кровотечение: активный DoT-эффект кровотечения
    private static bool Bleeding(Entity e)
    {
        EntityBehaviorHealth eh = e.GetBehavior<EntityBehaviorHealth>();
        if (eh == null) return false;
        foreach (DamageOverTimeEffect fx in eh.ActiveDoTEffects)
            if (fx.EffectType == (int)EnumDamageOverTimeEffectType.Bleeding && fx.TicksLeft > 0) return true;
        return false;
    }

    private static void Splash(string uid, Entity e)
    {
        IBlockAccessor ba = sapi.World.BlockAccessor;
        BlockPos at = e.Pos.AsBlockPos;

        // опора: первый непустой блок (не пятно) не ниже двух под игроком; над ней должно быть пусто
        BlockPos slot = null;
        // Checks the player's own block, then one and two below it; a solid block in the player's
        // own space puts the splat one block higher, if that block is free. A splat is no floor.
        for (int down = 0; down <= 2; down++)
        {
            BlockPos floor = at.DownCopy(down);
            Block under = ba.GetBlock(floor);
            if (under == null || under.Id == 0 || under is BlockLHBlood) continue;
            BlockPos above = floor.UpCopy();
            Block over = ba.GetBlock(above);
            if (over?.Id != 0) break;   // над опорой занято — пятна нет
            slot = above;
            break;
        }
        if (slot == null) return;

        // Picks bloodsplat-1, bloodsplat-2 or bloodsplat-3 at random.
        Block mark = sapi.World.GetBlock(new AssetLocation("lhinsignia", "bloodsplat-" + (1 + rnd.Next(3))));
        if (mark == null) return;
        ba.SetBlock(mark.BlockId, slot);
        if (ba.GetBlockEntity(slot) is not BELHBlood be)
        {
            // без блок-сущности у пятна нет срока жизни — убираем его
            if (!warned)
            {
                warned = true;
                sapi.Logger.Warning("[elbevan] кровь: блок-сущность пятна не поднялась — пятно убрано");
            }
            ba.SetBlock(0, slot);
            return;
        }

        // у игрока не больше PerPlayer пятен: старейшие стираются
        Queue<BELHBlood> q = byPlayer.TryGetValue(uid, out Queue<BELHBlood> had) ? had : (byPlayer[uid] = new Queue<BELHBlood>());
        while (q.Count > 0 && !StillThere(q.Peek())) q.Dequeue();
        // Newest splats go at the back, so with thirteen queued the oldest is erased and twelve
        // remain.
        q.Enqueue(be);
        while (q.Count > PerPlayer) Erase(q.Dequeue());

        lock (live)
        {
            // The oldest splats across all players are evicted once the list passes 2500.
            if (liveSet.Add(be)) live.AddLast(be);
            while (live.Count > GlobalMax && live.First != null) DropFirst();
        }
    }

    /// <summary>
    /// A splat counts as present only while its position still holds a BlockLHBlood, so a spot that
    /// was built over or cleared reads as gone.
    /// </summary>
    private static bool StillThere(BELHBlood be)
        => be?.Pos != null && sapi.World.BlockAccessor.GetBlock(be.Pos) is BlockLHBlood;

    private static void Erase(BELHBlood be)
    {
        // Clears the spot only while it still holds blood, so a block placed there since is never
        // removed.
        try { if (StillThere(be)) sapi.World.BlockAccessor.SetBlock(0, be.Pos); } catch { }
    }

    private static void Sweep(long now)
    {
        lock (live)
            for (LinkedListNode<BELHBlood> n = live.First, nn; n != null; n = nn)
            {
                // The next node is saved first because the current node may be removed.
                nn = n.Next;
                BELHBlood be = n.Value;
                // Splats already gone are forgotten without touching the world.
                if (be?.Pos == null || !StillThere(be)) { live.Remove(n); liveSet.Remove(be); continue; }
                // A splat with an unset or future expiry stays.
                if (be.UntilMs <= 0 || be.UntilMs > now) continue;
                Erase(be);
                live.Remove(n);
                liveSet.Remove(be);
            }
    }
}
