// Stand-in for the game engine's host: a player's hands in the world, as the game runs them on the player's client first and then on the server: right-click use of the held stack on an entity or a block (start, held steps, cancel on release, stop), attacks, placing and breaking blocks, sneak and sprint, the active hotbar slot.
namespace GameHost
{
	public partial class HostPlayer
	{
		/// <summary>A right-click use in progress: on a block or with the held stack, its selection, its time, and whether each side still runs it.</summary>
		class Use
		{
			public bool OnBlock;
			public BlockSelection BlockSel;
			public Entity Target;
			public float Seconds;
			public bool Client, Server;
		}
		Use use;

		EntityPlayer ClientEntity => ClientPlayer?.Entity;
		ItemSlot ClientSlot => ClientPlayer?.InventoryManager.ActiveHotbarSlot;
		ItemSlot ServerSlot => InventoryManager.ActiveHotbarSlot;
		ServerEvents ServerEvent => host.Server.Event;
		EntitySelection ClientSel(Entity target) => target == null ? null : new EntitySelection { Entity = Client.World.GetEntityById(target.EntityId) };
		static BlockSelection Copy(BlockSelection s) => s == null ? null : new BlockSelection { Position = s.Position.Copy(), Face = s.Face, HitPosition = s.HitPosition };
		static BlockSelection Sel(BlockPos pos, BlockFacing face, Vec3d hit)
			=> new BlockSelection { Position = pos.Copy(), Face = face ?? BlockFacing.UP, HitPosition = hit ?? new Vec3d(0.5, 0.5, 0.5) };

		/// <summary>Puts a stack of the server's item (or block) with this code into the active hotbar slot; null when there is no such item or block.</summary>
		public ItemStack TakeInHand(string code, int quantity = 1)
		{
			var loc = new AssetLocation(code);
			CollectibleObject c = (CollectibleObject)host.Server.World.GetItem(loc) ?? host.Server.World.GetBlock(loc);
			if (c == null) return null;
			ServerSlot.Itemstack = new ItemStack(c, quantity);
			ServerSlot.MarkDirty();
			return ServerSlot.Itemstack;
		}

		/// <summary>Makes the hotbar slot the active one: the right hand of the player's entity and of every client's copy follows it.</summary>
		public void SelectHotbarSlot(int slotNumber)
		{
			InventoryManager.ActiveHotbarSlotNumber = slotNumber;
			InventoryManager.UpdateHands();
			foreach (var copy in ClientCopies.Values) { copy.InventoryManager.ActiveHotbarSlotNumber = slotNumber; copy.InventoryManager.UpdateHands(); }
		}

		/// <summary>The sneak key (also the shift key) down or up: the server entity's Controls and ServerControls and every client's copy.</summary>
		public void Sneak(bool on) => SetControls(c => { c.Sneak = on; c.ShiftKey = on; });

		/// <summary>The sprint key down or up: the client's in-world action first (a handler may prevent it), then the controls as for <see cref="Sneak"/>. Returns whether it took effect.</summary>
		public bool Sprint(bool on)
		{
			if (!Client.Input.Act(EnumEntityAction.Sprint, on) && on) return false;
			SetControls(c => c.Sprint = on);
			return true;
		}

		void SetControls(Action<EntityControls> set)
		{
			set(Entity.Controls);
			set(Entity.ServerControls);
			foreach (var copy in ClientCopies.Values) set(copy.Entity.Controls);
		}

		/// <summary>
		/// Right-click on the entity with the held stack. The client's in-world action may prevent it. The held collectible's
		/// OnHeldInteractStart runs on the client's item with the client's copy of the entity, then (unless a HandInteract handler
		/// prevents it) on the server's. When neither side handles it, the server raises OnPlayerInteractEntity (mode Interact) and,
		/// unless prevented, the entity's behaviours' OnInteract run (client copy first, then server).
		/// Returns whether a held use goes on: <see cref="Hold"/> steps it, <see cref="StopInteract"/> ends it.
		/// </summary>
		public bool StartInteract(Entity target)
		{
			if (use != null) StopInteract();
			CurrentEntitySelection = new EntitySelection { Entity = target };
			CurrentBlockSelection = null;
			if (!Client.Input.Act(EnumEntityAction.RightMouseDown, true)) return false;
			var u = new Use { Target = target };
			if (StartHeldUse(u, null)) return true;
			var hit = new Vec3d(target.Pos.X, target.Pos.Y + 1, target.Pos.Z);
			if (Client.World.GetEntityById(target.EntityId) is Entity copy) InteractBehaviours(Client, copy, ClientEntity, ClientSlot, hit, EnumInteractMode.Interact);
			if (ServerEvent.RaiseInteractEntity(target, this, ServerSlot, hit, (int)EnumInteractMode.Interact))
				InteractBehaviours(host.Server, target, Entity, ServerSlot, hit, EnumInteractMode.Interact);
			Client.Input.Act(EnumEntityAction.RightMouseDown, false);
			return false;
		}

