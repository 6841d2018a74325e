/*
 * Implements two held items, shackles and their key, that act on another player by holding
 * right-click. Open shackles get a random lock mark, either when crafted or, on the server, when
 * they first land in an ordinary slot. A key crafted with shackles copies that mark. Both items
 * use the same flow: the interact start remembers the aimed player in the holder's attributes,
 * each step checks the aim still matches and drives the client's progress ring, and the server's
 * stop hands off to LHShackleSystem once enough time has passed.
 */
using System;
using System.Text;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using LHCore;

namespace ElbeVan
{
    /// <summary>
    /// Кандалы. Открытые (<c>state=open</c>) несут случайное клеймо («Б-##») — ставится при крафте
    /// или при попадании в слот инвентаря (<see cref="OnModifiedInInventorySlot"/>), на сервере.
    /// Наложение на беспомощного игрока — удержание ПКМ; цель запоминается в <c>lhshackleTarget</c>.
    /// </summary>
    public class ItemLHShackles : Item
    {
        /// <summary>
        /// Attribute name under which the mark is stored. The key reads and writes the same name,
        /// so a key and its shackles compare marks directly.
        /// </summary>
        public const string LockKey = "lhlockId";
        /// <summary>
        /// Holds the entity id chosen at interact start. Step and stop read it back; 0 means none
        /// was stored.
        /// </summary>
        const string TargetKey = "lhshackleTarget";
        public const float PutOnSeconds = 2.5f;
        static readonly string Letters = "АБВГДЕЖИКЛМНПРСТУ";

        /// <summary>
        /// Only the open variant takes part in marking and putting on; the other variant falls back
        /// to base behaviour.
        /// </summary>
        public bool IsOpen => Variant["state"] == "open";

        /// <summary>Случайное клеймо «Б-##».</summary>
        public static string NewLock(Random r) => Letters[r.Next(Letters.Length)] + "-" + r.Next(10, 100);

        /// <summary>
        /// Returns null when the stack or its mark attribute is absent; callers treat that as "no
        /// mark".
        /// </summary>
        public static string LockOf(ItemStack? s) => s?.Attributes?.GetString(LockKey);

        /// <summary>
        /// Гарантирует клеймо на предмете: если его нет — ставит новое. Возвращает клеймо.
        /// </summary>
        public static string EnsureLock(ItemStack s, Random r)
        {
            // Overwrites only a missing mark, so calling this again on a marked stack returns the
            // same mark.
            var id = LockOf(s);
            if (string.IsNullOrEmpty(id)) { id = NewLock(r); s.Attributes.SetString(LockKey, id); }
            return id;
        }

        /// <summary>Открытый выходной предмет любого рецепта сразу получает клеймо.</summary>
        public override void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe)
        {
            base.OnCreatedByCrafting(allInputslots, outputSlot, byRecipe);
            try
            {
                if (outputSlot?.Itemstack != null && IsOpen)
                {
                    // Falls back to a fresh Random when no world is available, so crafting still
                    // yields a mark.
                    EnsureLock(outputSlot.Itemstack, api?.World?.Rand ?? new Random());
                }
            }
            catch (Exception ex) { api?.Logger?.Warning("[elbevan] клеймо кандалов при крафте: {0}", ex.Message); }
        }

        public override void OnModifiedInInventorySlot(IWorldAccessor world, ItemSlot slot, ItemStack? extractedStack = null)
        {
            base.OnModifiedInInventorySlot(world, slot, extractedStack);
            try
            {
                // Marks only on the server, only open shackles of this item with no mark yet. It
                // skips the creative inventory and any slot whose type name contains
                // "CraftingOutput", so previews and picker copies stay blank.
                if (world is { Side: EnumAppSide.Server } && IsOpen && slot?.Itemstack?.Collectible == this
                    && string.IsNullOrEmpty(LockOf(slot.Itemstack))
                    && slot.Inventory?.ClassName != "creative" // creative-пикер пробрасывает OnModified
                    // и в превью выдачи крафта клеймо не ставим.
                    && !slot.GetType().Name.Contains("CraftingOutput"))
                {
                    // MarkDirty makes the new attribute reach clients.
                    EnsureLock(slot.Itemstack, world.Rand); slot.MarkDirty();
                }
            }
            catch (Exception ex) { world?.Logger?.Warning("[elbevan] клеймо кандалов в слоте: {0}", ex.Message); }
        }

