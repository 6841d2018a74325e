/*
 * Shares animations that a player's own client starts on its entity with the other clients. Each
 * client watches its local player for animations whose code starts with a registered prefix and
 * sends starts and stops to the server; the server relays them, with the entity id, to everyone
 * else, remembers what is running for players who join later, and stops it when the player leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace LHCore
{
	/// <summary>One animation started or stopped on a player's entity.</summary>
	[ProtoContract]
	public class OwnAnimMsg
	{
		[ProtoMember(1)] public long EntityId;
		[ProtoMember(2)] public string Code;
		[ProtoMember(3)] public bool Active;
	}

	/// <summary>Syncs the registered own-client animations of each player to the other clients.</summary>
	public class LHOwnAnimSyncSystem : ModSystem
	{
		public const string Channel = "lhownanim";
		static readonly HashSet<string> prefixes = new HashSet<string>();

		ICoreServerAPI sapi;
		IServerNetworkChannel sch;
		/// <summary>Server: codes running per player entity id.</summary>
		readonly Dictionary<long, HashSet<string>> running = new Dictionary<long, HashSet<string>>();

		ICoreClientAPI capi;
		IClientNetworkChannel cch;
		/// <summary>Client: codes seen on the local player, and the ones last reported as running.</summary>
		readonly HashSet<string> known = new HashSet<string>(), sent = new HashSet<string>();

		/// <summary>Animations whose code starts with this prefix are synced.</summary>
		public static void Register(string animPrefix)
		{
			if (string.IsNullOrEmpty(animPrefix)) return;
			lock (prefixes) prefixes.Add(animPrefix);
		}

		static bool Synced(string code)
		{
			if (string.IsNullOrEmpty(code)) return false;
			lock (prefixes) return prefixes.Any(p => code.StartsWith(p, StringComparison.Ordinal));
		}

		public override void Start(ICoreAPI api)
		{
			api.Network.RegisterChannel(Channel).RegisterMessageType<OwnAnimMsg>();
		}

		public override void StartServerSide(ICoreServerAPI api)
		{
			sapi = api;
			sch = api.Network.GetChannel(Channel);
			sch.SetMessageHandler<OwnAnimMsg>(OnClientAnim);
			api.Event.PlayerNowPlaying += CatchUp;
			api.Event.PlayerLeave += Forget;
		}

		void OnClientAnim(IServerPlayer from, OwnAnimMsg m)
		{
			if (from?.Entity == null || m == null || !Synced(m.Code)) return;
			long id = from.Entity.EntityId;
			if (!running.TryGetValue(id, out var set)) running[id] = set = new HashSet<string>();
			// Repeats change nothing and are not relayed.
			if (m.Active ? !set.Add(m.Code) : !set.Remove(m.Code)) return;
			Relay(from, new OwnAnimMsg { EntityId = id, Code = m.Code, Active = m.Active });
		}

		void Relay(IServerPlayer from, OwnAnimMsg msg)
		{
			var others = sapi.World.AllOnlinePlayers.Where(p => p != null && p != from).ToArray();
			if (others.Length > 0) sch.SendPacket(msg, others);
		}

		void CatchUp(IServerPlayer joined)
		{
			foreach (var kv in running)
				foreach (string code in kv.Value)
					if (joined?.Entity == null || kv.Key != joined.Entity.EntityId)
						sch.SendPacket(new OwnAnimMsg { EntityId = kv.Key, Code = code, Active = true }, joined);
		}

		void Forget(IServerPlayer left)
		{
			if (left?.Entity == null || !running.TryGetValue(left.Entity.EntityId, out var set)) return;
			running.Remove(left.Entity.EntityId);
			foreach (string code in set) Relay(left, new OwnAnimMsg { EntityId = left.Entity.EntityId, Code = code, Active = false });
		}

		public override void StartClientSide(ICoreClientAPI api)
		{
			capi = api;
			cch = api.Network.GetChannel(Channel);
			cch.SetMessageHandler<OwnAnimMsg>(OnServerAnim);
			api.Event.RegisterGameTickListener(LHTicks.W("OwnAnimSync Watch", Watch), 100);
		}

		/// <summary>
		/// The local player's synced animations: the held item's third-person use animation, and any
		/// code seen before that the animation manager still runs.
		/// </summary>
		void Watch(float dt)
		{
			EntityPlayer me = capi.World?.Player?.Entity;
			if (me == null) return;
			var now = new HashSet<string>();
			ItemSlot slot = me.RightHandItemSlot;
			string tp = slot?.Itemstack?.Collectible?.GetHeldTpUseAnimation(slot, me);
			if (Synced(tp)) { now.Add(tp); known.Add(tp); }
			if (me.AnimManager != null)
				foreach (string code in known)
					if (me.AnimManager.IsAnimationActive(code)) now.Add(code);
			foreach (string code in now)
				if (sent.Add(code)) cch.SendPacket(new OwnAnimMsg { Code = code, Active = true });
			foreach (string code in sent.Where(c => !now.Contains(c)).ToList())
			{
				sent.Remove(code);
				cch.SendPacket(new OwnAnimMsg { Code = code, Active = false });
			}
		}

		void OnServerAnim(OwnAnimMsg m)
		{
			if (m == null || !Synced(m.Code) || m.EntityId == capi.World?.Player?.Entity?.EntityId) return;
			IAnimationManager am = capi.World?.GetEntityById(m.EntityId)?.AnimManager;
			if (am == null) return;
			if (!m.Active) am.StopAnimation(m.Code);
			else if (!am.IsAnimationActive(m.Code)) am.TryStartAnimation(new AnimationMetaData { Code = m.Code, Animation = m.Code });
		}
	}
}