		/// <summary>
		/// Right-click on the block at pos (on the given face, at the hit position within it). The held collectible's
		/// OnHeldInteractStart runs first as for an entity; when neither side handles it, the client's block OnBlockInteractStart
		/// runs and, only when it answers true, the server's (unless a HandInteract handler prevents it). When no block use starts
		/// and the held stack is a block, it is placed against the face (or in the clicked block's place when that is replaceable).
		/// Returns whether a use goes on.
		/// </summary>
		public bool StartInteract(BlockPos pos, BlockFacing face = null, Vec3d hit = null)
		{
			if (use != null) StopInteract();
			var sel = Sel(pos, face, hit);
			CurrentBlockSelection = sel;
			CurrentEntitySelection = null;
			if (!Client.Input.Act(EnumEntityAction.RightMouseDown, true)) return false;
			var u = new Use { BlockSel = sel };
			if (StartHeldUse(u, sel)) return true;
			u.OnBlock = true;
			Block cblock = Client.World.BlockAccessor.GetBlock(pos), sblock = host.Server.World.BlockAccessor.GetBlock(pos);
			Client.Guard("OnBlockInteractStart " + cblock.Code, () => u.Client = cblock.OnBlockInteractStart(Client.World, ClientPlayer, Copy(sel)));
			if (u.Client && ServerEvent.RaiseHandInteract(this, EnumHandInteractNw.StartBlockUse, 0))
				host.Server.Guard("OnBlockInteractStart " + sblock.Code, () => u.Server = sblock.OnBlockInteractStart(host.Server.World, this, sel));
			if (u.Client || u.Server) { use = u; return true; }
			if (ServerSlot.Itemstack?.Collectible is Block)
				PlaceHeld(sblock.Replaceable >= 6000 ? sel : Sel(pos.AddCopy(sel.Face), sel.Face, sel.HitPosition));
			Client.Input.Act(EnumEntityAction.RightMouseDown, false);
			return false;
		}

		/// <summary>The held collectible's OnHeldInteractStart on the client, then on the server; true (and the use recorded) when either side handled it.</summary>
		bool StartHeldUse(Use u, BlockSelection sel)
		{
			var cslot = ClientSlot; var sslot = ServerSlot;
			var ch = EnumHandHandling.NotHandled; var sh = EnumHandHandling.NotHandled;
			if (cslot?.Itemstack?.Collectible is CollectibleObject cc)
				Client.Guard("OnHeldInteractStart " + cc.Code, () => cc.OnHeldInteractStart(cslot, ClientEntity, Copy(sel), ClientSel(u.Target), true, ref ch));
			if (sslot.Itemstack?.Collectible is CollectibleObject sc && ServerEvent.RaiseHandInteract(this, EnumHandInteractNw.StartHeldItemUse, 0))
				host.Server.Guard("OnHeldInteractStart " + sc.Code, () => sc.OnHeldInteractStart(sslot, Entity, sel, CurrentEntitySelection, true, ref sh));
			u.Client = ch != EnumHandHandling.NotHandled;
			u.Server = sh != EnumHandHandling.NotHandled;
			if (!u.Client && !u.Server) return false;
			use = u;
			return true;
		}

		static void InteractBehaviours(HostApi api, Entity target, EntityAgent by, ItemSlot slot, Vec3d hit, EnumInteractMode mode)
		{
			var handled = EnumHandling.PassThrough;
			foreach (var b in target.HostBehaviors.ToArray())
			{
				api.Guard("OnInteract " + b.GetType().Name, () => b.OnInteract(by, slot, hit, mode, ref handled));
				if (handled == EnumHandling.PreventSubsequent) break;
			}
		}

