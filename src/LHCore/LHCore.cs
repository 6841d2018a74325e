/*
 * Shared helpers of the companion library that the mod calls on both sides: the bridge delegates
 * other mods read, the guarded tick wrapper, knock-out and Verva lookups, and named stat
 * modifiers. LHCoreSystem only hands the side's logger to the tick wrapper.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LHCore
{
	/// <summary>
	/// Entry points this mod sets for other mods (guards, captors, poisons). A null delegate means
	/// the providing system is not running on this server.
	/// </summary>
	public static class LHBridge
	{
		/// <summary>An NPC (first) binds a player (second); true when the bind took.</summary>
		public static Func<Entity, EntityPlayer, bool> BindCaptive { get; set; }
		/// <summary>Clears the punishment record of a player UID; true when there was one.</summary>
		public static Func<string, bool> ClearPunish { get; set; }
		/// <summary>Punishment boards within a radius of an entity.</summary>
		public static Func<Entity, double, BlockPos[]> FindBoards { get; set; }
		/// <summary>Knocks an entity out for the given seconds.</summary>
		public static Action<Entity, float> KnockOut { get; set; }
		/// <summary>Leads a captive (first) on the leash of the second entity; a null captive stops leading.</summary>
		public static Action<EntityPlayer, Entity> LeadCaptive { get; set; }
		/// <summary>Locks a captive into the board at the position for the given minutes.</summary>
		public static Func<BlockPos, EntityPlayer, Entity, int, bool> LockCaptive { get; set; }
		/// <summary>Wakes a knocked-out entity, with or without the immunity window.</summary>
		public static Action<Entity, bool> Wake { get; set; }
		/// <summary>Records that a player was poisoned with the named poison.</summary>
		public static Action<IServerPlayer, string> WitnessPoison { get; set; }
	}

	/// <summary>
	/// Wraps tick listeners so that one throw is logged with its label instead of killing the
	/// listener. Repeats of the same message under the same label are counted, not logged again.
	/// </summary>
	public static class LHTicks
	{
		static ILogger log;
		static readonly Dictionary<string, string> lastError = new Dictionary<string, string>();

		/// <summary>Set by LHCoreSystem: the server's logger wins over a client's.</summary>
		internal static void UseLogger(ICoreAPI api)
		{
			if (api?.Logger != null && (log == null || api.Side == EnumAppSide.Server)) log = api.Logger;
		}

		public static Action<float> W(string name, Action<float> tick)
		{
			if (tick == null) throw new ArgumentNullException(nameof(tick));
			return dt =>
			{
				try { tick(dt); }
				catch (Exception e) { Report(name, e); }
			};
		}

		static void Report(string name, Exception e)
		{
			string msg = e.GetType().Name + ": " + e.Message;
			lock (lastError)
			{
				// The first throw and every change of message are logged in full.
				if (lastError.TryGetValue(name ?? "", out string prev) && prev == msg) return;
				lastError[name ?? ""] = msg;
			}
			if (log != null) log.Error("[lhcore] tick '{0}' threw: {1}", name, e);
			else Console.Error.WriteLine("[lhcore] tick '" + name + "' threw: " + e);
		}
	}

	/// <summary>Hands the side's logger to <see cref="LHTicks"/> before the other systems start.</summary>
	public class LHCoreSystem : ModSystem
	{
		public override double ExecuteOrder() => 0;

		public override void Start(ICoreAPI api) => LHTicks.UseLogger(api);
	}

	/// <summary>State keys shared with other mods, read the same way on server and client.</summary>
	public static class LHKeys
	{
		/// <summary>The knock-out countdown that LHKnockoutSystem syncs to clients.</summary>
		public const string KnockoutLeft = "lhkoLeft";
		/// <summary>Watched tree the Verva vials write: effect code → seconds left.</summary>
		public const string VervaTree = "lhverva";

		public static bool IsKnockedOut(Entity e)
			=> e?.WatchedAttributes != null && e.WatchedAttributes.GetFloat(KnockoutLeft) > 0;

		/// <summary>Seconds left of a Verva effect on the entity, 0 when it is not active.</summary>
		public static float VervaFx(Entity e, string code)
		{
			if (e?.WatchedAttributes == null || string.IsNullOrEmpty(code)) return 0f;
			ITreeAttribute fx = e.WatchedAttributes.GetTreeAttribute(VervaTree);
			return fx == null ? 0f : Math.Max(0f, fx.GetFloat(code, 0f));
		}
	}

	/// <summary>
	/// Named modifiers on an entity's stats (stat → modifier code → value). Modifiers are
	/// persistent, so they survive a reconnect until removed.
	/// </summary>
	public static class LHStats
	{
		public static bool TryGet(Entity e, string stat, string code, out float value)
		{
			value = 0f;
			EntityFloatStats s = e?.Stats?[stat];
			if (s?.ValuesByKey == null || !s.ValuesByKey.TryGetValue(code, out object v) || v == null) return false;
			value = ValueOf(v);
			return true;
		}

		public static void SetIfChanged(Entity e, string stat, string code, float value)
		{
			if (e?.Stats == null) return;
			if (TryGet(e, stat, code, out float old) && Math.Abs(old - value) < 1e-5f) return;
			e.Stats.Set(stat, code, value, true);
		}

		public static void RemoveIfPresent(Entity e, string stat, string code)
		{
			if (e?.Stats == null) return;
			if (e.Stats[stat]?.ValuesByKey?.ContainsKey(code) == true) e.Stats.Remove(stat, code);
		}

		/// <summary>A stored modifier is a number or a stat object with a Value member.</summary>
		static float ValueOf(object v)
		{
			if (v is float f) return f;
			if (v is IConvertible) return Convert.ToSingle(v, System.Globalization.CultureInfo.InvariantCulture);
			var t = v.GetType();
			object inner = t.GetProperty("Value")?.GetValue(v) ?? t.GetField("Value")?.GetValue(v);
			return inner == null ? 0f : ValueOf(inner);
		}
	}
}
