/*
 * Turns a weapon that deals no damage into a knockout strike against players, decided only on the
 * server. A hit runs a fixed chain of checks: attacker cooldown, victim already down, victim
 * immunity, sneaking shield, front cone and head armour tier. The first check that fails ends the
 * strike, and all but the first two also set a short miss cooldown and send a notice. A strike
 * that passes every check asks LHKnockoutSystem to knock the victim out, for less time under a
 * metal helmet, and sets the full cooldown. The cooldown timestamp lives on the attacker and the
 * immunity timestamp on the victim, both in world elapsed milliseconds.
 */
using System;
using System.Text;
using LHArmory;
using LHCore.Ui;
using ElbeVan;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ElbeVan;

/// <summary>
/// A sap: deals no damage, but a strike at a player from behind knocks them out through
/// LHKnockoutSystem. A strike fails against a sneaking shield bearer, from the front cone of
/// the victim's view, against head armour above chain tier, and on an immune victim.
/// </summary>
public class ItemLHSap : ItemLHWeapon
{
    /// <summary>
    /// Attribute key on the attacking entity that holds the world elapsed millisecond at which the
    /// next strike is allowed.
    /// </summary>
    private const string ReadyKey = "lhsapReadyAt";
    /// <summary>
    /// Compared against the third dash-separated part of a helmet's item code, e.g. chain in
    /// armor-head-chain-iron.
    /// </summary>
    private static readonly string[] MetalHelmets = { "chain", "scale", "plate", "lamellar", "antique", "brigandine" };
    /// <summary>
    /// -100 marks the cached tier as not yet resolved, and ChainTier replaces it on first use.
    /// </summary>
    private static int chainTier = -100;

