// Stand-in for the game engine's host: the api object each side hands to the mod (ICoreAPI, ICoreServerAPI, ICoreClientAPI), its mod loader, logger and class registries.
namespace GameHost
{
	/// <summary>A logger that keeps every line it is given, prefixed with its level.</summary>
	public class HostLogger : ILogger
	{
		readonly string side;
		public List<string> Lines { get; } = new();
		public HostLogger(string side) { this.side = side; }
		public void Audit(string format, params object[] args) => Add("Audit", format, args);
		public void Error(string format, params object[] args) => Add("Error", format, args);
		public void Notification(string format, params object[] args) => Add("Notification", format, args);
		public void Warning(string format, params object[] args) => Add("Warning", format, args);

		void Add(string level, string format, object[] args)
		{
			string text = format;
			if (args != null && args.Length > 0) { try { text = string.Format(format, args); } catch (FormatException) { } }
			lock (Lines) Lines.Add($"[{side} {level}] {text}");
		}
	}

	/// <summary>The mod systems one side has loaded, in execute order.</summary>
	public class HostModLoader : IModLoader
	{
		readonly GameHost host;
		public List<ModSystem> Systems { get; } = new();
		internal HostModLoader(GameHost host) { this.host = host; }

		public T GetModSystem<T>(bool withInheritance = default)
		{
			foreach (var s in Systems)
				if (withInheritance ? s is T : s.GetType() == typeof(T)) return (T)(object)s;
			return default;
		}

		public bool IsModEnabled(string modId) => host.EnabledMods.Contains(modId);
	}

	/// <summary>What one side shares: mod systems, registries, time, network, world; one per server and per client.</summary>
	public abstract class HostApi : ICoreAPI
	{
		public GameHost Host { get; }
		public EnumAppSide Side { get; }
		public HostLogger Logger { get; }
		public HostModLoader ModLoader { get; }
		public HostTimers Timers { get; } = new();
		public Dictionary<string, Type> ItemClasses { get; } = new();
		public Dictionary<string, Type> BlockClasses { get; } = new();
		public Dictionary<string, Type> BlockEntityClasses { get; } = new();
		public Dictionary<string, Type> EntityBehaviorClasses { get; } = new();
		public Dictionary<string, Type> BlockBehaviorClasses { get; } = new();
		public Dictionary<string, Type> CollectibleBehaviorClasses { get; } = new();
		/// <summary>This side's world: its own items, blocks and entities.</summary>
		public abstract HostWorld HostWorld { get; }

		protected HostApi(GameHost host, EnumAppSide side, string name)
		{
			Host = host; Side = side; Logger = new HostLogger(name); ModLoader = new HostModLoader(host);
		}

		ILogger ICoreAPI.Logger => Logger;
		IModLoader ICoreAPI.ModLoader => ModLoader;
		IWorldAccessor ICoreAPI.World => HostWorld;
		IEventAPI ICoreAPI.Event => EventApi;
		INetworkAPI ICoreAPI.Network => NetworkApi;
		internal abstract IEventAPI EventApi { get; }
		internal abstract INetworkAPI NetworkApi { get; }

		public void RegisterItemClass(string className, Type itemType) => ItemClasses[className] = itemType;
		public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
		public void RegisterBlockEntityClass(string className, Type blockentityType) => BlockEntityClasses[className] = blockentityType;
		public void RegisterEntityBehaviorClass(string className, Type entityBehavior) => EntityBehaviorClasses[className] = entityBehavior;
		public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => BlockBehaviorClasses[className] = blockBehaviorType;
		public void RegisterCollectibleBehaviorClass(string className, Type behaviorType) => CollectibleBehaviorClasses[className] = behaviorType;

		/// <summary>Runs one step of a mod's code the way the game does: an exception is logged, not thrown.</summary>
		internal bool Guard(string what, Action action)
		{
			try { action(); return true; }
			catch (Exception e)
			{
				var inner = e is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
				Logger.Error("{0} failed: {1}", what, inner.ToString());
				return false;
			}
		}
	}

	/// <summary>The server side: chat commands, save game, mod config, players.</summary>
	public class ServerApi : HostApi, ICoreServerAPI, IWorldManagerAPI
	{
		public ServerEvents Event { get; }
		public ServerNetwork Network { get; }
		public ServerWorld World { get; }
		public HostChatCommands ChatCommands { get; }
		public HostSaveGame SaveGame { get; } = new();
		public override HostWorld HostWorld => World;

		internal ServerApi(GameHost host) : base(host, EnumAppSide.Server, "Server")
		{
			Event = new ServerEvents(this);
			Network = new ServerNetwork(this);
			World = new ServerWorld(this);
			ChatCommands = new HostChatCommands(this);
		}

