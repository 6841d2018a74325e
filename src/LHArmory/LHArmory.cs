/*
 * Weapon and armour helpers of the companion library. ItemLHWeapon routes a melee hit's damage
 * through GetDamageToEntity. LHArmorPatches reads armour tiers and the player's height factor.
 * LHArmorySystem hooks every player's damage on the server and lets LHArmoryHooks.AccessoryArmor
 * reduce it, given the height of the hit above the player's feet.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LHCore;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LHArmory
{
	/// <summary>
	/// A melee weapon whose damage to an entity goes through <see cref="GetDamageToEntity"/>; the
	/// base damage, tier and type come from the item's "lhweapon" attributes. Zero deals no damage.
	/// </summary>
	public class ItemLHWeapon : Item
	{
		public override float GetDamageToEntity(float baseDamage, Entity entity, ItemStack itemStack, ref bool isCriticalHit)
			=> baseDamage;

		public override void OnAttackingWith(IWorldAccessor world, Entity byEntity, Entity attackedEntity, ItemSlot itemslot)
		{
			base.OnAttackingWith(world, byEntity, attackedEntity, itemslot);
			if (world?.Side != EnumAppSide.Server || attackedEntity == null || !attackedEntity.Alive) return;
			var conf = Attributes?["lhweapon"];
			bool has = conf != null && conf.Exists;
			bool crit = false;
			float dmg = GetDamageToEntity(has ? conf["damage"].AsFloat(1f) : 1f, attackedEntity, itemslot?.Itemstack, ref crit);
			if (dmg <= 0) return;
			EnumDamageType type = has && Enum.TryParse(conf["damageType"].AsString("BluntAttack"), true, out EnumDamageType t) ? t : EnumDamageType.BluntAttack;
			attackedEntity.ReceiveDamage(new DamageSource
			{
				SourceEntity = byEntity,
				Type = type,
				DamageTier = has ? conf["tier"].AsInt(0) : 0,
			}, dmg);
		}
	}

	/// <summary>Armour tier and body height lookups on the scale of the worn items' protection tiers.</summary>
	public static class LHArmorPatches
	{
		/// <summary>Height of a standard player's selection box, the 1.0 of HeightScale.</summary>
		public const double StandardHeight = 1.85;

		/// <summary>
		/// Protection tier of the armour in a character slot; -1 when there is no inventory, the
		/// slot is empty or out of range, the item is not armour or is worn out; 0 when it gives
		/// no modifiers.
		/// </summary>
		public static int ArmorTierAt(EntityPlayer target, int slotId)
		{
			IInventory inv = target?.Player?.InventoryManager?.GetOwnInventory("character");
			if (inv == null || slotId < 0 || inv.Count <= slotId) return -1;
			ItemSlot slot = inv[slotId];
			ItemStack st = slot?.Itemstack;
			if (st == null) return -1;
			var stats = st.Collectible.GetCollectibleInterface<IWearableStatsSupplier>();
			if (stats == null || !stats.IsArmorType(slot) || st.Collectible.GetRemainingDurability(st) <= 0) return -1;
			return stats.GetProtectionModifiers(slot)?.ProtectionTier ?? 0;
		}

		/// <summary>The entity's height relative to a standard player (1 when unknown).</summary>
		public static double HeightScale(Entity e)
		{
			double h = e?.SelectionBox == null ? 0 : e.SelectionBox.Y2 - e.SelectionBox.Y1;
			return h > 0.05 ? h / StandardHeight : 1.0;
		}
	}

	/// <summary>Hooks other systems set into the armoury's damage path.</summary>
	public static class LHArmoryHooks
	{
		/// <summary>(player, damage, source, hit height above the feet) → damage taken.</summary>
		public static Func<EntityPlayer, float, DamageSource, double, float> AccessoryArmor { get; set; }
	}

	/// <summary>
	/// Server: every player's incoming attack damage passes through LHArmoryHooks.AccessoryArmor.
	/// The entity's health behaviour gets one handler per entity, on join and on respawn.
	/// </summary>
	public class LHArmorySystem : ModSystem
	{
		static readonly ConditionalWeakTable<Entity, object> hooked = new ConditionalWeakTable<Entity, object>();
		ICoreServerAPI sapi;

		public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

		public override void StartServerSide(ICoreServerAPI api)
		{
			sapi = api;
			api.Event.PlayerNowPlaying += p => Hook(p?.Entity);
			api.Event.PlayerRespawn += p => Hook(p?.Entity);
		}

		void Hook(EntityPlayer e)
		{
			if (e == null || hooked.TryGetValue(e, out _)) return;
			var health = e.GetBehavior<EntityBehaviorHealth>();
			if (health == null) return;
			hooked.Add(e, new object());
			health.onDamaged += (dmg, src) => Damage(e, dmg, src);
		}

		/// <summary>Only attacks are reduced; a throwing hook leaves the damage as it was.</summary>
		float Damage(EntityPlayer e, float dmg, DamageSource src)
		{
			var hook = LHArmoryHooks.AccessoryArmor;
			if (hook == null || src == null || dmg <= 0) return dmg;
			if (src.Type != EnumDamageType.BluntAttack && src.Type != EnumDamageType.SlashingAttack && src.Type != EnumDamageType.PiercingAttack) return dmg;
			try { return hook(e, dmg, src, HitY(e, src)); }
			catch (Exception ex)
			{
				sapi.Logger.Error("[lharmory] accessory armour hook threw: {0}", ex);
				return dmg;
			}
		}

		/// <summary>
		/// Height of the hit above the target's feet, within its body: a projectile hits where it
		/// is; a melee attacker hits where its view line reaches the target; no source hits mid-body.
		/// </summary>
		public static double HitY(Entity target, DamageSource src)
		{
			double height = LHArmorPatches.HeightScale(target) * LHArmorPatches.StandardHeight;
			Entity from = src.SourceEntity;
			Entity cause = src.GetCauseEntity() ?? from;
			double y;
			if (from == null) y = height / 2;
			else if (from != cause) y = from.Pos.Y - target.Pos.Y;
			else
			{
				double eye = from.Pos.Y + (from.LocalEyePos?.Y ?? 1.5);
				Vec3f v = from.Pos.GetViewVector();
				double dx = target.Pos.X - from.Pos.X, dz = target.Pos.Z - from.Pos.Z;
				double flat = Math.Sqrt(v.X * v.X + v.Z * v.Z);
				double along = flat < 1e-3 ? 0 : Math.Sqrt(dx * dx + dz * dz) / flat;
				y = eye + v.Y * along - target.Pos.Y;
			}
			return Math.Clamp(y, 0, height);
		}
	}
}
