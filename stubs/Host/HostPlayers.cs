// Stand-in for the game engine's host: players (the server's IServerPlayer and each client's IClientPlayer copy), their inventories, and what each player was told.
namespace GameHost
{
	/// <summary>A player inventory: a fixed number of slots, its id the game's class name, a dash and the player's uid; the hotbar's last slot is the off hand, the character inventory's slots take one dress type each.</summary>
	public class HostInventory : InventoryBase
	{
		readonly ItemSlot[] slots;
		public HostInventory(string className, string playerUid, ICoreAPI api, int count) : base(className, playerUid, api)
		{
			ClassName = className;
			slots = new ItemSlot[count];
			for (int i = 0; i < count; i++)
				slots[i] = className == GlobalConstants.characterInvClassName ? new ItemSlotCharacter((EnumCharacterDressType)i, this)
					: className == GlobalConstants.hotBarInvClassName && i == count - 1 ? new ItemSlotOffhand(this)
					: new ItemSlotSurvival(this);
		}
		public override int Count => slots.Length;
		public override ItemSlot this[int slotId] { get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null; set => slots[slotId] = value; }
		public override void FromTreeAttributes(ITreeAttribute tree) { }
		public override void ToTreeAttributes(ITreeAttribute tree) { }
	}

	/// <summary>A player's inventories by id (hotbar, backpack, character, mouse, crafting grid, each "class-uid") and the ones opened.</summary>
	public class HostInventoryManager : IPlayerInventoryManager
	{
		public Dictionary<string, IInventory> Inventories { get; } = new();
		public List<IInventory> Opened { get; } = new();
		public int ActiveHotbarSlotNumber { get; set; }
		/// <summary>The player this manager belongs to (a client's copy for a client's manager).</summary>
		internal IPlayer Owner { get; set; }
		readonly string uid;

		internal HostInventoryManager(string uid, ICoreAPI api)
		{
			this.uid = uid;
			void Add(string className, int count) { var inv = new HostInventory(className, uid, api, count); Inventories[inv.InventoryID] = inv; }
			Add(GlobalConstants.hotBarInvClassName ?? "hotbar", 11);
			Add(GlobalConstants.backpackInvClassName ?? "backpack", 4);
			Add(GlobalConstants.characterInvClassName ?? "character", 15);
			Add(GlobalConstants.mouseCursorInvClassName ?? "mouse", 1);
			Add(GlobalConstants.craftingInvClassName ?? "craftinggrid", 10);
		}

		public IInventory GetOwnInventory(string inventoryClassName) => Inventories.TryGetValue(inventoryClassName + "-" + uid, out var inv) ? inv : null;
		public IInventory GetHotbarInventory() => GetOwnInventory(GlobalConstants.hotBarInvClassName ?? "hotbar");
		public ItemSlot ActiveHotbarSlot => GetHotbarInventory()[ActiveHotbarSlotNumber];
		public ItemSlot MouseItemSlot => GetOwnInventory(GlobalConstants.mouseCursorInvClassName ?? "mouse")[0];
		/// <summary>Opens the inventory for the player: listed under its id among the player's inventories, its opened event raised.</summary>
		public object OpenInventory(IInventory inventory)
		{
			if (Opened.Contains(inventory)) return null;
			Opened.Add(inventory);
			if (inventory is InventoryBase ib) { Inventories[ib.InventoryID] = ib; ib.Open(Owner); }
			return null;
		}

		public object CloseInventory(IInventory inventory)
		{
			if (!Opened.Remove(inventory)) return null;
			if (inventory is InventoryBase ib) { Inventories.Remove(ib.InventoryID); ib.Close(Owner); }
			return null;
		}

		/// <summary>The entity's hands follow the active hotbar slot (right) and the hotbar's off-hand slot (left).</summary>
		internal void UpdateHands()
		{
			if (Owner?.Entity is not EntityPlayer e) return;
			var hotbar = GetHotbarInventory();
			e.RightHandItemSlot = ActiveHotbarSlot;
			e.LeftHandItemSlot = hotbar[hotbar.Count - 1];
		}

		/// <summary>Puts the stack into the first empty hotbar slot, then backpack slot (its collectible told of the modified slot); false when none is free.</summary>
		public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect)
		{
			if (itemstack == null) return false;
			foreach (string name in new[] { GlobalConstants.hotBarInvClassName ?? "hotbar", GlobalConstants.backpackInvClassName ?? "backpack" })
				foreach (var slot in GetOwnInventory(name))
					if (slot.Itemstack == null) { slot.HostPutInto(itemstack); return true; }
			return false;
		}

