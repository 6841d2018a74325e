// Stand-in for the game engine's API, namespace Vintagestory.API.Common.Entities: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Common.Entities
{
	public partial class Entity
	{
		public bool Alive { get; set; }
		public IAnimationManager AnimManager { get; set; }
		public ICoreAPI Api { get; set; }
		public ITreeAttribute Attributes { get; set; } = new TreeAttribute();
		public AssetLocation Code { get; set; }
		public bool CollidedHorizontally { get; set; }
		/// <summary>Ends the entity's life; on the server the host raises the player's death or removes the entity (a player stays until respawn).</summary>
		public void Die(EnumDespawnReason reason, DamageSource damageSourceForDeath = default)
		{
			if (!Alive) return;
			Alive = false;
			if (World is GameHost.ServerWorld sw) sw.Api.Host.OnEntityDied(this, damageSourceForDeath);
		}
		public long EntityId { get; set; }
		/// <summary>
		/// The damage pipeline, on the server: each behaviour's OnEntityReceiveDamage in turn may change the damage,
		/// the health behaviour last (its onDamaged handlers, then the health); at 0 health the entity dies with the source.
		/// True when damage was taken. A dead entity and the client take none.
		/// </summary>
		public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
		{
			if (!Alive || World?.Side != EnumAppSide.Server) return false;
			var health = GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
			foreach (var b in HostBehaviors.ToArray())
				if (b != health) b.OnEntityReceiveDamage(damageSource, ref damage);
			if (health == null) return damage > 0;
			health.OnEntityReceiveDamage(damageSource, ref damage);
			if (health.Health <= 0 && damageSource?.Type != EnumDamageType.Heal) Die(EnumDespawnReason.Death, damageSource);
			return damage > 0;
		}
		/// <summary>This side's behaviours, from the entity type's JSON.</summary>
		internal List<EntityBehavior> HostBehaviors { get; } = new();
		public T GetBehavior<T>() => HostBehaviors.OfType<T>().FirstOrDefault();
		public EntityBehavior GetBehavior(string name) => HostBehaviors.FirstOrDefault(b => b.PropertyName() == name);
		public string GetName() => this is EntityPlayer ep && ep.Player != null ? ep.Player.PlayerName : Code?.Path;
		public Vec3d LocalEyePos { get; set; }
		public bool OnGround { get; set; }
		public EntityPos Pos { get; set; } = new EntityPos();
		public EntityProperties Properties { get; set; }
		public Cuboidf SelectionBox { get; set; }
		public EntityStats Stats { get; set; } = new EntityStats();
		public void TeleportTo(Vec3d position) { Pos ??= new EntityPos(); Pos.X = position.X; Pos.Y = position.Y; Pos.Z = position.Z; }
		public TreeAttribute WatchedAttributes { get; set; } = new TreeAttribute();
		public IWorldAccessor World { get; set; }
	}

	public partial class EntityBehavior
	{
		public EntityBehavior(Entity entity) { this.entity = entity; }
		public virtual void GetInfoText(StringBuilder infotext) { }
		public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
		public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) { }
		public virtual void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled) { }
		public virtual string PropertyName() { return default; }
		public Entity entity { get; set; }
	}

	public partial class EntityClientProperties
	{
		public JsonObject[] BehaviorsAsJsonObj { get; set; }
		public CompositeTexture FirstTexture { get; set; }
		public object Renderer { get; set; }
		public CompositeShape Shape { get; set; }
		public Dictionary<string, CompositeTexture> Textures { get; set; }
	}

	public partial class EntityDespawnData
	{
	}

	public partial class EntityFloatStats
	{
		public Dictionary<string, object> ValuesByKey { get; set; } = new();
	}

	public partial class EntityPos
	{
		public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
		public int Dimension { get; set; }
		public double DistanceTo(Vec3d pos) => Math.Sqrt(SquareDistanceTo(pos));
		/// <summary>The unit vector the entity looks along, from yaw and pitch as the game measures them.</summary>
		public Vec3f GetViewVector()
		{
			float cosPitch = (float)Math.Cos(Pitch);
			return new Vec3f(-cosPitch * (float)Math.Sin(Yaw), (float)Math.Sin(Pitch), -cosPitch * (float)Math.Cos(Yaw));
		}
		public float HeadYaw { get; set; }
		public Vec3d Motion { get; set; } = new Vec3d();
		public float Pitch { get; set; }
		public double SquareDistanceTo(EntityPos pos) => (X - pos.X) * (X - pos.X) + (Y - pos.Y) * (Y - pos.Y) + (Z - pos.Z) * (Z - pos.Z);
		public double SquareDistanceTo(Vec3d pos) => (X - pos.X) * (X - pos.X) + (Y - pos.Y) * (Y - pos.Y) + (Z - pos.Z) * (Z - pos.Z);
		public double SquareHorDistanceTo(Vec3d pos) => (X - pos.X) * (X - pos.X) + (Z - pos.Z) * (Z - pos.Z);
		public double X { get; set; }
		public Vec3d XYZ => new Vec3d(X, Y, Z);
		public double Y { get; set; }
		public float Yaw { get; set; }
		public double Z { get; set; }
	}

	public partial class EntityProperties
	{
		/// <summary>The entity type's JSON after patches (the host reads its server / client behaviours).</summary>
		internal Newtonsoft.Json.Linq.JObject HostJson { get; set; }
		public JsonObject Attributes { get; set; }
		public EntityClientProperties Client { get; set; }
		public AssetLocation Code { get; set; }
	}

	public partial class EntityStats
	{
		readonly Dictionary<string, EntityFloatStats> stats = new();
		public void Remove(string category, string code) { if (stats.TryGetValue(category, out var s)) s.ValuesByKey.Remove(code); }
		public void Set(string category, string code, float value, bool persistent) => this[category].ValuesByKey[code] = value;
		/// <summary>The category's modifiers (created empty on first use).</summary>
		public EntityFloatStats this[string key]
		{
			get => stats.TryGetValue(key, out var s) ? s : stats[key] = new EntityFloatStats();
			set => stats[key] = value;
		}
	}

}
