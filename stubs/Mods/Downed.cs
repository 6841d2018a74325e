// Stand-in for the Downed mod (mod id "downed"), which the mod reaches only by name: a player brought to 0 health is
// downed (watched "downed") instead of dying; on the client DownedHudController.OnGiveUpTick counts how long the
// give-up key is held and, after GiveUpHoldSeconds, the player gives up and dies. The host loads it only when
// GameHost.EnabledMods holds "downed".
using System.Runtime.CompilerServices;
using ProtoBuf;

namespace Downed
{
	/// <summary>The client's request to give up while downed.</summary>
	[ProtoContract]
	public class GiveUpMsg
	{
		[ProtoMember(1)] public bool GiveUp;
	}

	/// <summary>Downs a player instead of killing them; a downed player who gives up dies.</summary>
	public class DownedModSystem : ModSystem
	{
		public const string Channel = "downed";
		/// <summary>The watched bool that marks a downed player.</summary>
		public const string DownedKey = "downed";
		/// <summary>This client's give-up HUD (null on the server).</summary>
		public DownedHudController Hud { get; private set; }

		public override void Start(ICoreAPI api) => api.Network.RegisterChannel(Channel).RegisterMessageType<GiveUpMsg>();

		public override void StartServerSide(ICoreServerAPI api)
		{
			api.Event.PlayerNowPlaying += p => Hook(p.Entity);
			api.Event.PlayerRespawn += p => SetDowned(p.Entity, false);
			api.Network.GetChannel(Channel).SetMessageHandler<GiveUpMsg>((p, msg) =>
			{
				var e = p.Entity;
				if (!msg.GiveUp || e == null || !e.WatchedAttributes.GetBool(DownedKey, false)) return;
				SetDowned(e, false);
				e.Die(EnumDespawnReason.Death, new DamageSource { SourceEntity = e });
			});
		}

		public override void StartClientSide(ICoreClientAPI api)
		{
			Hud = new DownedHudController(api);
			api.Event.RegisterGameTickListener(Hud.OnGiveUpTick, 50);
		}

		/// <summary>A blow that would bring the player to 0 health downs them at up to 1 health left; a downed player takes blows in full.</summary>
		static void Hook(EntityPlayer e)
		{
			var health = e?.GetBehavior<EntityBehaviorHealth>();
			if (health == null) return;
			health.onDamaged += (dmg, src) =>
			{
				if (src?.Type == EnumDamageType.Heal || dmg < health.Health || e.WatchedAttributes.GetBool(DownedKey, false)) return dmg;
				SetDowned(e, true);
				return Math.Max(0f, health.Health - 1f);
			};
		}

		static void SetDowned(Entity e, bool downed)
		{
			if (e == null) return;
			e.WatchedAttributes.SetBool(DownedKey, downed);
			e.WatchedAttributes.MarkPathDirty(DownedKey);
		}
	}

	/// <summary>The downed player's give-up control: holding the key for GiveUpHoldSeconds gives up.</summary>
	public class DownedHudController
	{
		readonly ICoreClientAPI capi;
		public DownedHudController(ICoreClientAPI capi) { this.capi = capi; }

		/// <summary>Whether the give-up key is held down now.</summary>
		public bool Holding { get; set; }
		/// <summary>How long the key has been held while downed.</summary>
		public float HeldSeconds { get; private set; }
		/// <summary>How long the key must be held to give up.</summary>
		public float GiveUpHoldSeconds { get; set; } = 3f;

		/// <summary>Counts the hold while the local player is downed; at GiveUpHoldSeconds asks the server to give up. Not inlined, so a patch of it always runs.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnGiveUpTick(float dt)
		{
			var e = capi.World.Player?.Entity;
			if (e == null || !Holding || !e.WatchedAttributes.GetBool(DownedModSystem.DownedKey, false)) { HeldSeconds = 0; return; }
			HeldSeconds += dt;
			if (HeldSeconds < GiveUpHoldSeconds) return;
			HeldSeconds = 0;
			Holding = false;
			capi.Network.GetChannel(DownedModSystem.Channel).SendPacket(new GiveUpMsg { GiveUp = true });
		}
	}
}