		internal override IEventAPI EventApi => Event;
		internal override INetworkAPI NetworkApi => Network;
		IServerEventAPI ICoreServerAPI.Event => Event;
		IServerNetworkAPI ICoreServerAPI.Network => Network;
		IServerWorldAccessor ICoreServerAPI.World => World;
		IChatCommandApi ICoreServerAPI.ChatCommands => ChatCommands;
		IWorldManagerAPI ICoreServerAPI.WorldManager => this;
		ISaveGame IWorldManagerAPI.SaveGame => SaveGame;

		/// <summary>Reads ModConfig/filename from the host's config folder; null when there is none.</summary>
		public T LoadModConfig<T>(string jsonfilename)
		{
			string path = System.IO.Path.Combine(Host.ConfigFolder, jsonfilename);
			if (!File.Exists(path)) return default;
			return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
		}

		public void StoreModConfig<T>(T jsonSerializeableData, string filename)
		{
			Directory.CreateDirectory(Host.ConfigFolder);
			File.WriteAllText(System.IO.Path.Combine(Host.ConfigFolder, filename), Newtonsoft.Json.JsonConvert.SerializeObject(jsonSerializeableData, Newtonsoft.Json.Formatting.Indented));
		}
	}

	/// <summary>One player's client: its own mod systems, world copy, dialogs, renderers and input.</summary>
	public partial class ClientApi : HostApi, ICoreClientAPI, IGuiAPI, IAssetManager
	{
		public HostPlayer Player { get; }
		public ClientEvents Event { get; }
		public ClientInput Input { get; }
		public ClientNetwork Network { get; }
		public ClientWorld World { get; }
		public HostRender Render { get; }
		/// <summary>Dialogs open now, in the order they were opened.</summary>
		public List<GuiDialog> OpenedDialogs { get; } = new();
		public override HostWorld HostWorld => World;

		internal ClientApi(GameHost host, HostPlayer player) : base(host, EnumAppSide.Client, "Client " + player.PlayerName)
		{
			Player = player;
			Event = new ClientEvents(this);
			Input = new ClientInput(this);
			Network = new ClientNetwork(this);
			World = new ClientWorld(this);
			Render = new HostRender(this);
			// The engine's own client systems run first in each step: entity copies get their client parts before the mod's ticks.
			Timers.Add(_ => PrepareEntities(), 0, 0, 0, false);
		}

		internal override IEventAPI EventApi => Event;
		internal override INetworkAPI NetworkApi => Network;
		IClientEventAPI ICoreClientAPI.Event => Event;
		IClientNetworkAPI ICoreClientAPI.Network => Network;
		IClientWorldAccessor ICoreClientAPI.World => World;
		IInputAPI ICoreClientAPI.Input => Input;
		IRenderAPI ICoreClientAPI.Render => Render;
		IGuiAPI ICoreClientAPI.Gui => this;
		public long ElapsedMilliseconds => Host.ElapsedMilliseconds;
		public IAssetManager Assets => this;
		public ITextureAtlasAPI EntityTextureAtlas => null;
		public ITextureAtlasAPI ItemTextureAtlas => null;
		public ITesselatorAPI Tesselator => null;

		/// <summary>An in-game error notice shown on this client; kept in the player's Told list.</summary>
		public void TriggerIngameError(object sender, string errorCode, string text) => Player.Tell($"[error {errorCode}] {text}");

		public TextTextureUtil TextTexture => textTexture ??= new TextTextureUtil(this);
		TextTextureUtil textTexture;

		/// <summary>Uploads the surface's pixels (Cairo's premultiplied BGRA, one int a pixel) at the surface's size.</summary>
		public void LoadOrUpdateCairoTexture(ImageSurface surface, bool linearMag, ref LoadedTexture intoTexture)
		{
			intoTexture ??= new LoadedTexture(this);
			surface.Flush();
			var pixels = new int[surface.Width * surface.Height];
			for (int y = 0; y < surface.Height; y++)
				System.Runtime.InteropServices.Marshal.Copy(surface.DataPtr + y * surface.Stride, pixels, y * surface.Width, surface.Width);
			intoTexture.Width = surface.Width; intoTexture.Height = surface.Height;
			intoTexture.TextureId = Render.NewTexture(surface.Width, surface.Height, pixels, "cairo", intoTexture.TextureId);
		}

		/// <summary>The file of an asset ("domain:path") under the mod's assets folder; null when there is none.</summary>
		public string AssetFile(AssetLocation location)
		{
			if (location == null) return null;
			string file = System.IO.Path.Combine(Host.ModFolder, "assets", location.Domain ?? "game", location.Path);
			return File.Exists(file) ? file : null;
		}
	}
}
