/*
 * Declares the protobuf messages for bind clicks, rope tugs and binding state, and a rope item
 * that gets player clicks to the bind system. A first right-click on another player is claimed on
 * both sides, but only the server calls LHBindSystem.OnRopeClick with the user, target and slot.
 */
using System;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace ElbeVan
{
    [ProtoContract] public class BindClickMsg { [ProtoMember(1)] public bool Right; }
    [ProtoContract] public class RopeTugMsg   { [ProtoMember(1)] public int Dir; }

    [ProtoContract] public class BindStateMsg
    {
        [ProtoMember(1)]  public bool  Active;
        [ProtoMember(2)]  public bool  Victim;
        [ProtoMember(3)]  public float Progress;
        /// <summary>
        /// Wire tags set the serialized layout, not declaration order, so NextDir keeps tag 10;
        /// changing any tag breaks messages between sides.
        /// </summary>
        [ProtoMember(10)] public int   NextDir;
        [ProtoMember(4)]  public bool  NextRight;
        [ProtoMember(5)]  public int   Step;
        [ProtoMember(6)]  public int   MsLeft;
        [ProtoMember(7)]  public int   CycleMask;
        [ProtoMember(8)]  public int   CycleLen;
        /// <summary>
        /// Power and Ease read as 1 unless a value is set.
        /// </summary>
        [ProtoMember(9)]  public float Power = 1f;
        [ProtoMember(11)] public float Ease  = 1f;
    }

    public class ItemLHRope : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity,
                                                 BlockSelection blockSel, EntitySelection entitySel,
                                                 bool firstEvent, ref EnumHandHandling handling)
        {
            // Only the first event of a hold is handled; repeats fall back to default item
            // behaviour.
            if (!firstEvent) { base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling); return; }
            EntityPlayer target = entitySel?.Entity as EntityPlayer;
            // Clicking a non-player or yourself keeps the normal item use.
            if (target == null || target == byEntity) { base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling); return; }
            handling = EnumHandHandling.PreventDefault;
            // Clients stop here; if LHBindSystem is not loaded, the null-conditional call does
            // nothing.
            if (api.Side != EnumAppSide.Server) return;
            api.ModLoader.GetModSystem<LHBindSystem>()?.OnRopeClick(byEntity as EntityPlayer, target, slot);
        }

        /// <summary>
        /// A null stack gives false.
        /// </summary>
        public static bool IsRope(ItemStack s) => s?.Collectible is ItemLHRope;

        /// <summary>
        /// The rope's binding hint is listed before the base item's hints.
        /// </summary>
        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) =>
            new WorldInteraction[] { new WorldInteraction { ActionLangCode = "lhinsignia:heldhelp-bindrope-lead", MouseButton = EnumMouseButton.Right } }
            .Append(base.GetHeldInteractionHelp(inSlot));
    }
}
