// Stand-in for the game engine's host: each side's world (items, blocks, entities, blocks placed, calendar), the server's save game, and the sync that copies server state to a client's world.
namespace GameHost
{
	/// <summary>The calendar: one game hour passes every two real minutes of host time, as in the game's default speed.</summary>
	public class HostCalendar : IGameCalendar
	{
		readonly GameHost host;
		/// <summary>Game hours at host time 0 (the host starts at noon of day 1).</summary>
		public double StartHours { get; set; } = 36;
		internal HostCalendar(GameHost host) { this.host = host; }
		public float SpeedOfTime => 60f;
		public float CalendarSpeedMul => 0.5f;
		public int DaysPerMonth => 9;
		public double TotalHours => StartHours + (host.ElapsedMilliseconds - host.StartMilliseconds) / 1000.0 * SpeedOfTime * CalendarSpeedMul / 3600.0;
		public double TotalDays => TotalHours / 24.0;
	}

	/// <summary>The server's save data: named byte blobs.</summary>
	public class HostSaveGame : ISaveGame
	{
		public Dictionary<string, byte[]> Data { get; } = new();
		public byte[] GetData(string name) => Data.TryGetValue(name, out var d) ? d : null;
		public void StoreData(string name, byte[] value) => Data[name] = value;
	}

	/// <summary>The blocks placed in one world, by position, with their block entities.</summary>
	public class HostBlockAccessor : IBlockAccessor
	{
		readonly HostWorld world;
		internal readonly Dictionary<(int, int, int, int), int> Ids = new();
		internal readonly Dictionary<(int, int, int, int), BlockEntity> Entities = new();
		internal HostBlockAccessor(HostWorld world) { this.world = world; }
		static (int, int, int, int) Key(BlockPos p) => (p.X, p.Y, p.Z, p.dimension);

		public Block GetBlock(BlockPos pos) => world.GetBlock(Ids.TryGetValue(Key(pos), out int id) ? id : 0);
		public Block GetBlock(BlockPos pos, int layer) => layer == BlockLayersAccess.Fluid ? world.GetBlock(0) : GetBlock(pos);
		public Block GetBlock(AssetLocation code) => world.GetBlock(code);
		public BlockEntity GetBlockEntity(BlockPos position) => Entities.TryGetValue(Key(position), out var be) ? be : null;
		public T GetBlockEntity<T>(BlockPos position) => GetBlockEntity(position) is T t ? t : default;
		public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => new HostChunk(this, chunkX, chunkY, chunkZ);
		public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => GetChunk(pos.X >> 5, pos.Y >> 5, pos.Z >> 5);
		public int GetLightLevel(BlockPos pos, EnumLightLevelType type) => type == EnumLightLevelType.TimeOfDaySunLight ? 22 : 0;
		public Vec4f GetLightRGBs(BlockPos pos) => new Vec4f(1, 1, 1, 1);
		public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);

