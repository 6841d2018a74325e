// Stand-in for the game engine's host program: one server and one client per joined player in one process, in memory; loads the mod, runs time, delivers packets, syncs, takes chat.
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace GameHost
{
	/// <summary>
	/// Plays the game's part: <c>new GameHost(modFolder, modAssembly).Start()</c> loads the mod's systems and assets on the server,
	/// <see cref="Join"/> adds a player with its client, <see cref="Chat"/> types a line for a player, <see cref="Run"/> advances time.
	/// </summary>
	public partial class GameHost : IDisposable
	{
		/// <summary>Path of the player's entity type, which entity patches target.</summary>
		public const string PlayerEntityFile = "game:entities/humanoid/player";
		readonly Assembly[] modAssemblies;
		readonly List<Action> pending = new();
		public string ModFolder { get; }
		/// <summary>The folder whose assets/game holds the engine's own item and entity types (by default the stubs folder beside the mod's).</summary>
		public string VanillaFolder { get; set; }
		public HostAssets Assets { get; private set; }
		public ServerApi Server { get; }
		public List<HostPlayer> Players { get; } = new();
		public IEnumerable<ClientApi> Clients => Players.Select(p => p.Client).Where(c => c != null);
		/// <summary>Mod ids IsModEnabled answers true for: the game's own, plus the mod's modinfo id; add "downed" or "dead" before Start to load that mod's stand-in (stubs/Mods).</summary>
		public HashSet<string> EnabledMods { get; } = new() { "game", "survival", "creative" };
		public Dictionary<string, EntityProperties> EntityTypes { get; } = new();
		/// <summary>The ModConfig folder (a fresh temporary folder per host).</summary>
		public string ConfigFolder { get; }
		public HostCalendar Calendar { get; }
		/// <summary>The game's clock runs from the program's start, not the world's: each host in this process starts an hour past the last one's time.</summary>
		public long ElapsedMilliseconds { get; private set; } = processClock + 3_600_000;
		/// <summary>The clock when this host started; the calendar counts from it.</summary>
		public long StartMilliseconds { get; } = processClock + 3_600_000;
		static long processClock;
		/// <summary>Length of one host step in Run, in milliseconds.</summary>
		public int StepMs { get; set; } = 50;
		/// <summary>Called for every line a player is told (the example prints them).</summary>
		public Action<HostPlayer, string> OnTold { get; set; }

		/// <param name="modFolder">The folder that holds assets/ (and modinfo.json).</param>
		/// <param name="modAssemblies">The mod's assembly (elbevan.dll), and any other whose mod systems should load.</param>
		public GameHost(string modFolder, params Assembly[] modAssemblies)
		{
			ModFolder = modFolder;
			VanillaFolder = System.IO.Path.Combine(modFolder, "stubs");
			this.modAssemblies = modAssemblies;
			ConfigFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"), "ModConfig");
			Calendar = new HostCalendar(this);
			Server = new ServerApi(this);
			string modinfo = System.IO.Path.Combine(modFolder, "modinfo.json");
			if (File.Exists(modinfo) && (string)JObject.Parse(File.ReadAllText(modinfo))["modid"] is string id) EnabledMods.Add(id);
		}

		/// <summary>Starts the server: mod systems, assets, the save game loaded, the game ready.</summary>
		public GameHost Start()
		{
			Assets = HostAssets.Read(ModFolder, Server.Logger);
			HostVanilla.AddAssets(this);
			var player = HostVanilla.EntityJson(this, "entities/humanoid/player")
				?? new JObject { ["code"] = "player", ["server"] = new JObject { ["behaviors"] = new JArray() }, ["client"] = new JObject { ["behaviors"] = new JArray() } };
			Assets.ApplyPatches(PlayerEntityFile, player, Server.Logger);
			EntityTypes["game:player"] = new EntityProperties { Code = new AssetLocation("game", "player"), HostJson = player, Attributes = new JsonObject(player["attributes"]), Client = ClientProperties(player) };
			LoadSide(Server);
			Server.Event.RaiseSaveGameLoaded();
			Server.Event.RaiseGameReady();
			return this;
		}

		/// <summary>Loads the mod systems on one side as the game does: ShouldLoad, ExecuteOrder, Start, items and blocks (OnLoaded), AssetsFinalize, StartServerSide / StartClientSide. A failing step is logged per system.</summary>
		void LoadSide(HostApi api)
		{
			var systems = new List<(double Order, ModSystem System)>();
			HostVanilla.RegisterClasses(api);
			foreach (var t in modAssemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
				.Concat(HostVanilla.Systems(EnabledMods)))
			{
				var sys = (ModSystem)Activator.CreateInstance(t);
				bool load = true; double order = 0.1;
				// The base class's answers are the game's defaults: load on both sides, order 0.1.
				if (t.GetMethod(nameof(ModSystem.ShouldLoad)).DeclaringType != typeof(ModSystem) && !api.Guard(t.Name + ".ShouldLoad", () => load = sys.ShouldLoad(api.Side))) load = false;
				if (t.GetMethod(nameof(ModSystem.ExecuteOrder)).DeclaringType != typeof(ModSystem)) api.Guard(t.Name + ".ExecuteOrder", () => order = sys.ExecuteOrder());
				if (load) systems.Add((order, sys));
			}
			foreach (var s in systems.OrderBy(s => s.Order)) api.ModLoader.Systems.Add(s.System);
			foreach (var s in api.ModLoader.Systems) api.Guard(s.GetType().Name + ".Start", () => s.Start(api));
			LoadCollectibles(api);
			foreach (var s in api.ModLoader.Systems) api.Guard(s.GetType().Name + ".AssetsFinalize", () => s.AssetsFinalize(api));
			foreach (var s in api.ModLoader.Systems)
				if (api is ServerApi sapi) api.Guard(s.GetType().Name + ".StartServerSide", () => s.StartServerSide(sapi));
				else api.Guard(s.GetType().Name + ".StartClientSide", () => s.StartClientSide((ClientApi)api));
		}

		/// <summary>This side's own Item and Block instances from the expanded type files, with classes, attributes, variants and behaviours; then OnLoaded on each.</summary>
		void LoadCollectibles(HostApi api)
		{
			var world = api.HostWorld;
			foreach (var v in Assets.ItemTypes)
			{
				string cls = (string)v.Json["class"];
				Type t = cls != null && api.ItemClasses.TryGetValue(cls, out var it) ? it : typeof(Item);
				if (cls != null && t == typeof(Item)) api.Logger.Warning("Item {0}:{1}: no item class {2}", v.Domain, v.Code, cls);
				if (!api.Guard("Item " + v.Code, () => { var item = (Item)Activator.CreateInstance(t); item.Class = cls ?? "Item"; item.Id = world.Items.Count + 1; Fill(api, item, v); world.Items.Add(item); })) continue;
			}
			foreach (var v in Assets.BlockTypes)
			{
				string cls = (string)v.Json["class"];
				Type t = cls != null && api.BlockClasses.TryGetValue(cls, out var bt) ? bt : typeof(Block);
				if (cls != null && t == typeof(Block)) api.Logger.Warning("Block {0}:{1}: no block class {2}", v.Domain, v.Code, cls);
				api.Guard("Block " + v.Code, () =>
				{
					var block = (Block)Activator.CreateInstance(t);
					block.BlockId = world.Blocks.Count; block.Id = block.BlockId;
					block.HostEntityClass = (string)v.Json["entityClass"];
					Fill(api, block, v);
					block.BlockBehaviors = (v.Json["behaviors"] as JArray ?? new JArray()).OfType<JObject>()
						.Where(b => api.BlockBehaviorClasses.ContainsKey((string)b["name"] ?? ""))
						.Select(b => (BlockBehavior)Activator.CreateInstance(api.BlockBehaviorClasses[(string)b["name"]], block)).ToArray();
					world.Blocks.Add(block);
				});
			}
			foreach (var c in world.Collectibles.Where(c => c.Code?.Path != "air" || c is not Block { BlockId: 0 }))
				api.Guard("OnLoaded " + c.Code?.Path, () => c.OnLoaded(api));
		}

		static void Fill(HostApi api, CollectibleObject c, HostVariant v)
		{
			c.Code = new AssetLocation(v.Domain, v.Code);
			c.Attributes = v.Json["attributes"] != null ? new JsonObject(v.Json["attributes"]) : null;
			c.Variant = new Dictionary<string, string>(v.Variant);
			c.MaxStackSize = (int?)v.Json["maxstacksize"] ?? (c is Block ? 64 : 64);
			HostVanilla.FillProperties(c, v.Json);
			c.api = api;
			var behaviours = new List<CollectibleBehavior>();
			foreach (JObject b in (v.Json["behaviors"] as JArray ?? new JArray()).OfType<JObject>())
				if (api.CollectibleBehaviorClasses.TryGetValue((string)b["name"] ?? "", out Type cbt)) behaviours.Add((CollectibleBehavior)Activator.CreateInstance(cbt, c));
			c.CollectibleBehaviors = behaviours.ToArray();
		}

		/// <summary>The behaviour codes one side gives entities of this type (its JSON's server / client "behaviors").</summary>
		internal IEnumerable<string> BehaviorCodes(EntityProperties type, EnumAppSide side)
		{
			if (side == EnumAppSide.Client && type?.Client?.BehaviorsAsJsonObj is JsonObject[] client) return client.Select(b => b["code"].AsString()).Where(c => c != null);
			var list = type?.HostJson?[side == EnumAppSide.Server ? "server" : "client"]?["behaviors"] as JArray;
			return list == null ? Enumerable.Empty<string>() : list.Select(b => b is JObject o ? (string)o["code"] : (string)b).Where(c => c != null);
		}

		/// <summary>Joins a player: its server player and entity, its client (mod systems started there), then the now-playing event.</summary>
		public HostPlayer Join(string name, bool admin = false)
		{
			var p = new HostPlayer(this, name, admin);
			Players.Add(p);
			var e = new EntityPlayer { Code = new AssetLocation("game", "player"), PlayerUID = p.PlayerUID, Player = p, Controls = new EntityControls(), ServerControls = new EntityControls() };
			var spawn = Server.World.DefaultSpawnPosition;
			e.Pos = new EntityPos { X = spawn.X + (Players.Count - 1) * 2, Y = spawn.Y, Z = spawn.Z };
			var hotbar = p.InventoryManager.GetHotbarInventory();
			e.RightHandItemSlot = p.InventoryManager.ActiveHotbarSlot;
			e.LeftHandItemSlot = hotbar[hotbar.Count - 1];
			p.Entity = e;
			Server.World.Spawn(e, EntityTypes["game:player"]);
			p.Client = new ClientApi(this, p);
			Lang.CurrentLocale = p.LanguageCode;
			LoadSide(p.Client);
			Sync(p.Client);
			Lang.CurrentLocale = "en";
			p.ConnectionState = EnumClientState.Playing;
			Server.Event.RaiseNowPlaying(p);
			return p;
		}

		/// <summary>The player leaves: leave and disconnect events on the server, LeaveWorld and Dispose on its client, its entity removed.</summary>
		public void Leave(HostPlayer p)
		{
			Server.Event.RaiseLeave(p);
			p.Client.Event.RaiseLeaveWorld();
			foreach (var s in p.Client.ModLoader.Systems) p.Client.Guard(s.GetType().Name + ".Dispose", s.Dispose);
			Server.World.Despawn(p.Entity);
			Players.Remove(p);
			foreach (var other in Players) other.ClientCopies.Remove(p.Client);
			p.ConnectionState = EnumClientState.Queued;
		}

		/// <summary>A line typed into chat by the player: "/..." runs a command whose reply goes to the player; other lines raise the chat event and go to everyone.</summary>
		public void Chat(HostPlayer p, string line)
		{
			if (string.IsNullOrWhiteSpace(line)) return;
			if (line.StartsWith("/"))
			{
				// The chat event sees a command line first; a handler that consumes it stops the command.
				if (Server.Event.RaiseChat(p, GlobalConstants.GeneralChatGroup, line) == null) return;
				var result = Server.ChatCommands.Execute(p, line);
				if (result == null) p.Tell("Unknown command " + line.Split(' ')[0]);
				else if (!string.IsNullOrEmpty(result.StatusMessage)) p.Tell(result.StatusMessage);
				return;
			}
			string msg = Server.Event.RaiseChat(p, GlobalConstants.GeneralChatGroup, line);
			if (msg == null) return;
			foreach (var to in Players) to.SendMessage(GlobalConstants.GeneralChatGroup, p.PlayerName + ": " + msg, EnumChatType.Notification);
		}

		/// <summary>Advances the world by ms in steps of <see cref="StepMs"/>.</summary>
		public void Run(int ms) { for (int t = 0; t < ms; t += StepMs) Step(); }

		/// <summary>One step: the clock moves, last step's packets arrive, the server's timers fire, each client is synced, runs its timers, tasks and renderers.</summary>
		public void Step()
		{
			processClock = ElapsedMilliseconds += StepMs;
			Action[] deliver;
			lock (pending) { deliver = pending.ToArray(); pending.Clear(); }
			foreach (var d in deliver) d();
			Server.Timers.Fire(ElapsedMilliseconds, Server);
			foreach (var c in Clients.ToArray())
			{
				Lang.CurrentLocale = c.Player.LanguageCode;
				Sync(c);
				c.Timers.Fire(ElapsedMilliseconds, c);
				c.Event.RunTasks();
				c.Event.RenderFrame(StepMs / 1000f);
				Lang.CurrentLocale = "en";
			}
			Server.World.DirtyBlockEntities.Clear();
		}

		void Sync(ClientApi c)
		{
			c.World.SyncFrom(Server.World);
			foreach (var p in Players)
				if (p.ClientCopies.TryGetValue(c, out var copy)) copy.InventoryManager.CopyFrom(p.InventoryManager);
		}

		/// <summary>Saves the world: the game-world-save event (mod systems store their data in <see cref="ServerApi.SaveGame"/>).</summary>
		public void Save() => Server.Event.RaiseGameWorldSave();

		/// <summary>Brings a dead player back at the spawn point and raises the respawn event.</summary>
		public void Respawn(HostPlayer p)
		{
			var spawn = Server.World.DefaultSpawnPosition;
			p.Entity.Alive = true;
			if (p.Entity.GetBehavior<EntityBehaviorHealth>() is EntityBehaviorHealth health) health.Health = health.MaxHealth;
			p.Entity.TeleportTo(new Vec3d(spawn.X, spawn.Y, spawn.Z));
			Server.Event.RaiseRespawn(p);
		}

		internal void Post(Action delivery) { lock (pending) pending.Add(delivery); }

		internal HostPlayer PlayerOfEntity(Entity e) => Players.FirstOrDefault(p => p.Entity?.EntityId == e.EntityId);

		/// <summary>A server entity died: a player's death event (the entity stays until respawn), any other entity is removed.</summary>
		internal void OnEntityDied(Entity e, DamageSource source)
		{
			if (PlayerOfEntity(e) is HostPlayer p) Server.Event.RaiseDeath(p, source);
			else Server.World.Despawn(e);
		}

		/// <summary>Every logged line of the server and the clients.</summary>
		public IEnumerable<string> LogLines => Server.Logger.Lines.Concat(Clients.SelectMany(c => c.Logger.Lines));

		public void Dispose()
		{
			foreach (var p in Players.ToArray()) Leave(p);
			foreach (var s in Server.ModLoader.Systems) Server.Guard(s.GetType().Name + ".Dispose", s.Dispose);
			try { Directory.Delete(System.IO.Path.GetDirectoryName(ConfigFolder), true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
	}
}