        public override string? GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity)
            => IsOpen ? "interactstatic" : base.GetHeldTpUseAnimation(activeHotbarSlot, byEntity); // «защёлка», рука вытянута
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel,
            EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Only the first event counts, and only when aiming at another player; anything else
            // goes to base handling.
            if (IsOpen && firstEvent && entitySel?.Entity is EntityPlayer target && target != byEntity)
            {
                handling = EnumHandHandling.PreventDefault;
                // On the server this is null, so notices and the ring only touch the holding
                // client.
                var capi = api as ICoreClientAPI; // уведомление — только у держащего клиента
                if (LHShackleSystem.IsShackled(target)) { LHNotice.Show(capi, "lhshackle", Lang.Get("lhinsignia:shackles-already")); return; }
                if (!LHShackleSystem.Helpless(target)) { LHNotice.Show(capi, "lhshackle", Lang.Get("lhinsignia:shackles-need-helpless")); return; }
                byEntity.Attributes.SetLong(TargetKey, target.EntityId);
                // A small non-zero value starts the ring before the first step updates it.
                if (capi != null) LHCore.LHOverlay.Hold = 0.01f;
            }
            else base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection? blockSel, EntitySelection? entitySel)
        {
            if (!IsOpen) return false;
            // Кольцо усилия у накладывающего (клиент).
            if (api.Side == EnumAppSide.Client) LHCore.LHOverlay.Hold = System.Math.Min(1f, secondsUsed / PutOnSeconds);
            // Looking away from the remembered player, or at nothing, ends the use early.
            if (entitySel?.Entity == null || entitySel.Entity.EntityId != byEntity.Attributes.GetLong(TargetKey, 0))
                return false;
            // Plays a clank once per half-second mark after the first 0.5 s. At 1.02 s,
            // (int)(2.04)=2 differs from (int)(1.94)=1, so it sounds; at 1.2 s both give 2, so it
            // stays silent.
            if (secondsUsed > 0.5f && (int)(secondsUsed * 2f) != (int)((secondsUsed - 0.05f) * 2f))
                byEntity.World.PlaySoundAt(new AssetLocation("game:sounds/block/heavymetal-hit2"),
                    byEntity, (byEntity as EntityPlayer)?.Player, true, 8, 0.25f);
            // Returning false at 2.5 s or more ends the hold, which leads on to stop.
            return secondsUsed < PutOnSeconds;
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection? blockSel, EntitySelection? entitySel, EnumItemUseCancelReason cancelReason)
        {
            if (api.Side == EnumAppSide.Client) LHCore.LHOverlay.Hold = 0f; // срыв — кольцо гаснет
            // Always allows the cancel.
            return true;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection? blockSel, EntitySelection? entitySel)
        {
            // The client only clears the ring; putting shackles on happens only on the server.
            if (api.Side == EnumAppSide.Client) { LHCore.LHOverlay.Hold = 0f; return; }
            // A 0.05 s tolerance accepts holds of 2.45 s or more.
            if (!IsOpen || secondsUsed < PutOnSeconds - 0.05f) return;
            var target = api.World.GetEntityById(byEntity.Attributes.GetLong(TargetKey, 0)) as EntityPlayer;
            // The stored id is looked up again, so a target that has left the world is skipped.
            if (target != null) api.ModLoader.GetModSystem<LHShackleSystem>(true)?.PutOn(target, byEntity, slot);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            var id = LockOf(inSlot?.Itemstack);
            // Shows the mark, or a "no mark" line when the attribute is absent.
            dsc.AppendLine(id != null ? Lang.Get("lhinsignia:shackles-lock", id) : Lang.Get("lhinsignia:shackles-nolock"));
            if (IsOpen) dsc.AppendLine(Lang.Get("lhinsignia:shackles-howto"));
        }

        /// <summary>
        /// Adds the right-click hint only for open shackles.
        /// </summary>
        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
            => IsOpen
                ? ArrayExtensions.Append<WorldInteraction>([new() { ActionLangCode = "lhinsignia:heldhelp-shackles", MouseButton = EnumMouseButton.Right }], base.GetHeldInteractionHelp(inSlot))
                : base.GetHeldInteractionHelp(inSlot);
    }

    /// <summary>
    /// Ключ от кандалов: при крафте наследует клеймо кандалов из сетки рецепта.
    /// Удержание ПКМ на закованном игроке — снимает кандалы.
    /// </summary>
    public class ItemLHShackleKey : Item
    {
        /// <summary>
        /// Uses a different attribute name from the shackles, so the two items never read each
        /// other's stored target.
        /// </summary>
        const string TargetKey = "lhshackleKeyTarget";
        public const float UnlockSeconds = 2f;

        /// <summary>Переносит клеймо первых кандалов из сетки на ключ; кандалам без клейма
        /// оно ставится здесь же (только на сервере).</summary>
        public override void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe)
        {
            base.OnCreatedByCrafting(allInputslots, outputSlot, byRecipe);
            if (outputSlot?.Itemstack == null || allInputslots == null) return;
            try
            {
                // Only the first shackles in the grid count; both branches below break out of the
                // loop.
                foreach (var s in allInputslots)
                {
                    if (s?.Itemstack?.Collectible is not ItemLHShackles) continue;
                    var lockId = ItemLHShackles.LockOf(s.Itemstack);
                    // On the server a blank input gets a mark here, so the key and the shackles it
                    // was crafted from end up matching.
                    if (string.IsNullOrEmpty(lockId) && api?.Side == EnumAppSide.Server)
                        lockId = ItemLHShackles.EnsureLock(s.Itemstack, api.World.Rand);
                    // On the client a blank input leaves the key without a mark.
                    if (string.IsNullOrEmpty(lockId)) break;
                    outputSlot.Itemstack.Attributes.SetString(ItemLHShackles.LockKey, lockId);
                    break;
                }
            }
            catch (Exception ex) { api?.Logger?.Warning("[elbevan] клеймо ключа при крафте: {0}", ex.Message); }
        }
        public override string? GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity)
            => "interactstatic"; // «защёлка», рука вытянута
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel,
            EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Starts only on another player who is already shackled; the key has no open/closed
            // check.
            if (firstEvent && entitySel?.Entity is EntityPlayer target && target != byEntity && LHShackleSystem.IsShackled(target))
            {
                handling = EnumHandHandling.PreventDefault;
                byEntity.Attributes.SetLong(TargetKey, target.EntityId);
                if (api.Side == EnumAppSide.Client) LHCore.LHOverlay.Hold = 0.01f; // кольцо усилия (как над кандалами)
            }
            else base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection? blockSel, EntitySelection? entitySel)
        {
            // Ring fill against 2 s, e.g. 1 s gives 0.5.
            if (api.Side == EnumAppSide.Client) LHCore.LHOverlay.Hold = System.Math.Min(1f, secondsUsed / UnlockSeconds);
            // Aim must stay on the player stored at start.
            if (entitySel?.Entity == null || entitySel.Entity.EntityId != byEntity.Attributes.GetLong(TargetKey, 0))
                return false;
            return secondsUsed < UnlockSeconds;
        }
        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection? blockSel, EntitySelection? entitySel, EnumItemUseCancelReason cancelReason)
        {
            if (api.Side == EnumAppSide.Client) LHCore.LHOverlay.Hold = 0f; // срыв — кольцо гаснет
            return true;
        }
        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection? blockSel, EntitySelection? entitySel)
        {
            // Unlocking runs only on the server; the client just clears the ring.
            if (api.Side == EnumAppSide.Client) { LHCore.LHOverlay.Hold = 0f; return; }
            // Accepts holds of 1.95 s or more.
            if (secondsUsed < UnlockSeconds - 0.05f) return;
            var target = api.World.GetEntityById(byEntity.Attributes.GetLong(TargetKey, 0)) as EntityPlayer;
            // The key's own stack is passed along, presumably so the system can compare its mark
            // with the shackles.
            if (target != null) api.ModLoader.GetModSystem<LHShackleSystem>(true)?.Unlock(target, byEntity, slot.Itemstack);
        }
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            var lockId = ItemLHShackles.LockOf(inSlot?.Itemstack);
            // A key with no mark attribute is described as blank.
            dsc.AppendLine(lockId != null ? Lang.Get("lhinsignia:shacklekey-lock", lockId) : Lang.Get("lhinsignia:shacklekey-blank"));
        }
        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
            => ArrayExtensions.Append<WorldInteraction>([new() { ActionLangCode = "lhinsignia:heldhelp-shacklekey", MouseButton = EnumMouseButton.Right }], base.GetHeldInteractionHelp(inSlot));
    }
}