		/// <summary>Places the block; a block with an entity class gets its block entity, initialized, then told it was placed.</summary>
		public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack)
		{
			var key = Key(pos);
			if (Entities.Remove(key, out var old)) world.Api.Guard("OnBlockRemoved", old.OnBlockRemoved);
			if (blockId == 0) { Ids.Remove(key); return; }
			Ids[key] = blockId;
			Block block = world.GetBlock(blockId);
			if (block?.HostEntityClass == null || !world.Api.BlockEntityClasses.TryGetValue(block.HostEntityClass, out Type type)) return;
			var be = (BlockEntity)Activator.CreateInstance(type);
			be.Block = block; be.Pos = pos.Copy();
			Entities[key] = be;
			world.Api.Guard("BlockEntity.Initialize", () => be.Initialize(world.Api));
			if (world.Side == EnumAppSide.Server) world.Api.Guard("BlockEntity.OnBlockPlaced", () => be.OnBlockPlaced(byItemstack));
			world.MarkBlockEntityDirty(be);
		}

		/// <summary>Breaks the block as the game does: the block's OnBlockBroken (drops), or removal when it has none; then the neighbours hear of it.</summary>
		public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier)
		{
			Block block = GetBlock(pos);
			if (block == null || block.BlockId == 0) return;
			world.Api.Guard("OnBlockBroken", () => block.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier));
			if (GetBlock(pos)?.BlockId == block.BlockId) SetBlock(0, pos);
			NotifyNeighbours(pos);
		}

		/// <summary>On the server, each of the six neighbours' blocks hears that the block at pos changed (OnNeighbourBlockChange).</summary>
		internal void NotifyNeighbours(BlockPos pos)
		{
			if (world.Side != EnumAppSide.Server) return;
			foreach (var (dx, dy, dz) in new[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) })
			{
				var neib = new BlockPos(pos.X + dx, pos.Y + dy, pos.Z + dz, pos.dimension);
				Block block = GetBlock(neib);
				if (block.BlockId != 0) world.Api.Guard("OnNeighbourBlockChange " + block.Code, () => block.OnNeighbourBlockChange(world, neib, pos.Copy()));
			}
		}
	}

	/// <summary>A 32-block chunk's view of its block entities.</summary>
	public class HostChunk : IWorldChunk
	{
		readonly HostBlockAccessor ba; readonly int cx, cy, cz;
		internal HostChunk(HostBlockAccessor ba, int cx, int cy, int cz) { this.ba = ba; this.cx = cx; this.cy = cy; this.cz = cz; }
		public Dictionary<BlockPos, BlockEntity> BlockEntities => ba.Entities.Where(kv => kv.Key.Item1 >> 5 == cx && kv.Key.Item2 >> 5 == cy && kv.Key.Item3 >> 5 == cz).ToDictionary(kv => kv.Value.Pos, kv => kv.Value);
	}

	/// <summary>What both sides' worlds hold: collectibles, entities, blocks placed, sounds played.</summary>
	public abstract class HostWorld : IWorldAccessor
	{
		public HostApi Api { get; }
		public HostBlockAccessor BlockAccessor { get; }
		public Dictionary<long, Entity> Entities { get; } = new();
		public List<Item> Items { get; } = new();
		public List<Block> Blocks { get; } = new();
		/// <summary>Sounds played, as "code@x,y,z".</summary>
		public List<string> Sounds { get; } = new();
		internal readonly HashSet<BlockEntity> DirtyBlockEntities = new();

		protected HostWorld(HostApi api)
		{
			Api = api;
			BlockAccessor = new HostBlockAccessor(this);
			Blocks.Add(new Block { Code = new AssetLocation("game", "air"), BlockId = 0, Replaceable = 9999, SideSolid = new bool[6], CollisionBoxes = null });
		}

		ICoreAPI IWorldAccessor.Api => Api;
		IBlockAccessor IWorldAccessor.BlockAccessor => BlockAccessor;
		public EnumAppSide Side => Api.Side;
		public ILogger Logger => Api.Logger;
		public IGameCalendar Calendar => Api.Host.Calendar;
		public ILandClaimAPI Claims => new HostClaims(this);
		public long ElapsedMilliseconds => Api.Host.ElapsedMilliseconds;
		public Random Rand { get; } = new Random(1);
		public IList<CollectibleObject> Collectibles => Items.Cast<CollectibleObject>().Concat(Blocks).ToList();
		public IList<EntityProperties> EntityTypes => Api.Host.EntityTypes.Values.ToList();
		public abstract IPlayer[] AllOnlinePlayers { get; }
		public abstract IPlayer PlayerByUid(string playerUid);

		internal static string Key(AssetLocation code) => code == null ? null : (code.Domain ?? "game") + ":" + code.Path;
		public Block GetBlock(AssetLocation blockCode) => Blocks.FirstOrDefault(b => Key(b.Code) == Key(blockCode));
		public Block GetBlock(int blockId) => blockId >= 0 && blockId < Blocks.Count ? Blocks[blockId] : null;
		public Item GetItem(AssetLocation itemCode) => Items.FirstOrDefault(i => Key(i.Code) == Key(itemCode));
		public Entity GetEntityById(long entityId) => Entities.TryGetValue(entityId, out var e) ? e : null;
		public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => Api.EventApi.RegisterCallback(onDelayedCallback, millisecondDelay);

		public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer, bool randomizePitch, float range = default, float volume = default)
			=> Sounds.Add($"{Key(location)}@{atEntity?.Pos?.X:0.#},{atEntity?.Pos?.Y:0.#},{atEntity?.Pos?.Z:0.#}");
		public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = default, bool randomizePitch = default, float range = default, float volume = default)
			=> Sounds.Add($"{Key(location)}@{pos?.X},{pos?.Y},{pos?.Z}");
		public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume)
			=> Sounds.Add($"{Key(location)}@{posx:0.#},{posy:0.#},{posz:0.#}");

		/// <summary>
		/// Walks the segment from fromPos to toPos through the world's blocks, in steps of a twentieth of a block: blockSelection is the first block
		/// that bfilter accepts, with the face the ray entered by, or null when none does. Entities are not traced: entitySelection is left as it is.
		/// </summary>
		public void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, Func<BlockPos, Block, bool> bfilter, Func<Entity, bool> efilter)
		{
			blockSelection = null;
			double dx = toPos.X - fromPos.X, dy = toPos.Y - fromPos.Y, dz = toPos.Z - fromPos.Z;
			int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy + dz * dz) * 20));
			BlockPos prev = null;
			for (int i = 0; i <= steps; i++)
			{
				double t = (double)i / steps;
				var pos = new BlockPos((int)Math.Floor(fromPos.X + dx * t), (int)Math.Floor(fromPos.Y + dy * t), (int)Math.Floor(fromPos.Z + dz * t), 0);
				if (pos.Equals(prev)) continue;
				if (bfilter == null || bfilter(pos, BlockAccessor.GetBlock(pos)))
				{
					// Entered from the previous block: the face toward it (the start block's face is the one the ray leaves from, reversed).
					var (fx, fy, fz) = prev == null ? (-Math.Sign(dx), -Math.Sign(dy), -Math.Sign(dz)) : (prev.X - pos.X, prev.Y - pos.Y, prev.Z - pos.Z);
					var face = fx > 0 ? BlockFacing.EAST : fx < 0 ? BlockFacing.WEST : fz > 0 ? BlockFacing.SOUTH : fz < 0 ? BlockFacing.NORTH : fy > 0 ? BlockFacing.UP : BlockFacing.UP.Opposite;
					blockSelection = new BlockSelection { Position = pos, Face = face };
					return;
				}
				prev = pos;
			}
		}

		internal void MarkBlockEntityDirty(BlockEntity be) { if (Side == EnumAppSide.Server) DirtyBlockEntities.Add(be); }

		/// <summary>Gives the entity its id, world and this side's behaviours from its entity type, and adds it.</summary>
		internal void AddEntity(Entity e, EntityProperties type)
		{
			e.World = this; e.Api = Api; e.Properties = type;
			e.HostBehaviors.Clear();
			foreach (string code in Api.Host.BehaviorCodes(type, Side))
			{
				if (!Api.EntityBehaviorClasses.TryGetValue(code, out Type bt)) { Api.Logger.Warning("Entity {0}: no behaviour class {1}", Key(type?.Code), code); continue; }
				Api.Guard("Entity behaviour " + code, () => e.HostBehaviors.Add((EntityBehavior)Activator.CreateInstance(bt, e)));
			}
			Entities[e.EntityId] = e;
		}
	}

	/// <summary>The server's world: players, entity spawning, item drops, entity packets.</summary>
	public class ServerWorld : HostWorld, IServerWorldAccessor
	{
		readonly ServerApi sapi;
		long lastEntityId;
		internal ServerWorld(ServerApi api) : base(api) { sapi = api; }

		public override IPlayer[] AllOnlinePlayers => Api.Host.Players.Where(p => p.ConnectionState == EnumClientState.Playing).ToArray();
		IServerPlayer[] IServerWorldAccessor.AllOnlinePlayers => Api.Host.Players.Where(p => p.ConnectionState == EnumClientState.Playing).ToArray();
		public IPlayer[] AllPlayers => Api.Host.Players.ToArray();
		public override IPlayer PlayerByUid(string playerUid) => Api.Host.Players.FirstOrDefault(p => p.PlayerUID == playerUid);
		public EntityPos DefaultSpawnPosition { get; } = new EntityPos { X = 512.5, Y = 110, Z = 512.5 };

		/// <summary>Adds a new entity to the server world and raises the spawn event; <paramref name="init"/> runs on the entity with its behaviours before the event. The clients get copies on the next sync.</summary>
		public Entity Spawn(Entity e, EntityProperties type, Action<Entity> init = null)
		{
			e.EntityId = ++lastEntityId;
			e.Alive = true;
			AddEntity(e, type);
			if (init != null) Api.Guard("Entity init", () => init(e));
			sapi.Event.RaiseEntitySpawn(e);
			return e;
		}

		/// <summary>Removes the entity and raises the despawn event.</summary>
		public void Despawn(Entity e, EntityDespawnData data = null)
		{
			if (!Entities.Remove(e.EntityId)) return;
			sapi.Event.RaiseEntityDespawn(e, data ?? new EntityDespawnData());
		}

		public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches)
			=> Entities.Values.Where(e => e.Pos != null && Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange
				&& Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e))).ToArray();

		public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = default)
		{
			var e = new EntityItem { Itemstack = itemstack, Code = new AssetLocation("game", "item"), Pos = new EntityPos { X = position.X, Y = position.Y, Z = position.Z } };
			return Spawn(e, null);
		}

		internal void ReceiveEntityPacket(HostPlayer from, long entityId, int packetId, byte[] data)
		{
			if (!Entities.TryGetValue(entityId, out var e)) return;
			var handling = (EnumHandling)(-1);
			foreach (var b in e.HostBehaviors.ToArray())
			{
				Api.Guard("OnReceivedClientPacket " + b.GetType().Name, () => b.OnReceivedClientPacket(from, packetId, data, ref handling));
				if (handling == EnumHandling.PreventSubsequent) break;
			}
		}
	}

	/// <summary>One client's world: copies of the server's entities and block entities, particles and camera shakes.</summary>
	public class ClientWorld : HostWorld, IClientWorldAccessor
	{
		readonly ClientApi capi;
		internal ClientWorld(ClientApi api) : base(api) { capi = api; }

		IList<Item> IClientWorldAccessor.Items => Items;
		public IClientPlayer Player => capi.Player.ClientPlayer;
		public override IPlayer[] AllOnlinePlayers => Api.Host.Players.Select(p => (IPlayer)p.ClientCopies.GetValueOrDefault(capi)).Where(p => p != null).ToArray();
		public override IPlayer PlayerByUid(string playerUid) => AllOnlinePlayers.FirstOrDefault(p => p.PlayerUID == playerUid);
		public int ParticlesSpawned { get; private set; }
		public float CameraShake { get; private set; }
		public void AddCameraShake(float strength) => CameraShake += strength;
		public void SpawnParticles(SimpleParticleProperties particlePropertiesProvider, IPlayer dualCallByPlayer = default) => ParticlesSpawned++;

		/// <summary>The engine's sync: the server's entities (position, watched attributes) and dirty block entities copied into this world.</summary>
		internal void SyncFrom(ServerWorld server)
		{
			foreach (var se in server.Entities.Values)
			{
				if (!Entities.TryGetValue(se.EntityId, out var ce))
				{
					ce = (Entity)Activator.CreateInstance(se.GetType());
					ce.EntityId = se.EntityId; ce.Code = se.Code;
					if (se is EntityItem si) ((EntityItem)ce).Itemstack = si.Itemstack?.Clone();
					if (se is EntityPlayer sp) { ((EntityPlayer)ce).PlayerUID = sp.PlayerUID; }
					ce.Pos = new EntityPos();
					AddEntity(ce, se.Properties);
					if (ce is EntityPlayer cp) Api.Host.PlayerOfEntity(se)?.AttachClientCopy(capi, cp);
				}
				if (se.WatchedAttributes != null) Api.Guard("WatchedAttributes sync", () => ce.WatchedAttributes = (TreeAttribute)se.WatchedAttributes.Clone());
				if (se.Stats != null) ce.Stats = se.Stats.HostCopy();
				ce.Alive = se.Alive;
				CopyPos(se.Pos, ce.Pos);
			}
			foreach (long id in Entities.Keys.Where(id => !server.Entities.ContainsKey(id)).ToArray()) Entities.Remove(id);

			foreach (var kv in server.BlockAccessor.Ids) BlockAccessor.Ids[kv.Key] = kv.Value;
			foreach (var key in BlockAccessor.Ids.Keys.Where(k => !server.BlockAccessor.Ids.ContainsKey(k)).ToArray())
			{
				BlockAccessor.Ids.Remove(key);
				if (BlockAccessor.Entities.Remove(key, out var gone)) Api.Guard("OnBlockRemoved", gone.OnBlockRemoved);
			}
			foreach (var sbe in server.DirtyBlockEntities)
			{
				var key = (sbe.Pos.X, sbe.Pos.Y, sbe.Pos.Z, sbe.Pos.dimension);
				if (!server.BlockAccessor.Entities.ContainsKey(key)) continue;
				if (!BlockAccessor.Entities.TryGetValue(key, out var cbe))
				{
					cbe = (BlockEntity)Activator.CreateInstance(sbe.GetType());
					cbe.Block = GetBlock(sbe.Block.BlockId); cbe.Pos = sbe.Pos.Copy();
					BlockAccessor.Entities[key] = cbe;
					Api.Guard("BlockEntity.Initialize", () => cbe.Initialize(Api));
				}
				var tree = new TreeAttribute();
				Api.Guard("ToTreeAttributes " + sbe.GetType().Name, () => sbe.ToTreeAttributes(tree));
				Api.Guard("FromTreeAttributes " + cbe.GetType().Name, () => cbe.FromTreeAttributes(tree, this));
			}
		}

		static void CopyPos(EntityPos from, EntityPos to)
		{
			if (from == null) return;
			to.X = from.X; to.Y = from.Y; to.Z = from.Z; to.Yaw = from.Yaw; to.Pitch = from.Pitch; to.HeadYaw = from.HeadYaw; to.Dimension = from.Dimension;
		}
	}
}
