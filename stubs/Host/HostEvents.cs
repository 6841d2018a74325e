// Stand-in for the game engine's host: time (tick listeners, callbacks), the server's and the client's event APIs and the client's input, raised by the host where the game raises them.
namespace GameHost
{
	/// <summary>Tick listeners and delayed callbacks of one side, fired by the host's clock.</summary>
	public class HostTimers
	{
		class Timer { public long Id; public Action<float> Handler; public int Interval; public long Due; public long Last; public bool Once; }
		readonly List<Timer> timers = new();
		long lastId;

		internal long Add(Action<float> handler, int intervalMs, long now, int delayMs, bool once)
		{
			var t = new Timer { Id = ++lastId, Handler = handler, Interval = Math.Max(0, intervalMs), Due = now + delayMs, Last = now, Once = once };
			timers.Add(t);
			return t.Id;
		}

		internal void Remove(long id) => timers.RemoveAll(t => t.Id == id);

		/// <summary>Fires every timer that is due at <paramref name="now"/>; dt is the seconds since its last firing.</summary>
		internal void Fire(long now, HostApi api)
		{
			foreach (var t in timers.ToArray())
			{
				if (t.Due > now || !timers.Contains(t)) continue;
				float dt = (now - t.Last) / 1000f;
				t.Last = now;
				if (t.Once) timers.Remove(t);
				else t.Due = now + Math.Max(1, t.Interval);
				api.Guard("Timer " + t.Handler.Method.DeclaringType?.Name + "." + t.Handler.Method.Name, () => t.Handler(dt));
			}
		}
	}

	/// <summary>Events and time shared by both sides.</summary>
	public abstract class HostEvents : IEventAPI
	{
		protected readonly HostApi api;
		protected HostEvents(HostApi api) { this.api = api; }

		public event Action<Entity, EntityDespawnData> OnEntityDespawn;
		internal void RaiseEntityDespawn(Entity e, EntityDespawnData d) => OnEntityDespawn?.Invoke(e, d);

