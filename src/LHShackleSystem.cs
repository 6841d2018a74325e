/*
 * Locks shackles onto a helpless player and keeps them in force on the server, and on the client
 * it blocks sprint and plays the shackled pose. PutOn moves open shackles from the binder's slot
 * into the target's watched attributes and puts a closed worn token into a slot of the target's
 * character inventory. Unlock and death both go through Release, which clears that state and
 * returns the stored stack. A 500 ms Tick checks every online player: it stops sprint, restores a
 * missing token and purges stray copies. The synced ShackledKey flag is the one value every path
 * reads, on server and client alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace ElbeVan
{
    public class LHShackleSystem : ModSystem
    {
        public const string ShackledKey = "lhshackled";
        public const string LockAttr = "lhshackleLock";
        public const string StackAttr = "lhshackleStack";
        public const string LockedKey = "lhlocked";
        public const string ShackledByKey = "lhshackledBy";

        /// <summary>
        /// The inventory classes RemoveStrayTokens scans for token copies; a class the manager
        /// cannot return is skipped.
        /// </summary>
        static readonly string[] OwnInvClasses = new[] { "character", "hotbar", "backpack", "mouse" };

        /// <summary>
        /// Reads a synced watched attribute, so it gives the same answer on both sides; a null
        /// entity counts as not shackled.
        /// </summary>
        public static bool IsShackled(Entity e)
        {
            return e?.WatchedAttributes.GetBool(ShackledKey, false) == true;
        }

        /// <summary>
        /// Shackles can only go on a player who is bound or knocked out.
        /// </summary>
        public static bool Helpless(Entity e) => LHBindSystem.IsBound(e) || LHCore.LHKeys.IsKnockedOut(e);

        /// <summary>
        /// Index of the character-inventory slot that holds the worn token; an inventory with five
        /// or fewer slots is left alone everywhere.
        /// </summary>
        private const int HandSlot = 5;
        /// <summary>
        /// Modifier code for the walk speed stat, removed when a player joins and on release.
        /// </summary>
        public const string StatCode = "lhshackles";

        public override void Start(ICoreAPI api)
        {
            api.RegisterItemClass("LHInsignia.Shackles", typeof(ItemLHShackles));
            api.RegisterItemClass("LHInsignia.ShackleKey", typeof(ItemLHShackleKey));
        }

        ICoreServerAPI sapi;
        ICoreClientAPI capi;
        /// <summary>
        /// Counts Tick calls so that every tenth one runs the wider sweep.
        /// </summary>
        int sweepTick;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // Tick is handed over through LHCore.LHTicks.W at a 500 ms interval.
            api.Event.RegisterGameTickListener(LHCore.LHTicks.W("Shackles:237 Tick", Tick), 500);
            api.Event.PlayerNowPlaying += plr =>
            {
                Entity p = plr?.Entity;
                if (p == null) return;
                // Drops any walk speed modifier left under StatCode when a player joins.
                p.Stats?.Remove("walkspeed", StatCode);
            };
            api.Event.PlayerDeath += (plr, src) =>
            {
                // On the death of a shackled player, Release clears the state and the returned
                // shackles drop half a block above the body instead of being lost.
                if (plr?.Entity == null || !IsShackled(plr.Entity)) return;
                ItemStack was = Release(plr.Entity);
                if (was != null) sapi.World.SpawnItemEntity(was, plr.Entity.Pos.XYZ.Add(0, 0.5, 0));
            };
            api.Event.PlayerChat += (IServerPlayer byPlayer, int channelId, ref string message, ref string data, BoolRef consumed) =>
            {
                if (byPlayer?.Entity == null || !IsShackled(byPlayer.Entity)) return;
                // A null message counts as empty and leading spaces are trimmed, so "  /kill" is
                // caught; StartsWith also matches longer commands such as "/killme".
                string t = (message ?? "").TrimStart();
                if (t.StartsWith("/kill") || t.StartsWith(".kill") || t.StartsWith("?kill"))
                {
                    // Marking the message consumed keeps the command from running.
                    consumed.value = true;
                    LHCore.Ui.LHNotice.Send(byPlayer, "lhskill", "lhinsignia:shackles-no-kill");
                }
            };
        }

        static IInventory CharInv(IPlayer p) => p?.InventoryManager?.GetOwnInventory("character");

        /// <summary>
        /// Only closed shackles count as the worn token; open ones are the carryable item.
        /// </summary>
        static bool IsWornToken(ItemStack s)
        {
            var shackles = s?.Collectible as ItemLHShackles;
            return shackles != null && !shackles.IsOpen;
        }

        /// <summary>
        /// Builds the closed token for the wearer's slot, marked locked and tagged with the lock id
        /// if there is one; returns null when the worn item is not registered.
        /// </summary>
        ItemStack WornToken(string lockId)
        {
            Item w = sapi.World.GetItem(new AssetLocation("lhinsignia:shackles-worn"));
            if (w == null) return null;
            var stk = new ItemStack(w);
            stk.Attributes.SetBool(LockedKey, true);
            if (lockId != null) stk.Attributes.SetString(ItemLHShackles.LockKey, lockId);
            return stk;
        }

        /// <summary>
        /// Checks run in order: the target must be an online server player and the slot must hold
        /// open shackles, else it silently returns; then "already shackled" or "not helpless"
        /// notify the binder; then a distance over 3 blocks (squared distance 9) or a short
        /// character inventory fails silently.
        /// </summary>
        public void PutOn(EntityPlayer target, EntityAgent by, ItemSlot fromSlot)
        {
            IServerPlayer binder = (by as EntityPlayer)?.Player as IServerPlayer;
            if ((target?.Player as IServerPlayer) == null || !((fromSlot?.Itemstack?.Collectible as ItemLHShackles)?.IsOpen == true)) return;
            if (IsShackled(target))
            {
                LHCore.Ui.LHNotice.Send(binder, "lhshackle", "lhinsignia:shackles-already");
                return;
            }
            if (!Helpless(target))
            {
                LHCore.Ui.LHNotice.Send(binder, "lhshackle", "lhinsignia:shackles-need-helpless");
                return;
            }
            if (target.Pos.SquareDistanceTo(by.Pos) > 9.0) return;
            IInventory inv = CharInv(target.Player);
            if (inv == null || inv.Count <= HandSlot) return;
            IServerPlayer victim = (IServerPlayer)target.Player;

            // One pair is taken from the stack, and the lock id that EnsureLock returns for it is
            // what the token and key matching both use.
            ItemStack open = fromSlot.TakeOut(1); fromSlot.MarkDirty();
            string lockId = ItemLHShackles.EnsureLock(open, sapi.World.Rand);
            ItemStack token = WornToken(lockId);
            // If the worn item cannot be built, the taken pair goes back to the binder or drops at
            // their feet, so nothing is used up.
            if (token == null)
            {
                if (!by.TryGiveItemStack(open)) sapi.World.SpawnItemEntity(open, by.Pos.XYZ.Add(0, 0.5, 0));
                return;
            }

            ItemSlot hand = inv[HandSlot];
            // Whatever the victim held in that slot goes elsewhere in their inventory or to the
            // ground, never destroyed.
            if (!hand.Empty) Stash(victim, hand);
            hand.Itemstack = token; hand.MarkDirty();
            TreeAttribute wa = target.WatchedAttributes;
            wa.SetBool(ShackledKey, true);
            wa.SetString(LockAttr, lockId);
            // A binder that is not a player is recorded as "npc:" plus its entity id, e.g.
            // "npc:42".
            wa.SetString(ShackledByKey, binder?.PlayerUID ?? ("npc:" + by.EntityId));
            // The open stack itself is kept on the wearer, so Release can give back the same pair
            // with its lock id.
            wa.SetItemstack(StackAttr, open);

            // A bound target is untied once shackled, so the shackles take the binding's place.
            if (LHBindSystem.IsBound(target)) sapi.ModLoader.GetModSystem<LHBindSystem>()?.Untie(target, binder?.Entity);

            sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/latch"), target, null, true, 32f, 1f);
            LHCore.Ui.LHNotice.Send(victim, "lhshackle", "lhinsignia:shackles-on-victim");
            LHCore.Ui.LHNotice.Send(binder, "lhshackle", "lhinsignia:shackles-on-binder", lockId);
            sapi.Logger.Notification("[elbevan] shackles {0} put on {1} by {2}", lockId, victim.PlayerName, binder?.PlayerName ?? by.Code.ToString());
        }

        /// <summary>
        /// Needs the target shackled and within 3 blocks, then compares the key's lock id with the
        /// stored one; a missing id on either side counts as wrong and only plays a quiet latch. On
        /// a match the shackles go to the key holder or drop beside the target.
        /// </summary>
        public void Unlock(EntityPlayer target, EntityAgent by, ItemStack key)
        {
            IServerPlayer keyer = (by as EntityPlayer)?.Player as IServerPlayer;
            if (!IsShackled(target)) return;
            if (target.Pos.SquareDistanceTo(by.Pos) > 9.0) return;
            string lockId = target.WatchedAttributes.GetString(LockAttr);
            string keyId = ItemLHShackles.LockOf(key);
            if (keyId == null || lockId == null || keyId != lockId)
            {
                LHCore.Ui.LHNotice.Send(keyer, "lhshackle", "lhinsignia:shacklekey-wrong");
                sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/latch"), target, null, true, 8f, 0.4f);
                return;
            }

            ItemStack back = Release(target);
            if (back != null && !by.TryGiveItemStack(back)) sapi.World.SpawnItemEntity(back, target.Pos.XYZ.Add(0, 0.5, 0));
            sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/latch"), target, null, true, 32f, 1f);

            var victim = target.Player as IServerPlayer;
            if (victim != null) LHCore.Ui.LHNotice.Send(victim, "lhshackle", "lhinsignia:shackles-off-victim");
            LHCore.Ui.LHNotice.Send(keyer, "lhshackle", "lhinsignia:shackles-off-binder");
        }

        /// <summary>
        /// Returns the shackles to hand back, or null if no open shackles item exists, after
        /// clearing every shackle attribute, the walk speed modifier, the hand token and any token
        /// copies; the caller decides whether to give or drop the result.
        /// </summary>
        ItemStack Release(EntityPlayer target)
        {
            ITreeAttribute wa = target.WatchedAttributes;
            ItemStack restore = wa.GetItemstack(StackAttr, null);
            restore?.ResolveBlockOrItem(sapi.World);
            // If the saved stack no longer resolves, a fresh open pair is built; it reads LockAttr
            // here, before the attribute is removed below, so the lock id carries over.
            if (restore?.Collectible == null)
            {
                Item openItem = sapi.World.GetItem(new AssetLocation("lhinsignia:shackles-open"));
                restore = openItem == null ? null : new ItemStack(openItem);
                if (restore != null) restore.Attributes.SetString(ItemLHShackles.LockKey, wa.GetString(LockAttr));
            }
            wa.SetBool(ShackledKey, false);
            wa.RemoveAttribute(LockAttr);
            wa.RemoveAttribute(ShackledByKey);
            wa.RemoveAttribute(StackAttr);
            target.Stats?.Remove("walkspeed", StatCode);
            if (target.Player is IServerPlayer victim)
            {
                IInventory inv = CharInv(victim);
                if (inv != null && inv.Count > HandSlot && IsWornToken(inv[HandSlot].Itemstack))
                {
                    inv[HandSlot].Itemstack = null;
                    inv[HandSlot].MarkDirty();
                }
                // Passing null keeps no slot, so every copy in the player's own inventories is
                // removed.
                RemoveStrayTokens(victim, null);
            }
            return restore;
        }

        void Tick(float dt)
        {
            // Sweep is true on calls 10, 20, 30 and so on, about every 5 s at the 500 ms interval.
            bool sweep = (++sweepTick % 10) == 0;
            foreach (IServerPlayer plr in sapi.World.AllOnlinePlayers)
            {
                if (plr?.ConnectionState != EnumClientState.Playing || plr.Entity == null) continue;
                try
                {
                    EntityPlayer p = plr.Entity;
                    // Players who are not shackled only get the periodic purge, which catches
                    // tokens left behind after a release.
                    if (!IsShackled(p)) { if (sweep) RemoveStrayTokens(plr, null); continue; }
                    // Sprint is forced off on the server each tick, matching the client input
                    // block in OnAction.
                    if (p.ServerControls != null) p.ServerControls.Sprint = false;
                    EnforceToken(plr, sweep);
                }
                catch (Exception e) { sapi.Logger.Warning("[elbevan] shackles: {0}", e.Message); }
            }
        }

        /// <summary>
        /// Keeps exactly one token, in the hand slot: copies elsewhere are removed first.
        /// </summary>
        void EnforceToken(IServerPlayer plr, bool sweep)
        {
            IInventory inv = CharInv(plr);
            if (inv == null || inv.Count <= HandSlot) return;
            ItemSlot hand = inv[HandSlot];
            RemoveStrayTokens(plr, hand);

            bool keep = IsWornToken(hand.Itemstack);
            // When the token is missing, or on a sweep, dropped token items within 8 blocks across
            // and 4 up or down are despawned, so a thrown token cannot linger beside the new one.
            if (!keep || sweep)
                foreach (Entity orphan in sapi.World.GetEntitiesAround(plr.Entity.Pos.XYZ, 8, 4,
                    x => x is EntityItem thrown && IsWornToken(thrown.Itemstack)))
                    orphan.Die(EnumDespawnReason.Removed);
            if (keep) return;

            // A missing token is replaced: any other item in the slot is stashed, then a fresh
            // token with the stored lock id goes in.
            if (!hand.Empty) Stash(plr, hand);
            hand.Itemstack = WornToken(plr.Entity.WatchedAttributes.GetString(LockAttr));
            hand.MarkDirty();
        }

        /// <summary>
        /// Clears every worn token from the player's own inventories except the slot passed as
        /// keep, matched by reference.
        /// </summary>
        void RemoveStrayTokens(IServerPlayer plr, ItemSlot keep)
        {
            IPlayerInventoryManager mgr = plr?.InventoryManager;
            if (mgr == null) return;
            foreach (string className in OwnInvClasses)
            {
                IInventory inv = null;
                // An inventory class that throws or is absent is skipped.
                try { inv = mgr.GetOwnInventory(className); } catch { }
                if (inv == null) continue;
                for (int i = 0; i < inv.Count; i++)
                {
                    if (ReferenceEquals(inv[i], keep)) continue;
                    if (!IsWornToken(inv[i]?.Itemstack)) continue;
                    inv[i].Itemstack = null;
                    inv[i].MarkDirty();
                }
            }
        }

        /// <summary>
        /// Moves the whole stack out of the slot into the player's inventory, or drops it half a
        /// block above them if it does not fit; an empty slot does nothing.
        /// </summary>
        void Stash(IServerPlayer plr, ItemSlot from)
        {
            ItemStack stk = from.TakeOutWhole(); from.MarkDirty();
            if (stk == null) return;
            if (!plr.InventoryManager.TryGiveItemstack(stk, true))
                sapi.World.SpawnItemEntity(stk, plr.Entity.Pos.XYZ.Add(0, 0.5, 0));
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            LHCore.LHOverlay.Init(api);
            api.Input.InWorldAction += OnAction;
        }

        /// <summary>
        /// Only presses are checked; a shackled local player's sprint press is swallowed before
        /// other handlers see it.
        /// </summary>
        void OnAction(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            Entity e = capi.World.Player?.Entity;
            if (!on || !IsShackled(e)) return;
            if (action == EnumEntityAction.Sprint) handled = EnumHandling.PreventSubsequent;
        }

        static readonly string[] ArmBones = new[] { "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL" };
        public const string Anim = "lhshackled";

        /// <summary>
        /// The four arm bones get weight 200 in an averaged blend so the arm pose dominates, easing
        /// in at 6 and out at 4.
        /// </summary>
        static AnimationMetaData ShackledMeta()
        {
            var meta = new AnimationMetaData { Code = Anim, Animation = Anim, BlendMode = EnumAnimationBlendMode.Average, EaseInSpeed = 6f, EaseOutSpeed = 4f };
            foreach (var bone in ArmBones) { meta.ElementWeight[bone] = 200f; meta.ElementBlendMode[bone] = EnumAnimationBlendMode.Average; }
            return meta;
        }

        /// <summary>
        /// Starts the animation only when wanted and not running, and stops it in the opposite
        /// case, so repeated calls change nothing while the state holds; being bound, knocked out
        /// or downed suppresses it.
        /// </summary>
        internal static void ClientAnimFor(Entity e, IAnimationManager am)
        {
            bool want = IsShackled(e) && !LHBindSystem.IsBound(e)
                        && !LHCore.LHKeys.IsKnockedOut(e) && !e.WatchedAttributes.GetBool("downed", false);
            if (want && !am.IsAnimationActive(Anim)) am.TryStartAnimation(ShackledMeta());
            else if (!want && am.IsAnimationActive(Anim)) am.StopAnimation(Anim);
        }
    }
}