    // config: the item's "lhsap" attributes
    private float seconds = 10, helmetSeconds = 4, frontAngle = 70, cooldown = 20, missCooldown = 3, immune = 60;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // Each key that is present overrides its default, and missing keys keep the field values.
        var conf = Attributes?["lhsap"];
        if (conf != null && conf.Exists)
        {
            seconds = conf["seconds"].AsFloat(seconds);
            helmetSeconds = conf["helmetSeconds"].AsFloat(helmetSeconds);
            frontAngle = conf["frontAngle"].AsFloat(frontAngle);
            cooldown = conf["cooldown"].AsFloat(cooldown);
            missCooldown = conf["missCooldown"].AsFloat(missCooldown);
            immune = conf["immune"].AsFloat(immune);
        }
        // ImmuneSeconds is static, so when several items load this class, the last one loaded sets
        // immunity for every knockout.
        LHKnockoutSystem.ImmuneSeconds = immune;
    }

    /// <summary>
    /// Returning zero keeps the sap from hurting anything, so its whole effect comes from
    /// OnAttackingWith.
    /// </summary>
    public override float GetDamageToEntity(float baseDamage, Entity entity, ItemStack itemStack, ref bool isCriticalHit) => 0f;

    public override void OnAttackingWith(IWorldAccessor world, Entity byEntity, Entity attackedEntity, ItemSlot itemslot)
    {
        base.OnAttackingWith(world, byEntity, attackedEntity, itemslot);
        // Other targets just take the base attack with zero damage.
        if (world.Side != EnumAppSide.Server || attackedEntity is not EntityPlayer tp || !tp.Alive) return;

        var attacker = byEntity as EntityPlayer;
        var aplr = attacker?.Player as IServerPlayer;
        var vplr = tp.Player as IServerPlayer;
        // Cooldown and immunity timestamps share this clock, so they compare directly in
        // milliseconds.
        long now = world.ElapsedMilliseconds;

        // a miss sets the short cooldown and tells the attacker why
        void Miss(string key)
        {
            // With the default missCooldown of 3, the next strike is allowed 3000 ms after the
            // miss.
            byEntity.Attributes.SetLong(ReadyKey, now + (long)(missCooldown * 1000));
            LHNotice.Send(aplr, "lhsap", key);
        }

        // cooldown is kept on the attacker, so switching items can't bypass it
        long readyAt = byEntity.Attributes.GetLong(ReadyKey);
        // A stored time more than ten minutes (600000 ms) ahead is treated as no cooldown at all.
        if (readyAt > now + 600_000) readyAt = 0;            // persisted leftovers from an older session
        if (readyAt > now)
        {
            // This check returns without touching the timestamp, and Ceiling turns 2500 ms
            // remaining into 3 seconds in the notice.
            LHNotice.Send(aplr, "lhsap", "lhinsignia:sap-cooldown-msg", Math.Ceiling((readyAt - now) / 1000.0));
            return;
        }

        // Returns without a miss cooldown, so the attacker can strike again at once.
        if (LHKnockoutSystem.IsKnockedOut(tp)) return;       // already down — nothing to do
        // Immunity is checked before the defences, so an immune victim always gives the immune
        // message.
        if (LHKnockoutSystem.IsImmune(tp, now))
        {
            Miss("lhinsignia:sap-immune-msg");
            return;
        }

        // sneaking with a shield in either hand blocks any sap strike
        if (tp.ServerControls?.Sneak == true &&
            (tp.LeftHandItemSlot?.Itemstack?.Collectible is Vintagestory.GameContent.ItemShield
             || tp.RightHandItemSlot?.Itemstack?.Collectible is Vintagestory.GameContent.ItemShield))
        {
            Miss("lhinsignia:sap-shield-msg");
            return;
        }

        // 正面: a half-angle cone around the victim's own look direction
        var view = tp.Pos.GetViewVector();
        // Only the horizontal parts are kept, so the victim's pitch does not change the cone.
        double vx = view.X, vz = view.Z;
        double vlen = Math.Sqrt(vx * vx + vz * vz);
        double dx = byEntity.Pos.X - tp.Pos.X, dz = byEntity.Pos.Z - tp.Pos.Z;
        double dlen = Math.Sqrt(dx * dx + dz * dz);
        // The cosine of the angle between the victim's look and the direction to the attacker is
        // compared with cos(frontAngle). At the default 70° that is about 0.342, so an attacker
        // within 70° either side of the look counts as in front. When either length is near zero,
        // such as the attacker standing at the victim's X and Z, the cone check is skipped and the
        // strike goes on.
        if (vlen > 0.001 && dlen > 0.001 &&
            (vx * dx + vz * dz) / (vlen * dlen) > Math.Cos(frontAngle * GameMath.DEG2RAD))
        {
            Miss("lhinsignia:sap-front-msg");
            // Unlike the immune and shield misses, front and helmet misses also tell the victim.
            LHNotice.Send(vplr, "lhsap", "lhinsignia:sap-front-victim-msg");
            return;
        }

        // head armour above chain tier defeats the sap
        if (LHArmorPatches.ArmorTierAt(tp, 12) > ChainTier(world))
        {
            // Only a strictly higher tier stops the strike, so a tier equal to the chain helmet's
            // still lets it through.
            Miss("lhinsignia:sap-helmet-msg");
            LHNotice.Send(vplr, "lhsap", "lhinsignia:sap-helmet-victim-msg");
            world.PlaySoundAt(new AssetLocation("game:sounds/held/shieldblock-metal-light"), tp, null, true, 32);
            return;
        }

        var sys = world.Api.ModLoader.GetModSystem<LHKnockoutSystem>(true);
        // A metal helmet too weak to stop the strike still shortens it: the defaults give 4
        // seconds instead of 10.
        float held = HasMetalHelmet(tp) ? helmetSeconds : seconds;
        sys?.KnockOut(tp, held);
        // Only a landed strike sets the full cooldown, 20 seconds by default.
        byEntity.Attributes.SetLong(ReadyKey, now + (long)(cooldown * 1000));

        LHNotice.Send(aplr, "lhsap", "lhinsignia:sap-hit-msg", held);
        LHNotice.Send(vplr, "lhsap", "lhinsignia:sap-victim-msg");
        world.PlaySoundAt(new AssetLocation("game:sounds/player/strike"), tp, null, true, 32);
    }

    // 鎖帷子 — protection tier of the iron chain helmet, resolved once and cached.
    public static int ChainTier(IWorldAccessor world)
    {
        // The cache is static, so the first world that asks fixes the value for the rest of the
        // process.
        if (chainTier != -100) return chainTier;
        // Used when the chain helmet item, its stats supplier or its modifiers are missing, or
        // when the lookup throws.
        int tier = 2;
        try
        {
            var item = world.GetItem(new AssetLocation("game:armor-head-chain-iron"));
            var supplier = item?.GetCollectibleInterface<IWearableStatsSupplier>();
            if (supplier != null)
            {
                // The stats supplier reads from a slot, so a throwaway DummySlot holds a fresh
                // stack.
                var slot = new DummySlot(new ItemStack(item));
                tier = supplier.GetProtectionModifiers(slot)?.ProtectionTier ?? tier;
            }
        }
        catch { /* keep the default */ }
        return chainTier = tier;
    }

    /// <summary>True for an intact armour piece of one of the metal types in the head slot.</summary>
    private static bool HasMetalHelmet(EntityPlayer tp)
    {
        // Index 12 of the character inventory is read as the head slot, the same index passed to
        // ArmorTierAt.
        var inv = tp.Player?.InventoryManager?.GetOwnInventory("character");
        if (inv == null || inv.Count <= 12) return false;
        var stack = inv[12]?.Itemstack;
        // A helmet at zero durability counts as no helmet.
        if (stack == null || stack.Collectible.GetRemainingDurability(stack) <= 0) return false;
        var p = stack.Collectible.Code.Path.Split('-');
        // The code needs at least three parts and an armor prefix before the type part is matched.
        return p.Length >= 3 && p[0] == "armor" && Array.IndexOf(MetalHelmets, p[2]) >= 0;
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // Shows the configured values, so the tooltip follows the lhsap attributes.
        dsc.AppendLine(Lang.Get("lhinsignia:sap-info", seconds, helmetSeconds, cooldown, immune));
    }
}