		/// <summary>
		/// Keeps the right mouse button down for ms: the host runs step by step, and after each step a use in progress steps
		/// (OnHeldInteractStep or OnBlockInteractStep with the seconds used) on the client, then on the server (a HandInteract
		/// handler may prevent the server's step). The client's step answering false ends the use on both sides (as releasing
		/// does); the server's answering false ends it on the server only.
		/// </summary>
		public void Hold(int ms)
		{
			for (int t = 0; t < ms; t += host.StepMs)
			{
				host.Step();
				if (use == null) continue;
				use.Seconds += host.StepMs / 1000f;
				StepUse(use);
			}
		}

		void StepUse(Use u)
		{
			float secs = u.Seconds;
			if (u.Client)
			{
				bool go = false;
				if (u.OnBlock) Client.Guard("OnBlockInteractStep", () => go = Client.World.BlockAccessor.GetBlock(u.BlockSel.Position).OnBlockInteractStep(secs, Client.World, ClientPlayer, Copy(u.BlockSel)));
				else if (ClientSlot?.Itemstack?.Collectible is CollectibleObject cc) Client.Guard("OnHeldInteractStep " + cc.Code, () => go = cc.OnHeldInteractStep(secs, ClientSlot, ClientEntity, Copy(u.BlockSel), ClientSel(u.Target)));
				if (!go) { EndUse(); return; }
			}
			if (u.Server)
			{
				bool go = ServerEvent.RaiseHandInteract(this, u.OnBlock ? EnumHandInteractNw.StepBlockUse : EnumHandInteractNw.StepHeldItemUse, secs);
				if (go && u.OnBlock) host.Server.Guard("OnBlockInteractStep", () => go = host.Server.World.BlockAccessor.GetBlock(u.BlockSel.Position).OnBlockInteractStep(secs, host.Server.World, this, u.BlockSel));
				else if (go)
				{
					go = false;
					if (ServerSlot.Itemstack?.Collectible is CollectibleObject sc) host.Server.Guard("OnHeldInteractStep " + sc.Code, () => go = sc.OnHeldInteractStep(secs, ServerSlot, Entity, u.BlockSel, CurrentEntitySelection));
				}
				if (!go) { u.Server = false; StopSide(u, false); }
			}
			if (!u.Client && !u.Server) use = null;
		}

		/// <summary>
		/// Releases the right mouse button. A use its steps have not ended is cancelled first (OnHeldInteractCancel or
		/// OnBlockInteractCancel with ReleasedMouse, on the client, then on the server; the client's false refuses and the use
		/// goes on), then it stops on both sides. Returns whether the use ended.
		/// </summary>
		public bool StopInteract()
		{
			var u = use;
			if (u != null && u.Client && !CancelSide(u, true)) return false;
			if (u != null && u.Server) CancelSide(u, false);
			EndUse();
			return true;
		}

		/// <summary>The use in progress stops (OnHeldInteractStop or OnBlockInteractStop) on the client, then on the server.</summary>
		void EndUse()
		{
			var u = use;
			use = null;
			Client.Input.Act(EnumEntityAction.RightMouseDown, false);
			if (u == null) return;
			if (u.Client) StopSide(u, true);
			if (u.Server) StopSide(u, false);
		}

		bool CancelSide(Use u, bool client)
		{
			HostApi api = client ? Client : host.Server;
			HostWorld world = api.HostWorld;
			IPlayer player = client ? ClientPlayer : this;
			bool ok = true;
			if (u.OnBlock) api.Guard("OnBlockInteractCancel", () => ok = world.BlockAccessor.GetBlock(u.BlockSel.Position).OnBlockInteractCancel(u.Seconds, world, player, client ? Copy(u.BlockSel) : u.BlockSel, EnumItemUseCancelReason.ReleasedMouse));
			else if ((client ? ClientSlot : ServerSlot)?.Itemstack?.Collectible is CollectibleObject c)
				api.Guard("OnHeldInteractCancel " + c.Code, () => ok = c.OnHeldInteractCancel(u.Seconds, client ? ClientSlot : ServerSlot, player.Entity, client ? Copy(u.BlockSel) : u.BlockSel, client ? ClientSel(u.Target) : CurrentEntitySelection, EnumItemUseCancelReason.ReleasedMouse));
			return ok;
		}

