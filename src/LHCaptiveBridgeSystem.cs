/*
 * Links guard NPC capture logic to the pillory blocks by assigning server-side handlers to the
 * static LHBridge delegates: binding through LHBindSystem, finding free pillories near an entity,
 * marking who leads a captive, and locking a bound or shackled captive in. A caller finds boards
 * first and then locks the captive into one of the returned positions. LockCaptive rechecks every
 * condition itself, so a board taken since the search is refused. Dispose clears the delegates
 * again.
 */
using LHCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ElbeVan
{
    /// <summary>
    /// Мост тюрьмы к захвату пленника NPC-охранником: связывание, поиск свободных колонок,
    /// ведение захваченного и запирание его в колонки.
    /// </summary>
    public class LHCaptiveBridgeSystem : ModSystem
    {
        ICoreServerAPI sapi;

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Server;
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            this.sapi = api;
            // The bind system is looked up on every call rather than cached, and a missing system
            // counts as a failed bind.
            LHBridge.BindCaptive = delegate(Entity by, EntityPlayer v)
            {
                var bind = api.ModLoader.GetModSystem<LHBindSystem>(true);
                return bind != null && bind.BindByNpc(by, v);
            };
            LHBridge.FindBoards = FindBoards;
            LHBridge.LeadCaptive = delegate(EntityPlayer v, Entity by)
            {
                if (v == null)
                {
                    return;
                }
                // The leader is stored as an entity ID in a watched attribute; passing null writes
                // 0, which releases the leash.
                v.WatchedAttributes.SetLong(LHBindSystem.LeashKey, by != null ? by.EntityId : 0L);
                if (by != null)
                {
                    // The cloth sound plays only when a leader is attached, not on release.
                    api.World.PlaySoundAt(new AssetLocation("game:sounds/block/cloth"), v, null, true);
                }
            };
            LHBridge.LockCaptive = LockCaptive;
        }

        BlockPos[] FindBoards(Entity near, double r)
        {
            // An empty array is returned when the entity or its world is missing, so callers can
            // always iterate the result.
            if (((near != null) ? near.World : null) == null)
            {
                return Array.Empty<BlockPos>();
            }
            IBlockAccessor ba = this.sapi.World.BlockAccessor;
            int chunkSize = 32;
            BlockPos pos = near.Pos.AsBlockPos;
            var found = new List<(double d, BlockPos p)>();
            // The scan covers every chunk touched by a cube of half-size ceil(r); for example X=40
            // and r=10 gives chunk columns 30/32=0 to 50/32=1, and the lower Y chunk is clamped to
            // 0.
            int reach = (int)Math.Ceiling(r);
            int cx0 = (pos.X - reach) / chunkSize;
            int cx1 = (pos.X + reach) / chunkSize;
            int cz0 = (pos.Z - reach) / chunkSize;
            int cz1 = (pos.Z + reach) / chunkSize;
            int cy0 = Math.Max(0, (pos.Y - reach) / chunkSize);
            int cy1 = (pos.Y + reach) / chunkSize;
            for (int cx = cx0; cx <= cx1; cx++)
            {
                for (int cy = cy0; cy <= cy1; cy++)
                {
                    for (int cz = cz0; cz <= cz1; cz++)
                    {
                        IWorldChunk ch = ba.GetChunk(cx, cy + pos.dimension * 1024, cz);
                        if (((ch != null) ? ch.BlockEntities : null) == null)
                        {
                            continue;
                        }
                        foreach (BlockEntity be in ch.BlockEntities.Values)
                        {
                            BlockEntityStocks stocks = be as BlockEntityStocks;
                            if (stocks != null && !stocks.Occupied)
                            {
                                Block blk = ba.GetBlock(be.Pos);
                                // BlockPunish is a BlockPillory subtype and is excluded here and
                                // in LockCaptive.
                                if (blk is BlockPillory && !(blk is BlockPunish))
                                {
                                    // Squared distance from the block's horizontal centre to the
                                    // entity is compared with r squared, trimming the cube scan to
                                    // a sphere.
                                    double distSq = be.Pos.ToVec3d().Add(0.5, 0.0, 0.5).SquareDistanceTo(near.Pos.XYZ);
                                    if (distSq <= r * r)
                                    {
                                        found.Add((distSq, be.Pos.Copy()));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Nearest board comes first; positions are copied so callers don't hold the block
            // entities' own BlockPos objects.
            found.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            return found.ConvertAll<BlockPos>((x) => x.Item2).ToArray<BlockPos>();
        }
        
        bool LockCaptive(BlockPos pos, EntityPlayer victim, Entity by, int minutes)
        {
            if (pos == null || victim == null || !victim.Alive || BlockStocks.IsStocked(victim))
            {
                return false;
            }
            BlockPillory block = this.sapi.World.BlockAccessor.GetBlock(pos) as BlockPillory;
            if (block == null || block is BlockPunish)
            {
                return false;
            }
            BlockEntityStocks be = block.BE(this.sapi.World, pos);
            if (be == null || be.Occupied)
            {
                return false;
            }
            // The captive must already be bound or shackled, so an unrestrained player is never
            // locked in by a guard.
            if (!LHBindSystem.IsBound(victim) && !LHShackleSystem.IsShackled(victim))
            {
                return false;
            }
            // The requested time is clamped to the block's own limits, e.g. 90 with a 5 to 60
            // range becomes 60.
            minutes = Math.Clamp(minutes, block.MinMinutes, block.MaxMinutes);
            block.LockIn(be, victim, null, minutes);
            sapi.Logger.Audit("[elbevan] guard {0} locked {1} in {2} at {3}",
                by != null ? by.GetName() : null, victim.Player?.PlayerName, block.Kind, pos);
            return true;
        }

        public override void Dispose()
        {
            // sapi is only set by StartServerSide, so on the client there is nothing to clear.
            if (this.sapi == null)
            {
                return;
            }
            LHBridge.BindCaptive = null;
            LHBridge.FindBoards = null;
            LHBridge.LeadCaptive = null;
            LHBridge.LockCaptive = null;
        }
    }
}