		/// <summary>The engine's inventory sync: every slot of the other manager copied into this one.</summary>
		internal void CopyFrom(HostInventoryManager server)
		{
			ActiveHotbarSlotNumber = server.ActiveHotbarSlotNumber;
			foreach (var kv in server.Inventories)
			{
				if (!Inventories.TryGetValue(kv.Key, out var mine)) continue;
				for (int i = 0; i < kv.Value.Count; i++)
				{
					var stack = kv.Value[i].Itemstack?.Clone();
					// The copy refers to this side's own item or block.
					if (stack != null && mine is InventoryBase { Api.World: { } world }) stack.ResolveBlockOrItem(world);
					mine[i].Itemstack = stack;
				}
			}
			UpdateHands();
		}
	}

	/// <summary>A joined player on the server; <see cref="Told"/> keeps every line the player was told or shown.</summary>
	public partial class HostPlayer : IServerPlayer
	{
		readonly GameHost host;
		public string PlayerName { get; }
		public string PlayerUID { get; }
		public string LanguageCode { get; set; } = "en";
		public string Role { get; }
		public HashSet<string> Privileges { get; }
		public EnumClientState ConnectionState { get; internal set; } = EnumClientState.Queued;
		public EntityPlayer Entity { get; internal set; }
		public HostInventoryManager InventoryManager { get; }
		IPlayerInventoryManager IPlayer.InventoryManager => InventoryManager;
		public HostWorldPlayerData WorldData { get; } = new();
		IWorldPlayerData IPlayer.WorldData => WorldData;
		public BlockSelection CurrentBlockSelection { get; set; }
		public EntitySelection CurrentEntitySelection { get; set; }
		/// <summary>This player's client.</summary>
		public ClientApi Client { get; internal set; }
		/// <summary>This player as each client sees it.</summary>
		public Dictionary<ClientApi, HostClientPlayer> ClientCopies { get; } = new();
		/// <summary>This player as its own client sees it.</summary>
		public HostClientPlayer ClientPlayer => Client != null ? ClientCopies.GetValueOrDefault(Client) : null;
		/// <summary>Everything the player was told: chat, command replies, notices, dialogs opened.</summary>
		public List<string> Told { get; } = new();

		internal HostPlayer(GameHost host, string name, bool admin)
		{
			this.host = host;
			PlayerName = name;
			PlayerUID = "uid-" + name.ToLowerInvariant();
			Role = admin ? "admin" : "suplayer";
			Privileges = admin ? new HashSet<string> { Privilege.chat, Privilege.controlserver } : new HashSet<string> { Privilege.chat };
			InventoryManager = new HostInventoryManager(PlayerUID, host.Server) { Owner = this };
		}

		public bool HasPrivilege(string privilege) => privilege == null || Privileges.Contains(privilege);

		public void SendMessage(int groupId, string message, EnumChatType chatType, string data = default) => Tell(message);

		internal void Tell(string line) { lock (Told) Told.Add(line); host.OnTold?.Invoke(this, line); }

		/// <summary>Creates this player's copy on a client once that client has the entity.</summary>
		internal void AttachClientCopy(ClientApi capi, EntityPlayer copy)
		{
			var cp = new HostClientPlayer(this, copy, capi);
			copy.Player = cp;
			ClientCopies[capi] = cp;
		}
	}

	public class HostWorldPlayerData : IWorldPlayerData
	{
		public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
	}

	/// <summary>A player as one client sees it: the client's entity copy and inventory copies.</summary>
	public class HostClientPlayer : IClientPlayer
	{
		readonly HostPlayer server;
		public HostClientPlayer(HostPlayer server, EntityPlayer entity, ClientApi capi)
		{
			this.server = server; Entity = entity;
			this.capi = capi;
			InventoryManager = new HostInventoryManager(server.PlayerUID, capi) { Owner = this };
			InventoryManager.CopyFrom(server.InventoryManager);
		}
		readonly ClientApi capi;
		public string PlayerName => server.PlayerName;
		public string PlayerUID => server.PlayerUID;
		public EntityPlayer Entity { get; }
		public HostInventoryManager InventoryManager { get; }
		IPlayerInventoryManager IPlayer.InventoryManager => InventoryManager;
		public IWorldPlayerData WorldData => server.WorldData;
		public BlockSelection CurrentBlockSelection => server.CurrentBlockSelection;
		/// <summary>The player's entity selection with this client's copy of the entity.</summary>
		public EntitySelection CurrentEntitySelection
			=> server.CurrentEntitySelection?.Entity is Entity e ? new EntitySelection { Entity = capi.World.GetEntityById(e.EntityId) } : null;
		public EnumCameraMode CameraMode { get; set; } = EnumCameraMode.FirstPerson;
		public float CameraYaw { get; set; }
	}
}
