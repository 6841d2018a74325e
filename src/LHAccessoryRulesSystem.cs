/*
 * Keeps accessories and body armour consistent on the server: every 250 ms each connected player's
 * character inventory is checked, and when disallowed body armour is worn with accessories, either
 * the newly equipped body armour or the accessories are moved to the hotbar or backpack, or
 * dropped. A signature of the body item and accessory slots lets unchanged inventories skip the
 * work, and the last accepted body code and accessory list decide which side changed most
 * recently. Both caches are per player UID and cleared on disconnect.
 */
using LHCore;
using LHCore.Ui;
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace ElbeVan
{
    public class LHAccessoryRulesSystem : ModSystem
    {
        ICoreServerAPI sapi;
        /// <summary>
        /// Last accepted body armour code and semicolon-joined accessory codes per player.
        /// </summary>
        readonly Dictionary<string, (string body, string acc)> lastArmor = new();
        readonly Dictionary<string, long> lastSig = new();
        /// <summary>
        /// Remembers per Key whether a collectible has lharmor; kept per world, since another world
        /// may give the same numeric id to another collectible.
        /// </summary>
        readonly Dictionary<int, bool> isAcc = new();

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Server;
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            this.sapi = api;
            api.Event.PlayerDisconnect += (IServerPlayer plr) =>
            {
                // Dropping the entries forces a full check on the first tick after reconnecting.
                this.lastArmor.Remove(plr.PlayerUID);
                this.lastSig.Remove(plr.PlayerUID);
            };
            api.Event.RegisterGameTickListener(LHTicks.W("AccessoryRules EnforceAll", delegate(float _)
            {
                foreach (IServerPlayer onlinePlayer in this.sapi.World.AllOnlinePlayers)
                {
                    if (onlinePlayer == null || onlinePlayer.ConnectionState == EnumClientState.Queued)
                    {
                        continue;
                    }
                    try
                    {
                        // Errors are caught per player so one failing inventory does not stop the
                        // check for the rest.
                        EnforceArmor(onlinePlayer);
                    }
                    catch (Exception e)
                    {
                        this.sapi.Logger.Warning("[elbevan] accessory rules: {0}", e.Message);
                    }
                }
            }), 250);
        }

        /// <summary>
        /// Блоки уходят в отрицательные ключи «-id - 1», иначе block 0 и item 0 слиплись бы.
        /// </summary>
        static int Key(CollectibleObject c)
        {
            return (!(c is Block)) ? c.Id : (-c.Id - 1);
        }

        bool IsAcc(CollectibleObject c)
        {
            int k = Key(c);
            if (isAcc.TryGetValue(k, out var was))
            {
                return was;
            }
            bool v = c.Attributes?["lharmor"].Exists ?? false;
            isAcc[k] = v;
            return v;
        }

        long Sig(IInventory inv)
        {
            long h = 17L;
            CollectibleObject body = inv[13]?.Itemstack?.Collectible;
            // An empty body slot adds 0 and an item adds its Key plus 1, so item id 0 differs from
            // an empty slot.
            h = h * 31 + ((body != null) ? (Key(body) + 1) : 0);
            int end = Math.Min(12, inv.Count);
            for (int i = 0; i < end; i++)
            {
                CollectibleObject c = inv[i]?.Itemstack?.Collectible;
                if (c != null && IsAcc(c))
                {
                    // Each accessory is weighted by its slot index, so moving one to another slot
                    // changes the signature.
                    h = h * 31 + (i + 1) * 1000003 + Key(c);
                }
            }
            return h;
        }

        void EnforceArmor(IServerPlayer plr)
        {
            IInventory inv = LHAccessoryProps.CharInv(plr.Entity);
            if (inv == null || inv.Count <= 13)
            {
                return;
            }
            long sig = Sig(inv);
            if (lastSig.TryGetValue(plr.PlayerUID, out var prevSig) && prevSig == sig)
            {
                return;
            }
            ItemSlot bodySlot = inv[13];
            List<ItemSlot> worn = LHAccessoryProps.Worn(inv);
            string body = bodySlot.Itemstack?.Collectible?.Code?.ToString();
            StringBuilder sb = new StringBuilder();
            foreach (ItemSlot s in worn)
            {
                sb.Append((string)s.Itemstack.Collectible.Code).Append(';');
            }
            string acc = sb.ToString();
            lastArmor.TryGetValue(plr.PlayerUID, out var prev);
            if (worn.Count > 0 && !LHAccessoryProps.BodyAllows(bodySlot.Itemstack))
            {
                // When only the body code differs from the last accepted state while the accessory
                // list matches, the body armour counts as the new item and is taken off instead.
                bool bodyIsNew = prev.body != body && prev.acc == acc;
                if (bodyIsNew)
                {
                    Stash(plr, bodySlot);
                }
                else
                {
                    foreach (ItemSlot s in worn)
                    {
                        // Otherwise accessories go: all of them when the body is unchanged, else
                        // only those missing from the previous list, e.g. previous a; with a and b
                        // worn and a changed body stashes only b.
                        if (prev.acc == null || !prev.acc.Contains((string)s.Itemstack.Collectible.Code + ";") || prev.body == body)
                        {
                            Stash(plr, s);
                        }
                    }
                }
                LHNotice.Send(plr, "lhaccarmor", bodyIsNew ? "lhinsignia:acc-body-error" : "lhinsignia:acc-wear-error");
                // State is recomputed after stashing so the stored values match what the player
                // still wears.
                body = bodySlot.Itemstack?.Collectible?.Code?.ToString();
                sb.Clear();
                foreach (ItemSlot s in LHAccessoryProps.Worn(inv))
                {
                    sb.Append((string)s.Itemstack.Collectible.Code).Append(';');
                }
                acc = sb.ToString();
            }
            lastArmor[plr.PlayerUID] = (body, acc);
            // Taken again rather than reusing sig, because stashing changed the inventory.
            lastSig[plr.PlayerUID] = Sig(inv);
        }

        void Stash(IServerPlayer plr, ItemSlot from)
        {
            EntityPlayer ep = plr.Entity;
            // The source slot, off hand and active hotbar slot are never destinations, so the item
            // cannot land straight back in use.
            HashSet<ItemSlot> skip = new HashSet<ItemSlot>
            {
                from,
                ep.LeftHandItemSlot,
                plr.InventoryManager.ActiveHotbarSlot
            };
            List<IInventory> invs = new List<IInventory>();
            IInventory hot = plr.InventoryManager.GetHotbarInventory();
            if (hot != null)
            {
                invs.Add(hot);
            }
            IInventory backpack = plr.InventoryManager.GetOwnInventory("backpack");
            if (backpack != null)
            {
                invs.Add(backpack);
            }
            for (int pass = 0; pass < invs.Count; pass++)
            {
                IInventory inv = invs[pass];
                for (int i = 0; i < inv.Count && !from.Empty; i++)
                {
                    ItemSlot sl = inv[i];
                    if (sl != null && !skip.Contains(sl) && sl.Empty && !(sl is ItemSlotBackpack) && sl.CanHold(from))
                    {
                        from.TryPutInto(this.sapi.World, sl, from.StackSize);
                        sl.MarkDirty();
                    }
                }
                if (from.Empty)
                {
                    break;
                }
            }
            if (!from.Empty)
            {
                // Whatever did not fit is dropped half a block above the player and tagged with
                // the player's UID.
                this.sapi.World.SpawnItemEntity(from.TakeOutWhole(), ep.Pos.XYZ.Add(0.0, 0.5, 0.0))?.WatchedAttributes.SetString("byPlayerUid", plr.PlayerUID);
            }
            from.MarkDirty();
        }
    }
}
