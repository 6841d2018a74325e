/*
 * Reads accessory armour stats from an item's lharmor attributes and applies them to a hit on a
 * player. Apply protects only when the body slot is empty or holds an allowed armour kind; it then
 * takes the first worn accessory whose height band contains the hit, which still has durability
 * and wins its coverage roll, reduces the damage, wears that accessory and stops. Worn and CharInv
 * are shared with the system that moves disallowed accessories out.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace ElbeVan
{
    public class LHAccessoryProps
    {
        public double MinY;
        public double MaxY;
        public float Flat;
        public float Relative;
        public int Tier;
        public float Coverage = 1f;
        /// <summary>
        /// Index 0 is the flat loss per damage tier up to the accessory's own tier, index 1 the
        /// loss per tier above it; RelLoss uses the same layout as a fraction of the relative
        /// value.
        /// </summary>
        public float[] FlatLoss = new float[]
        {
            0.1f,
            0.2f
        };

        public float[] RelLoss = new float[]
        {
            0.03f,
            0.15f
        };

        public static readonly string[] AllowedUnder = new string[]
        {
            "sewn",
            "tailored",
            "jerkin",
            "brigandine"
        };

        public static LHAccessoryProps From(ItemStack stack)
        {
            // Returns null for items without lharmor, which callers treat as not an accessory.
            JsonObject attr = stack?.ItemAttributes?["lharmor"];
            if (attr?.Exists != true)
            {
                return null;
            }
            return new LHAccessoryProps
            {
                MinY = attr["minY"].AsDouble(0.0),
                MaxY = attr["maxY"].AsDouble(3.0),
                Coverage = attr["coverage"].AsFloat(1f),
                Tier = attr["tier"].AsInt(0),
                Flat = attr["flat"].AsFloat(0f),
                Relative = attr["relative"].AsFloat(0f),
                FlatLoss = ((!attr["perTierFlatLoss"].Exists) ? new float[]
                {
                    0.1f,
                    0.2f
                } : (attr["perTierFlatLoss"].AsArray<float>(null, "game") ?? new float[]
                {
                    0.1f,
                    0.2f
                })),
                RelLoss = ((!attr["perTierRelativeLoss"].Exists) ? new float[]
                {
                    0.03f,
                    0.15f
                } : (attr["perTierRelativeLoss"].AsArray<float>(null, "game") ?? new float[]
                {
                    0.03f,
                    0.15f
                }))
            };
        }

        /// <remarks>
        /// Берём сырой код коллектибла: armor-*-&lt;вид&gt;-..., разрешены только виды из AllowedUnder.
        /// </remarks>
        public static bool BodyAllows(ItemStack body)
        {
            if (body == null)
            {
                // No body armour at all permits accessories.
                return true;
            }
            // For a path such as armor-body-jerkin-x the third dash segment, jerkin, is compared
            // against AllowedUnder.
            string[] p = body.Collectible.Code.Path.Split('-', StringSplitOptions.None);
            return p.Length >= 3 && p[0] == "armor" && Array.IndexOf<string>(AllowedUnder, p[2]) >= 0;
        }

        public static IInventory CharInv(EntityPlayer ep)
        {
            return ep?.Player?.InventoryManager?.GetOwnInventory("character");
        }

        public static List<ItemSlot> Worn(IInventory inv)
        {
            List<ItemSlot> list = new List<ItemSlot>();
            if (inv == null)
            {
                return list;
            }
            // Only the first twelve character slots are searched for accessories.
            for (int i = 0; i < Math.Min(12, inv.Count); i++)
            {
                if (inv[i]?.Itemstack?.ItemAttributes?["lharmor"].Exists ?? false)
                {
                    list.Add(inv[i]);
                }
            }
            return list;
        }

        /// <returns>Урон после вычета защиты аксессуара.</returns>
        public static float Apply(EntityPlayer target, float damage, DamageSource src, double hitY)
        {
            IInventory inv = CharInv(target);
            // Slot 13 is read as body armour; when it is missing or not allowed the damage passes
            // unchanged.
            if (inv == null || inv.Count <= 13 || !BodyAllows(inv[13]?.Itemstack))
            {
                return damage;
            }
            var rand = target.World.Rand;
            double height = LHArmory.LHArmorPatches.HeightScale(target);
            foreach (ItemSlot slot in Worn(inv))
            {
                LHAccessoryProps amulet = From(slot.Itemstack);
                // NextDouble is below 1, so a coverage of 1 always passes the roll.
                if (amulet == null || hitY < amulet.MinY * height || hitY > amulet.MaxY * height || slot.Itemstack.Collectible.GetRemainingDurability(slot.Itemstack) <= 0 || rand.NextDouble() >= amulet.Coverage)
                {
                    continue;
                }
                float flat = amulet.Flat;
                float rel = amulet.Relative;
                // Each tier of the hit weakens the accessory; with defaults, Flat 2, Relative 0.2,
                // Tier 1 and a tier 2 hit, flat goes 2, 1.9, 1.7 and relative 0.2, 0.194, 0.165,
                // so 10 damage becomes 8.3 times 0.835, about 6.93.
                for (int t = 1; t <= src.DamageTier; t++)
                {
                    bool over = t > amulet.Tier;
                    flat -= over ? amulet.FlatLoss[Math.Min(1, amulet.FlatLoss.Length - 1)] : amulet.FlatLoss[0];
                    rel *= 1f - (over ? amulet.RelLoss[Math.Min(1, amulet.RelLoss.Length - 1)] : amulet.RelLoss[0]);
                }
                float before = damage;
                damage = Math.Max(0f, damage - Math.Max(0f, flat)) * (1f - Math.Max(0f, rel));
                // Wear grows with the unreduced damage and with how far the hit's tier exceeds the
                // accessory's, multiplier at least 0.5; the example gives 0.5 + 10 × 3 = 30.5,
                // rounded randomly to 30 or 31.
                float wear = 0.5f + before * Math.Max(0.5f, (src.DamageTier - amulet.Tier) * 3);
                slot.Itemstack.Collectible.DamageItem(target.World, target, slot, GameMath.RoundRandom(rand, wear), true);
                slot.MarkDirty();
                // Only one accessory absorbs each hit.
                break;
            }
            return damage;
        }
    }
}