		void StopSide(Use u, bool client)
		{
			HostApi api = client ? Client : host.Server;
			HostWorld world = api.HostWorld;
			IPlayer player = client ? ClientPlayer : this;
			if (u.OnBlock) api.Guard("OnBlockInteractStop", () => world.BlockAccessor.GetBlock(u.BlockSel.Position).OnBlockInteractStop(u.Seconds, world, player, client ? Copy(u.BlockSel) : u.BlockSel));
			else if ((client ? ClientSlot : ServerSlot)?.Itemstack?.Collectible is CollectibleObject c)
				api.Guard("OnHeldInteractStop " + c.Code, () => c.OnHeldInteractStop(u.Seconds, client ? ClientSlot : ServerSlot, player.Entity, client ? Copy(u.BlockSel) : u.BlockSel, client ? ClientSel(u.Target) : CurrentEntitySelection));
		}

		/// <summary>Right-click on the entity held for holdMs, then released: <see cref="StartInteract(Entity)"/>, <see cref="Hold"/>, <see cref="StopInteract"/>. Returns whether a held use started.</summary>
		public bool Interact(Entity target, int holdMs = 0)
		{
			if (!StartInteract(target)) return false;
			Hold(holdMs);
			if (use != null) StopInteract();
			return true;
		}

		/// <summary>Right-click on the block held for holdMs, then released. Returns whether a use started.</summary>
		public bool Interact(BlockPos pos, BlockFacing face = null, int holdMs = 0)
		{
			if (!StartInteract(pos, face)) return false;
			Hold(holdMs);
			if (use != null) StopInteract();
			return true;
		}

		/// <summary>
		/// Left-click on the entity. The client's in-world action may prevent it; the held collectible's OnAttackingWith runs on
		/// the client's item; the server raises OnPlayerInteractEntity (mode Attack) and, unless prevented, the entity's
		/// behaviours' OnInteract (Attack), the held collectible's OnAttackingWith, then the hit: the collectible's
		/// GetDamageToEntity of its attack power (0.5 bare-handed) through the target's ReceiveDamage, with this player's entity
		/// as the source. Returns whether the blow was struck.
		/// </summary>
		public bool Attack(Entity target)
		{
			CurrentEntitySelection = new EntitySelection { Entity = target };
			CurrentBlockSelection = null;
			bool allowed = Client.Input.Act(EnumEntityAction.LeftMouseDown, true);
			Client.Input.Act(EnumEntityAction.LeftMouseDown, false);
			if (!allowed) return false;
			if (ClientSlot?.Itemstack?.Collectible is CollectibleObject cc && Client.World.GetEntityById(target.EntityId) is Entity copy)
				Client.Guard("OnAttackingWith " + cc.Code, () => cc.OnAttackingWith(Client.World, ClientEntity, copy, ClientSlot));
			var hit = new Vec3d(target.Pos.X, target.Pos.Y + 1, target.Pos.Z);
			if (!target.Alive || !ServerEvent.RaiseInteractEntity(target, this, ServerSlot, hit, (int)EnumInteractMode.Attack)) return false;
			InteractBehaviours(host.Server, target, Entity, ServerSlot, hit, EnumInteractMode.Attack);
			var held = ServerSlot.Itemstack;
			var sc = held?.Collectible;
			if (sc != null) host.Server.Guard("OnAttackingWith " + sc.Code, () => sc.OnAttackingWith(host.Server.World, Entity, target, ServerSlot));
			float damage = sc?.HostAttackPower ?? 0.5f;
			bool crit = false;
			if (sc != null) host.Server.Guard("GetDamageToEntity " + sc.Code, () => damage = sc.GetDamageToEntity(damage, target, held, ref crit));
			var type = sc?.Tool switch
			{
				EnumTool.Knife or EnumTool.Sword or EnumTool.Axe or EnumTool.Scythe or EnumTool.Sickle => EnumDamageType.SlashingAttack,
				EnumTool.Spear or EnumTool.Pike or EnumTool.Lance or EnumTool.Trident => EnumDamageType.PiercingAttack,
				_ => EnumDamageType.BluntAttack,
			};
			if (damage > 0 && target.Alive)
				host.Server.Guard("ReceiveDamage", () => target.ReceiveDamage(new DamageSource { SourceEntity = Entity, Type = type }, damage));
			return true;
		}

		/// <summary>Places the held block at pos (the clicked face and hit position given): <see cref="StartInteract(BlockPos, BlockFacing, Vec3d)"/>'s placement alone. Returns whether it was placed.</summary>
		public bool PlaceBlock(BlockPos pos, BlockFacing face = null, Vec3d hit = null)
		{
			var sel = Sel(pos, face, hit);
			CurrentBlockSelection = sel;
			CurrentEntitySelection = null;
			bool allowed = Client.Input.Act(EnumEntityAction.RightMouseDown, true);
			bool placed = allowed && PlaceHeld(sel);
			Client.Input.Act(EnumEntityAction.RightMouseDown, false);
			return placed;
		}

