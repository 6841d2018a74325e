// Stand-in for the corpse mod (mod id "dead"), which the mod reaches only by name: on a player's death it spawns a
// dead:playercorpse entity with watched ownerUID and ownerName, whose "deadcontents" behaviour holds the dead
// player's items in its inventories. The corpse's entity type takes the patches aimed at dead:entities/playercorpse.
// The host loads it only when GameHost.EnabledMods holds "dead".
using Newtonsoft.Json.Linq;

namespace Dead
{
	/// <summary>Leaves a corpse with the player's belongings where a player dies.</summary>
	public class DeadModSystem : ModSystem
	{
		public const string CorpseFile = "dead:entities/playercorpse";
		public static readonly AssetLocation CorpseCode = new AssetLocation("dead", "playercorpse");
		GameHost.ServerApi sapi;

		public override void Start(ICoreAPI api) => api.RegisterEntityBehaviorClass("deadcontents", typeof(EntityBehaviorDeadContents));

		public override void StartServerSide(ICoreServerAPI api)
		{
			sapi = (GameHost.ServerApi)api;
			var json = new JObject
			{
				["code"] = "playercorpse",
				["server"] = new JObject { ["behaviors"] = new JArray(new JObject { ["code"] = "deadcontents" }) },
				["client"] = new JObject { ["behaviors"] = new JArray() },
			};
			sapi.Host.Assets.ApplyPatches(CorpseFile, json, sapi.Logger);
			sapi.Host.EntityTypes[CorpseCode.ToString()] = new EntityProperties { Code = CorpseCode, HostJson = json, Attributes = new JsonObject(json["attributes"]) };
			api.Event.PlayerDeath += OnDeath;
		}

		void OnDeath(IServerPlayer player, DamageSource source)
		{
			var e = player.Entity;
			if (e == null) return;
			var corpse = new Entity { Code = CorpseCode, Pos = new EntityPos { X = e.Pos.X, Y = e.Pos.Y, Z = e.Pos.Z, Dimension = e.Pos.Dimension } };
			corpse.WatchedAttributes.SetString("ownerUID", player.PlayerUID);
			corpse.WatchedAttributes.SetString("ownerName", player.PlayerName);
			sapi.World.Spawn(corpse, sapi.Host.EntityTypes[CorpseCode.ToString()], c => c.GetBehavior<EntityBehaviorDeadContents>()?.TakeFrom(player));
		}
	}

	/// <summary>The corpse's inventories: what the player carried loose (hotbar), in the backpack, worn as gear and as armour.</summary>
	public class EntityBehaviorDeadContents : EntityBehavior
	{
		public InventoryBase LooseInventory { get; }
		public InventoryBase BackpackInventory { get; }
		public InventoryBase GearInventory { get; }
		public InventoryBase ArmorInventory { get; }

		public EntityBehaviorDeadContents(Entity entity) : base(entity)
		{
			string id = entity.EntityId.ToString();
			LooseInventory = new GameHost.HostInventory("deadloose", id, entity.Api, 11);
			BackpackInventory = new GameHost.HostInventory("deadbackpack", id, entity.Api, 4);
			GearInventory = new GameHost.HostInventory("deadgear", id, entity.Api, 12);
			ArmorInventory = new GameHost.HostInventory("deadarmor", id, entity.Api, 3);
		}

		public override string PropertyName() => "deadcontents";

		/// <summary>Moves every stack the player holds into the corpse: hotbar, backpack, then the character slots (the last three are armour).</summary>
		public void TakeFrom(IPlayer player)
		{
			var inv = player.InventoryManager;
			Move(inv.GetOwnInventory(GlobalConstants.hotBarInvClassName), LooseInventory, 0);
			Move(inv.GetOwnInventory(GlobalConstants.backpackInvClassName), BackpackInventory, 0);
			var character = inv.GetOwnInventory(GlobalConstants.characterInvClassName);
			Move(character, GearInventory, 0);
			Move(character, ArmorInventory, GearInventory.Count);
		}

		static void Move(IInventory from, InventoryBase to, int firstSlot)
		{
			if (from == null) return;
			for (int i = 0; i < to.Count && firstSlot + i < from.Count; i++)
			{
				var slot = from[firstSlot + i];
				if (slot?.Itemstack == null) continue;
				to[i].Itemstack = slot.Itemstack;
				slot.Itemstack = null;
				slot.MarkDirty();
			}
		}
	}
}
