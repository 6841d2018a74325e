/*
 * Records which player sits in a stocks block along with a few counters, and saves them with the
 * block. The occupant is kept both as a player uid and an entity id; when a uid is set it wins in
 * every lookup, and the entity id is used only when there is none.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace ElbeVan
{
    public class BlockEntityStocks : BlockEntity
    {
        public long OccupantId;
        public string OccupantUid;
        public int LeftMin;
        public float RateA, RateB;
        public int Strikes;
        public int Days;

        /// <summary>
        /// Either identifier marks the stocks as taken, even while the occupant is offline.
        /// </summary>
        public bool Occupied => OccupantId != 0 || !string.IsNullOrEmpty(OccupantUid);

        public bool Holds(Entity e)
        {
            if (e == null) return false;
            if (!string.IsNullOrEmpty(OccupantUid)) return e is EntityPlayer p && p.PlayerUID == OccupantUid;
            return OccupantId != 0 && OccupantId == e.EntityId;
        }

        /// <summary>
        /// Returns null for an offline player, whose uid lookup gives no entity or one without a
        /// world.
        /// </summary>
        public EntityPlayer Occupant(IWorldAccessor world)
        {
            if (world == null) return null;
            if (!string.IsNullOrEmpty(OccupantUid))
            {
                EntityPlayer p = world.PlayerByUid(OccupantUid)?.Entity;
                return p != null && p.World != null ? p : null;
            }
            if (OccupantId == 0) return null;
            return world.GetEntityById(OccupantId) as EntityPlayer;
        }

        public void SetOccupant(EntityPlayer e)
        {
            OccupantId = e != null ? e.EntityId : 0;
            OccupantUid = e?.PlayerUID;
        }

        public void ClearOccupant()
        {
            OccupantId = 0;
            OccupantUid = null;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetLong("occupant", OccupantId);
            // An empty uid is removed rather than stored, so after loading it reads back as null
            // and Occupied rests on the entity id alone.
            if (!string.IsNullOrEmpty(OccupantUid)) tree.SetString("occupantUid", OccupantUid);
            else tree.RemoveAttribute("occupantUid");
            tree.SetInt("leftMin", LeftMin);
            tree.SetFloat("rateA", RateA);
            tree.SetFloat("rateB", RateB);
            tree.SetInt("strikes", Strikes);
            tree.SetInt("lhdays", Days);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Missing keys load as zero or null, so a block saved without them starts empty.
            OccupantId = tree.GetLong("occupant", 0);
            OccupantUid = tree.GetString("occupantUid");
            LeftMin = tree.GetInt("leftMin", 0);
            RateA = tree.GetFloat("rateA", 0);
            RateB = tree.GetFloat("rateB", 0);
            Strikes = tree.GetInt("strikes", 0);
            Days = tree.GetInt("lhdays", 0);
        }
    }
}
