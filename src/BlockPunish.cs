/*
 * A multiblock punishment board whose sentence settings, shape and facing come from the block's
 * "lhboard" and "lhboxes" attributes and its "side" variant. Box coordinates are read in
 * sixteenths, rotated by the side, then cut to the height band of each block in the structure.
 * Locking a victim clears their entries in three dictionaries keyed by entity id. The server
 * prisoner tick then uses these to switch poses and add hunger once a minute. Feeding through the
 * bars records a time that skips the next hunger step. Exec sentences skip hunger and feeding and
 * carry a strike count instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Vintagestory.GameContent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using LHCore.Ui;

namespace ElbeVan;

/// <summary>A punishment board that holds a victim under a sentence. A hunger sentence starves the victim over
///  time, and others can feed them through the bars. An exec sentence holds them for execution.</summary>
public class BlockPunish : BlockPillory, IMultiBlockColSelBoxes
{
    public bool IsExec => Penalty == "exec";

    /// <summary>
    /// These defaults stay in effect unless the "lhboard" attribute overrides them in OnLoaded.
    /// </summary>
    public string Penalty = "hunger", Charter;
    public int RateMin = 5, RateMax = 50, RateStep = 5, RateDefault = 25;
    public int Strikes = 3, HpMax = 4, WalkMax = 30;
    public int DaysMin = 1, DaysMax = 180, DaysDefault = 3;

    Cuboidf[] col = Array.Empty<Cuboidf>(), sel = { new Cuboidf(0, 0, 0, 1, 1, 1) };

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        var l = Attributes?["lhboard"];
        if (l != null && l.Exists)
        {
            Penalty = l["penalty"].AsString(Penalty);
            Charter = l["charter"].AsString(null);
            RateMin = l["rateMin"].AsInt(RateMin); RateMax = l["rateMax"].AsInt(RateMax);
            // The step is kept at 1 or more.
            RateStep = Math.Max(1, l["rateStep"].AsInt(RateStep)); RateDefault = l["rateDefault"].AsInt(RateDefault);
            Strikes = l["strikes"].AsInt(Strikes); HpMax = l["hpMax"].AsInt(HpMax); WalkMax = l["walkMax"].AsInt(WalkMax);
            // Example: daysMin 0, daysMax 0, daysDefault 5 gives DaysMin 1, DaysMax 1, and then
            // DaysDefault 1.
            DaysMin = Math.Max(1, l["daysMin"].AsInt(DaysMin)); DaysMax = Math.Max(DaysMin, l["daysMax"].AsInt(DaysMax));
            DaysDefault = GameMath.Clamp(l["daysDefault"].AsInt(DaysDefault), DaysMin, DaysMax);
        }
        // rotY must be set before Boxes runs, because Boxes rotates every box by it. An unknown
        // side is treated as north.
        rotY = Variant["side"] switch { "north" => 0, "east" => 270, "south" => 180, "west" => 90, _ => 0 };
        var bx = Attributes?["lhboxes"];
        if (bx != null && bx.Exists)
        {
            // A missing array keeps the current boxes. An array whose entries are all malformed
            // gives an empty array, not the fallback.
            col = Boxes(bx["collision"]) ?? col;
            sel = Boxes(bx["selection"]) ?? sel;
        }
    }
    Cuboidf[] Boxes(JsonObject arr)
    {
        if (arr == null || !arr.Exists) return null;
        var rot = new List<Cuboidf>();
        var o = new Vec3d(0.5, 0.5, 0.5);
        foreach (var b in arr.AsArray())
        {
            var g = b.AsArray<float>(null, "game");
            if (g == null || g.Length != 6) continue;
            // Example: [0,0,4,16,24,12] becomes 0,0,0.25 to 1,1.5,0.75, which is then rotated
            // about the block center.
            rot.Add(new Cuboidf(g[0] / 16f, g[1] / 16f, g[2] / 16f, g[3] / 16f, g[4] / 16f, g[5] / 16f).RotatedCopy(0, rotY, 0, o));
        }
        return rot.ToArray();
    }
    /// <summary>
    /// Shifts every box down by dy, drops boxes that don't overlap 0..1 in Y, and clamps the rest
    /// to that range. Example: a box spanning 0..1.5 with dy 1 becomes -1..0.5 and is kept as
    /// 0..0.5.
    /// </summary>
    static Cuboidf[] Cut(Cuboidf[] boxes, int dy)
    {
        var r = new List<Cuboidf>();
        foreach (var orig in boxes)
        {
            var c = orig.Clone();
            c.Y1 -= dy; c.Y2 -= dy;
            if (c.Y2 <= 0 || c.Y1 >= 1) continue;
            c.Y1 = Math.Max(0, c.Y1); c.Y2 = Math.Min(1, c.Y2);
            r.Add(c);
        }
        return r.ToArray();
    }
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => Cut(sel, 0);
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => Cut(col, 0);
    public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => Cut(col, 0);

    // the other parts of the multiblock use the same boxes, shifted by their offset and cut to their own block;
    // a selection slice that comes out empty falls back to a central column
    public Cuboidf[] MBGetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset)
    {
        var r = Cut(sel, -offset.Y);
        // The fallback is a central column from 0.3 to 0.7, so the part can still be selected.
        return r.Length == 0 ? new[] { new Cuboidf(0.3f, 0, 0.3f, 0.7f, 1, 0.7f) } : r;
    }
    public Cuboidf[] MBGetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset) => Cut(col, -offset.Y);

    /// <summary>Checks the given position and up to two blocks below it. Returns the first stocks entity whose
    ///  block is a punishment board.</summary>
    public override BlockEntityStocks BE(IWorldAccessor world, BlockPos pos)
    {
        // Looks at pos, then one block below, then two below, so a call from an upper part of the
        // structure still finds the board's entity.
        for (int i = 0; i <= 2; i++)
        {
            var p = i == 0 ? pos : pos.DownCopy(i);
            if (world.BlockAccessor.GetBlockEntity(p) is BlockEntityStocks e && world.BlockAccessor.GetBlock(p) is BlockPunish) return e;
        }
        return null;
    }

    /// <summary>Places the "side" variant that faces the placing player.</summary>
    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        var pp = byPlayer.Entity.Pos;
        // Picks the horizontal axis on which the player is farther from the block center, and z
        // wins a tie. Example: dx 2, dz -3 gives |dz| ≥ |dx| and dz < 0, so NORTH.
        double dx = pp.X - (blockSel.Position.X + 0.5), dz = pp.Z - (blockSel.Position.Z + 0.5);
        var f = Math.Abs(dz) >= Math.Abs(dx) ? dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH : dx > 0 ? BlockFacing.EAST : BlockFacing.WEST;
        // Falls back to this block if the variant doesn't exist.
        Block b = world.GetBlock(CodeWithVariant("side", f.Code)) ?? this;
        if (!b.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
        return b.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
    }
    /// <summary>
    /// Always gives the north variant, so the item is the same whatever way the board faces.
    /// </summary>
    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) =>
        new ItemStack(world.GetBlock(CodeWithVariant("side", "north")) ?? this, 1);
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) =>
        new[] { new ItemStack(world.GetBlock(CodeWithVariant("side", "north")) ?? this, 1) };

    float rotY;
    public const string SitAnim = "lhcage-sit", GripAnim = "lhcage-grip";
    /// <summary>
    /// acc holds each victim's milliseconds not yet used for a hunger step. fed holds the world
    /// time of their last feeding.
    /// </summary>
    readonly Dictionary<long, long> acc = new Dictionary<long, long>(), fed = new Dictionary<long, long>();
    readonly Dictionary<long, bool> sneak = new Dictionary<long, bool>();

    /// <summary>Shows a notice if the binder lacks the required charter. Otherwise opens the sentence dialog.</summary>
    protected override void OpenLockDialog(IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
    {
        var capi = world.Api as ICoreClientAPI;
        // A charter is checked only when one is configured.
        if (Charter != null && !LHPunishSystem.HasCharter(byPlayer, Charter))
        {
            LHNotice.Show(capi, "lhboard", Lang.Get("lhinsignia:" + msg + "-needcharter"));
            return;
        }
        world.Api.ModLoader.GetModSystem<LHPunishSystem>(true)?.OpenSentence(pos.Copy(), this);
    }

    protected override void OnLocked(BlockEntityStocks be, EntityPlayer victim, IPlayer by)
    {
        // An exec sentence starts with the configured strike count.
        if (IsExec) be.Strikes = Strikes;
        long id = victim.EntityId;
        // Clearing these entries makes a new sentence start a fresh minute with no feeding on
        // record.
        fed.Remove(id); acc.Remove(id);
        // the dictionaries are keyed by entity id; drop anything whose entity is gone
        var w = victim.World;
        // The dictionaries are handled through the non-generic IDictionary so they can be walked
        // the same way. Their keys come back as boxed longs and are cast back.
        foreach (var d in new IDictionary[] { acc, fed, sneak })
        {
            var dead = new List<object>();
            foreach (var k in d.Keys) if (w.GetEntityById((long)k) == null) dead.Add(k);
            foreach (var k in dead) d.Remove(k);
        }
    }

    /// <summary>Runs for non-exec sentences only. Each new sneak switches the victim between sit and grip. Once a
    ///  minute, the victim's hunger grows, unless they were fed within the last minute.</summary>
    public override void OnPrisonerTick(IServerPlayer plr, EntityPlayer e, BlockEntityStocks be, long dtMs)
    {
        if (IsExec) return;
        var wa = e.WatchedAttributes;
        // each new crouch (not a held one) swaps the grip: sitting back down, reaching up, sitting back down...
        bool sneaking = e.ServerControls?.Sneak ?? false;
        // Stores the current sneak state, so the next tick can tell a new press from one that is
        // held.
        sneak.TryGetValue(e.EntityId, out var wasSneaking); sneak[e.EntityId] = sneaking;
        // Switches the pose only when anim equals SitAnim.
        if (sneaking && !wasSneaking && anim == SitAnim) wa.SetString(AnimKey, wa.GetString(AnimKey) == GripAnim ? SitAnim : GripAnim);

        // Example: 59000 stored plus a 2000 ms tick gives 61000. 1000 is carried over and one
        // hunger step runs.
        long t = (acc.TryGetValue(e.EntityId, out long a) ? a : 0) + dtMs;
        if (t < 60000) { acc[e.EntityId] = t; return; }
        acc[e.EntityId] = t - 60000;
        long now = e.World.ElapsedMilliseconds;
        // A feeding less than 60000 ms ago skips this step. The accumulator has already been
        // reduced, so the next check comes a minute later.
        if (fed.TryGetValue(e.EntityId, out long f) && now - f < 60000) { Say(plr, "fed-minute"); return; }
        var sys = e.Api.ModLoader.GetModSystem<LHPunishSystem>(true);
        // The starve message is sent only when AddHunger returns more than 0.5. If the system is
        // missing, the result counts as 0 and nothing is sent.
        if ((sys?.AddHunger(e, be.RateA, be.Days) ?? 0) > 0.5f) Say(plr, "starve", (int)Math.Round(sys.SatLoss(e)));
    }

    protected override bool OnOccupiedUse(IWorldAccessor world, IPlayer byPlayer, BlockEntityStocks be, EntityPlayer occ)
    {
        // Exec boards and empty boards leave the use to the base handling.
        if (IsExec || occ == null) return false;
        var slot = byPlayer?.InventoryManager?.ActiveHotbarSlot;
        var st = slot?.Itemstack;
        var nut = st?.Collectible?.GetNutritionProperties(world, st, occ);
        if (nut == null || nut.Satiety <= 0) return false; // not food - nothing to do
        // The occupant is fed, and one item is taken from the feeder's active slot.
        occ.ReceiveSaturation(nut.Satiety, nut.FoodCategory, 10, 1);
        slot.TakeOut(1);
        slot.MarkDirty();
        // OnPrisonerTick reads this time to skip the next hunger step.
        fed[occ.EntityId] = world.ElapsedMilliseconds;
        world.PlaySoundAt(new AssetLocation("game:sounds/player/eat"), occ, null, true, 12, 0.8f);
        Say(byPlayer, "fed-binder");
        Say(occ.Player, "fed-victim");
        world.Logger.Audit("{0} fed {1} through the bars of {2} at {3}", byPlayer?.PlayerName, occ.Player?.PlayerName, kind, be.Pos);
        return true;
    }

    // the [Use] hint - and the occupant and what the sentence is doing to them
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        string s = base.GetPlacedBlockInfo(world, pos, forPlayer) ?? "";
        var be = BE(world, pos);
        if (be != null && be.Occupied)
        {
            // Exec info shows strikes, RateA and RateB as a percent, for example 0.25 as 25.
            // Hunger info shows only RateA as a whole number.
            s += IsExec
                ? Lang.Get("lhinsignia:" + msg + "-info", be.Strikes, be.RateA, (int)Math.Round(be.RateB * 100)) + "\n"
                : Lang.Get("lhinsignia:" + msg + "-info", (int)be.RateA) + "\n";
            // The day count is shown only when it is positive.
            if (be.Days > 0) s += Lang.Get("lhinsignia:punish-days-info", be.Days) + "\n";
        }
        else if (!IsExec) s += Lang.Get("lhinsignia:" + msg + "-hint") + "\n";
        return s;
    }
}
