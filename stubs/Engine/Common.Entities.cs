// Stand-in for the game engine's API, namespace Vintagestory.API.Common.Entities: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Common.Entities
{
	public partial class Entity
	{
		public bool Alive { get; set; }
		public IAnimationManager AnimManager { get; set; }
		public ICoreAPI Api { get; set; }
		public ITreeAttribute Attributes { get; set; }
		public AssetLocation Code { get; set; }
		public bool CollidedHorizontally { get; set; }
		public void Die(EnumDespawnReason reason, DamageSource damageSourceForDeath = default) => throw new NotImplementedException();
		public long EntityId { get; set; }
		public T GetBehavior<T>() => throw new NotImplementedException();
		public EntityBehavior GetBehavior(string name) => throw new NotImplementedException();
		public string GetName() => throw new NotImplementedException();
		public Vec3d LocalEyePos { get; set; }
		public bool OnGround { get; set; }
		public EntityPos Pos { get; set; }
		public EntityProperties Properties { get; set; }
		public Cuboidf SelectionBox { get; set; }
		public EntityStats Stats { get; set; }
		public void TeleportTo(Vec3d position) => throw new NotImplementedException();
		public TreeAttribute WatchedAttributes { get; set; }
		public IWorldAccessor World { get; set; }
	}

	public partial class EntityBehavior
	{
		public EntityBehavior(Entity entity) { }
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
		public Dictionary<string, object> ValuesByKey { get; set; }
	}

	public partial class EntityPos
	{
		public BlockPos AsBlockPos { get; set; }
		public int Dimension { get; set; }
		public double DistanceTo(Vec3d pos) => throw new NotImplementedException();
		public Vec3f GetViewVector() => throw new NotImplementedException();
		public float HeadYaw { get; set; }
		public Vec3d Motion { get; set; }
		public float Pitch { get; set; }
		public double SquareDistanceTo(EntityPos pos) => throw new NotImplementedException();
		public double SquareDistanceTo(Vec3d pos) => throw new NotImplementedException();
		public double SquareHorDistanceTo(Vec3d pos) => throw new NotImplementedException();
		public double X { get; set; }
		public Vec3d XYZ { get; set; }
		public double Y { get; set; }
		public float Yaw { get; set; }
		public double Z { get; set; }
	}

	public partial class EntityProperties
	{
		public JsonObject Attributes { get; set; }
		public EntityClientProperties Client { get; set; }
		public AssetLocation Code { get; set; }
	}

	public partial class EntityStats
	{
		public void Remove(string category, string code) => throw new NotImplementedException();
		public void Set(string category, string code, float value, bool persistent) => throw new NotImplementedException();
		public EntityFloatStats this[string key] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
	}

}