		public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => api.Timers.Add(onDelayedCallback, 0, api.Host.ElapsedMilliseconds, millisecondDelay, true);
		public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = default) => api.Timers.Add(onGameTick, millisecondInterval, api.Host.ElapsedMilliseconds, millisecondInterval + initialDelayOffsetMs, false);
		public void UnregisterGameTickListener(long listenerId) => api.Timers.Remove(listenerId);
	}

	/// <summary>The server's events; the host raises them through the Raise methods.</summary>
	public class ServerEvents : HostEvents, IServerEventAPI
	{
		readonly List<Action> gameReady = new();
		internal ServerEvents(ServerApi api) : base(api) { }

		public event BlockBreakDelegate BreakBlock;
		public event CanPlaceOrBreakDelegate CanPlaceOrBreakBlock;
		public event BlockBrokenDelegate DidBreakBlock;
		public event Action GameWorldSave;
		public event OnHandInteractDelegate HandInteract;
		public event Action<Entity> OnEntityLoaded;
		public event Action<Entity> OnEntitySpawn;
		public event OnPlayerInteractEntityDelegate OnPlayerInteractEntity;
		public event PlayerChatDelegate PlayerChat;
		public event Action<IServerPlayer, DamageSource> PlayerDeath;
		public event Action<IServerPlayer> PlayerDisconnect;
		public event Action<IServerPlayer> PlayerLeave;
		public event Action<IServerPlayer> PlayerNowPlaying;
		public event Action<IServerPlayer> PlayerRespawn;
		public event Action SaveGameLoaded;

		public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler) { if (runPhase == EnumServerRunPhase.GameReady) gameReady.Add(handler); }

		void Each<T>(T list, string what, Action<T> call) where T : Delegate
		{
			if (list == null) return;
			foreach (T d in list.GetInvocationList()) api.Guard(what + " handler " + d.Method.DeclaringType?.Name, () => call(d));
		}

		internal void RaiseGameReady() { foreach (var h in gameReady) api.Guard("GameReady handler", h); }
		internal void RaiseSaveGameLoaded() => Each(SaveGameLoaded, "SaveGameLoaded", d => d());
		internal void RaiseGameWorldSave() => Each(GameWorldSave, "GameWorldSave", d => d());
		internal void RaiseNowPlaying(IServerPlayer p) => Each(PlayerNowPlaying, "PlayerNowPlaying", d => d(p));
		internal void RaiseLeave(IServerPlayer p) { Each(PlayerLeave, "PlayerLeave", d => d(p)); Each(PlayerDisconnect, "PlayerDisconnect", d => d(p)); }
		internal void RaiseDeath(IServerPlayer p, DamageSource s) => Each(PlayerDeath, "PlayerDeath", d => d(p, s));
		internal void RaiseRespawn(IServerPlayer p) => Each(PlayerRespawn, "PlayerRespawn", d => d(p));
		internal void RaiseEntitySpawn(Entity e) => Each(OnEntitySpawn, "OnEntitySpawn", d => d(e));

		/// <summary>The chat event: handlers may change the message or consume it; returns the line to broadcast, or null.</summary>
		internal string RaiseChat(IServerPlayer p, int group, string message)
		{
			string data = null;
			var consumed = new BoolRef();
			Each(PlayerChat, "PlayerChat", d => d(p, group, ref message, ref data, consumed));
			return consumed.value ? null : message;
		}

		/// <summary>Asks every handler whether the player may place or break at the selection; the first refusal wins.</summary>
		internal bool RaiseCanPlaceOrBreak(IServerPlayer p, BlockSelection sel, out string claimant)
		{
			claimant = null;
			if (CanPlaceOrBreakBlock == null) return true;
			foreach (CanPlaceOrBreakDelegate d in CanPlaceOrBreakBlock.GetInvocationList())
			{
				string c = null; bool ok = true;
				api.Guard("CanPlaceOrBreakBlock handler", () => ok = d(p, sel, out c));
				if (!ok) { claimant = c; return false; }
			}
			return true;
		}

		/// <summary>The break-block event; returns false when a handler prevented the break.</summary>
		internal bool RaiseBreakBlock(IServerPlayer p, BlockSelection sel, ref float dropMul)
		{
			if (BreakBlock == null) return true;
			var handling = (EnumHandling)(-1);
			float mul = dropMul;
			foreach (BlockBreakDelegate d in BreakBlock.GetInvocationList()) api.Guard("BreakBlock handler", () => d(p, sel, ref mul, ref handling));
			dropMul = mul;
			return handling != EnumHandling.PreventDefault && handling != EnumHandling.PreventSubsequent;
		}

		internal void RaiseDidBreakBlock(IServerPlayer p, int oldBlockId, BlockSelection sel) => Each(DidBreakBlock, "DidBreakBlock", d => d(p, oldBlockId, sel));

		/// <summary>The hand-interact event; returns false when a handler prevented the interaction.</summary>
		internal bool RaiseHandInteract(IServerPlayer p, EnumHandInteractNw kind, float secondsUsed)
		{
			if (HandInteract == null) return true;
			var handling = (EnumHandling)(-1);
			foreach (OnHandInteractDelegate d in HandInteract.GetInvocationList()) api.Guard("HandInteract handler", () => d(p, kind, secondsUsed, ref handling));
			return handling != EnumHandling.PreventDefault && handling != EnumHandling.PreventSubsequent;
		}

		/// <summary>The player-interact-entity event; returns false when a handler prevented the interaction.</summary>
		internal bool RaiseInteractEntity(Entity target, IPlayer p, ItemSlot slot, Vec3d hit, int mode)
		{
			if (OnPlayerInteractEntity == null) return true;
			var handling = (EnumHandling)(-1);
			foreach (OnPlayerInteractEntityDelegate d in OnPlayerInteractEntity.GetInvocationList()) api.Guard("OnPlayerInteractEntity handler", () => d(target, p, slot, hit, mode, ref handling));
			return handling != EnumHandling.PreventDefault && handling != EnumHandling.PreventSubsequent;
		}
	}

	/// <summary>One client's events: key and mouse presses, leaving the world, main-thread tasks and renderers.</summary>
	public class ClientEvents : HostEvents, IClientEventAPI
	{
		readonly List<Action> tasks = new();
		/// <summary>Registered renderers per stage.</summary>
		public Dictionary<EnumRenderStage, List<IRenderer>> Renderers { get; } = new();
		internal ClientEvents(ClientApi api) : base(api) { }

		public event Action<KeyEvent> KeyDown;
		public event Action LeaveWorld;
		public event Action<MouseEvent> MouseDown;

		public void EnqueueMainThreadTask(Action action, string code) { lock (tasks) tasks.Add(action); }

		public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName)
		{
			if (!Renderers.TryGetValue(renderStage, out var list)) Renderers[renderStage] = list = new List<IRenderer>();
			list.Add(renderer);
		}

		public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) { if (Renderers.TryGetValue(renderStage, out var list)) list.Remove(renderer); }

		internal void RunTasks()
		{
			Action[] now;
			lock (tasks) { now = tasks.ToArray(); tasks.Clear(); }
			foreach (var t in now) api.Guard("Main thread task", t);
		}

		/// <summary>The stages in the order the game renders a frame.</summary>
		public static readonly EnumRenderStage[] StageOrder = { EnumRenderStage.Before, EnumRenderStage.Opaque, EnumRenderStage.ShadowFar, EnumRenderStage.ShadowNear, EnumRenderStage.Ortho };

		/// <summary>
		/// One frame: each stage's renderers in render order (one unregistered during the frame is not called after),
		/// then OnRenderGUI of each opened dialog; the draw calls are recorded in <see cref="HostRender.Frame"/>.
		/// </summary>
		internal void RenderFrame(float dt)
		{
			var capi = (ClientApi)api;
			capi.Render.Frame.Clear();
			foreach (var stage in StageOrder)
			{
				if (!Renderers.TryGetValue(stage, out var list)) continue;
				capi.Render.BeginStage(stage == EnumRenderStage.Ortho);
				foreach (var r in list.OrderBy(r => r.RenderOrder).ToArray())
					if (list.Contains(r)) api.Guard("Renderer " + r.GetType().Name, () => r.OnRenderFrame(dt, stage));
			}
			capi.Render.BeginStage(true);
			foreach (var d in capi.OpenedDialogs.ToArray())
				if (d.IsOpened()) api.Guard("OnRenderGUI " + d.GetType().Name, () => d.OnRenderGUI(dt));
		}

		/// <summary>A key press on this client: KeyDown handlers until one takes it, then the hotkeys on that key; returns whether the mod took it.</summary>
		public bool PressKey(int keyCode)
		{
			var e = new KeyEvent { KeyCode = keyCode };
			if (KeyDown != null) foreach (Action<KeyEvent> d in KeyDown.GetInvocationList()) { api.Guard("KeyDown handler", () => d(e)); if (e.Handled) break; }
			if (!e.Handled)
				foreach (var code in ((ClientApi)api).Input.HotKeys.Where(h => h.Value.Key is GlKeys k && (int)k == keyCode).Select(h => h.Key).ToArray())
					if (((ClientApi)api).Input.PressHotKey(code)) return true;
			return e.Handled;
		}

		/// <summary>A key press on this client; returns whether the mod took it.</summary>
		public bool PressKey(GlKeys key) => PressKey((int)key);

		/// <summary>A mouse press on this client; returns whether a handler took it.</summary>
		public bool PressMouse(EnumMouseButton button)
		{
			var e = new MouseEvent { Button = button };
			if (MouseDown != null) foreach (Action<MouseEvent> d in MouseDown.GetInvocationList()) { api.Guard("MouseDown handler", () => d(e)); if (e.Handled) break; }
			return e.Handled;
		}

		internal void RaiseLeaveWorld() { if (LeaveWorld != null) foreach (Action d in LeaveWorld.GetInvocationList()) api.Guard("LeaveWorld handler", d); }
	}

	/// <summary>One client's input: in-world actions (mouse, movement) and hotkeys.</summary>
	public class ClientInput : IInputAPI
	{
		readonly ClientApi api;
		/// <summary>Hotkeys by code: their key and handler.</summary>
		public Dictionary<string, (GlKeys? Key, Func<object, bool> Handler)> HotKeys { get; } = new();
		internal ClientInput(ClientApi api) { this.api = api; }

		public event OnEntityAction InWorldAction;
		public MouseButtonState InWorldMouseButton { get; } = new();
		bool grabbed = true;
		/// <summary>Whether the mouse steers the camera: false while an opened dialog prefers a free mouse, or when set so.</summary>
		public bool MouseGrabbed { get => grabbed && !api.OpenedDialogs.Any(d => d.PrefersUngrabbedMouse); set => grabbed = value; }

		public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type, bool altPressed = default, bool ctrlPressed = default, bool shiftPressed = default)
			=> HotKeys[hotkeyCode] = (key, HotKeys.TryGetValue(hotkeyCode, out var h) ? h.Handler : null);

		public void SetHotKeyHandler(string hotkeyCode, Func<object, bool> handler)
			=> HotKeys[hotkeyCode] = (HotKeys.TryGetValue(hotkeyCode, out var h) ? h.Key : null, handler);

		/// <summary>Presses the hotkey; returns the handler's answer (false when it has none).</summary>
		public bool PressHotKey(string hotkeyCode)
		{
			bool result = false;
			if (HotKeys.TryGetValue(hotkeyCode, out var h) && h.Handler != null) api.Guard("Hotkey " + hotkeyCode, () => result = h.Handler(null));
			return result;
		}

		/// <summary>An in-world action on this client (mouse button or movement); returns false when a handler prevented it.</summary>
		public bool Act(EnumEntityAction action, bool on)
		{
			if (action == EnumEntityAction.LeftMouseDown) InWorldMouseButton.Left = on;
			if (action == EnumEntityAction.RightMouseDown) InWorldMouseButton.Right = on;
			if (InWorldAction == null) return true;
			var handling = (EnumHandling)(-1);
			foreach (OnEntityAction d in InWorldAction.GetInvocationList()) api.Guard("InWorldAction handler", () => d(action, on, ref handling));
			return handling != EnumHandling.PreventDefault && handling != EnumHandling.PreventSubsequent;
		}
	}
}