		/// <summary>The server places the held block: CanPlaceOrBreakBlock, the block's TryPlaceBlock (its refusal told as the game lang's placefailure-code line, none for "__ignore__"), one taken from the stack (not in creative), its place sound, the neighbours told.</summary>
		bool PlaceHeld(BlockSelection sel)
		{
			var slot = ServerSlot;
			if (slot.Itemstack?.Collectible is not Block block) return false;
			if (!ServerEvent.RaiseCanPlaceOrBreak(this, sel, out string claimant)) { Refused(claimant); return false; }
			string failure = null;
			bool placed = false;
			host.Server.Guard("TryPlaceBlock " + block.Code, () => placed = block.TryPlaceBlock(host.Server.World, this, slot.Itemstack, sel, ref failure));
			if (!placed)
			{
				if (failure != null && failure != "__ignore__") Client.TriggerIngameError(this, failure, Lang.GetL(LanguageCode, "placefailure-" + failure));
				return false;
			}
			if (WorldData.CurrentGameMode != EnumGameMode.Creative) { slot.TakeOut(1); slot.MarkDirty(); }
			if (block.Sounds?.Place != null) host.Server.World.PlaySoundAt(block.Sounds.Place, sel.Position, -0.5, this);
			host.Server.World.BlockAccessor.NotifyNeighbours(sel.Position);
			return true;
		}

		/// <summary>
		/// Breaks the block at pos, on the server: the client's in-world action may prevent it; CanPlaceOrBreakBlock and the BreakBlock
		/// event may refuse it. A reinforced block the player may not break loses one strength instead (the reinforcement goes at 0)
		/// and stays. Otherwise the block's OnBlockBroken (drops, removal: its block entity's OnBlockRemoved), the neighbours'
		/// OnNeighbourBlockChange, the held tool wears by one. DidBreakBlock follows each hit. Returns whether the block was broken.
		/// </summary>
		public bool BreakBlock(BlockPos pos, BlockFacing face = null)
		{
			var sel = Sel(pos, face, null);
			CurrentBlockSelection = sel;
			CurrentEntitySelection = null;
			bool allowed = Client.Input.Act(EnumEntityAction.LeftMouseDown, true);
			Client.Input.Act(EnumEntityAction.LeftMouseDown, false);
			var ba = host.Server.World.BlockAccessor;
			Block block = ba.GetBlock(pos);
			if (!allowed || block.BlockId == 0) return false;
			if (!ServerEvent.RaiseCanPlaceOrBreak(this, sel, out string claimant)) { Refused(claimant); return false; }
			float dropMul = 1;
			if (!ServerEvent.RaiseBreakBlock(this, sel, ref dropMul)) return false;
			var reinforcement = host.Server.ModLoader.GetModSystem<ModSystemBlockReinforcement>();
			if (reinforcement?.GetReinforcment(pos) is BlockReinforcement rf && rf.Strength > 0 && WorldData.CurrentGameMode != EnumGameMode.Creative
				&& (reinforcement.GetAccessFlags(rf.PlayerUID, rf.GroupUid, this) & EnumBlockAccessFlags.BuildOrBreak) == 0)
			{
				if (--rf.Strength <= 0) reinforcement.Reinforcements.Remove(pos);
				ServerEvent.RaiseDidBreakBlock(this, block.BlockId, sel);
				return false;
			}
			reinforcement?.Reinforcements.Remove(pos);
			ba.BreakBlock(pos, this, dropMul);
			if (ServerSlot.Itemstack?.Collectible is CollectibleObject tool && tool.Durability > 0) tool.DamageItem(host.Server.World, Entity, ServerSlot, 1, true);
			ServerEvent.RaiseDidBreakBlock(this, block.BlockId, sel);
			return true;
		}

		/// <summary>A refused place or break: the claimant's "custommessage-*" lang entry, or who claims the place, shown as an error on the client.</summary>
		void Refused(string claimant)
		{
			string text = claimant?.StartsWith("custommessage-") == true ? Lang.GetL(LanguageCode, claimant) : "This place is claimed by " + (claimant ?? "someone");
			Client.TriggerIngameError(this, "claimed", text);
		}
	}
}
