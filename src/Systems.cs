/*
 * Draws leash ropes on the client and defines the loot window's network messages, the entity
 * behaviour that starts cutting or looting, and the slots and inventory that make up the window.
 * The renderer finds each leashed player's leader every frame and draws a sagging chain of thin
 * boxes between the leader's hand and the captive's hands. On the server, an interaction with a
 * lootable body either unties it with a knife or opens the loot window with an empty hand. The
 * behaviour passes matching client packets to the loot system. Inside the window, an inventory
 * maps each index to a slot of the body's real inventories. It hands out the real slot only when
 * that stack may be taken, and otherwise shows a locked mirror slot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ProtoBuf;
using OpenTK.Mathematics;
using VSGui = Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using LHCore;
using LHCore.Ui;

namespace ElbeVan;

/// <summary>
/// A leash rope from the leader's hand to the leashed player's hands, drawn for every leashed player in range.
/// </summary>
public class LHLeashRenderer : IRenderer, IDisposable
{
	/// <summary>
	/// The cube mesh is uploaded once in the constructor and freed in Dispose; OnRenderFrame does
	/// nothing once it is null.
	/// </summary>
	readonly ICoreClientAPI capi;
	MeshRef cube;
	int tex;
	LoadedTexture fallback;
	/// <summary>
	/// Limits the render error warning to one log line for the renderer's whole life.
	/// </summary>
	bool warned;
	/// <summary>
	/// Number of straight pieces each rope is cut into; more pieces make a smoother curve.
	/// </summary>
	const int Segments = 24;
	const float Thick = 0.02f;
	static readonly Vec4f Tint = new Vec4f(1, 1, 1, 1);

	/// <summary>
	/// The reflected model-matrix field, looked up at most once; modelMatLooked stays true even
	/// when the lookup found nothing, so a missing field is not searched for again.
	/// </summary>
	static FieldInfo modelMatField;
	static bool modelMatLooked;
	public double RenderOrder => 1.0;
	public int RenderRange => 64;

	public LHLeashRenderer(ICoreClientAPI capi)
	{
		this.capi = capi;
		var m = CubeMeshUtil.GetCube();
		// Every vertex gets an opaque white colour, so only the texture and the tint colour the
		// rope.
		m.Rgba = new byte[m.VerticesCount * 4];
		for (int i = 0; i < m.Rgba.Length; i++) m.Rgba[i] = 255;
		cube = capi.Render.UploadMesh(m);
	}

	// A small striped rope texture, made once.
	int Texture()
	{
		// A texture id of zero means nothing is uploaded yet; the first call builds the 8 by 8
		// pixels and caches the id.
		if (tex != 0) return tex;
		var px = new int[8 * 8];
		for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++)
		{
			// (x + y) % 4 repeats along each diagonal, so the four shades form slanted stripes.
			int n = (x + y) % 4;
			int r = n == 0 ? 96 : n == 1 ? 128 : n == 3 ? 168 : 150, g = n == 0 ? 72 : n == 1 ? 100 : n == 3 ? 136 : 118, b = n == 0 ? 44 : n == 1 ? 62 : n == 3 ? 88 : 74;
			// Each pixel packs full alpha in the top byte, then blue, green and red, with red in
			// the lowest byte.
			px[y * 8 + x] = unchecked((int)0xFF000000) | (b << 16) | (g << 8) | r;
		}
		fallback = new LoadedTexture(capi) { Width = 8, Height = 8 };
		capi.Render.LoadOrUpdateTextureFromRgba(px, false, 0, ref fallback);
		return tex = fallback.TextureId;
	}

	/// <summary>
	/// Both vectors lie flat; at yaw 0, forward is (0, 0, -1) and right is (1, 0, 0).
	/// </summary>
	static Vec3d Fwd(float yaw) => new Vec3d(-Math.Sin(yaw), 0, -Math.Cos(yaw));
	static Vec3d Right(float yaw) => new Vec3d(Math.Cos(yaw), 0, -Math.Sin(yaw));

	/// <summary>
	/// Returns null when the entity is not drawn by an EntityShapeRenderer. The field may hold
	/// either a raw float array or a Matrixf, and both are accepted.
	/// </summary>
	static float[] ModelMat(Entity e)
	{
		if (!(e?.Properties?.Client?.Renderer is EntityShapeRenderer es)) return null;
		if (!modelMatLooked) { modelMatLooked = true; modelMatField = typeof(EntityShapeRenderer).GetField("ModelMat", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); }
		var v = modelMatField?.GetValue(es);
		return v is float[] a ? a : (v as Matrixf)?.Values;
	}

	// Where an attachment sits on its entity, already turned and moved by the properties and the animation in play.
	Vec3d Attach(Entity e, string code, Vec3d cam)
	{
		try
		{
			var m = ModelMat(e);
			var pose = e.AnimManager?.Animator?.GetAttachmentPointPose(code);
			if (m == null || pose?.AttachPoint == null || pose.AnimModelMatrix == null) return null;
			var a = pose.AttachPoint;
			var p = apP;
			var tmp = apQ;
			var w = apW;
			// Attachment points are stored in sixteenths of a block; dividing by 16 turns them
			// into block units, with w = 1 so translations apply.
			p[0] = (float)(a.PosX / 16); p[1] = (float)(a.PosY / 16); p[2] = (float)(a.PosZ / 16); p[3] = 1;
			// The point goes through the animation pose first, then the entity's model matrix. The
			// model matrix output is offset from the camera, so cam is added back to get a world
			// position.
			Mul(pose.AnimModelMatrix, p, tmp);
			Mul(m, tmp, w);
			if (float.IsNaN(w[0]) || float.IsNaN(w[1]) || float.IsNaN(w[2])) return null;
			return new Vec3d(cam.X + w[0], cam.Y + w[1], cam.Z + w[2]);
		}
		catch { return null; }
	}

	/// <summary>
	/// Treats m as a column-major 4 by 4 matrix, so column c sits at m[4c..4c+3]; r must be a
	/// different array from v.
	/// </summary>
	static void Mul(float[] m, float[] v, float[] r)
	{
		for (int i = 0; i < 4; i++) r[i] = m[i] * v[0] + m[4 + i] * v[1] + m[8 + i] * v[2] + m[12 + i] * v[3];
	}

	// The bone is the real place, the formula is only what it falls back to; a guess that strayed too far is the formula's fault.
	static Vec3d Pick(Vec3d bone, Vec3d guess) => bone != null && bone.SquareDistanceTo(guess) < 1.2 * 1.2 ? bone : guess;

	// The player's own screen in first person: no body, so the hand is where the first-person hand is drawn.
	bool SelfFirstPerson(Entity e) => e == capi.World.Player.Entity && capi.World.Player.CameraMode == EnumCameraMode.FirstPerson;

	/// <summary>
	/// In third person the right-hand bone is preferred. The guess sits 0.8 up, 0.08 forward and
	/// 0.33 to the right of the body's facing.
	/// </summary>
	Vec3d LeaderHand(Entity l, Vec3d cam)
	{
		if (SelfFirstPerson(l))
		{
			float y = l.Pos.Yaw, p = l.Pos.Pitch;
			var eye = l.Pos.XYZ.Add(l.LocalEyePos);
			var look = new Vec3d(-Math.Sin(y) * Math.Cos(p), Math.Sin(p), -Math.Cos(y) * Math.Cos(p));
			// The hand is put 0.45 along the view ray, then 0.32 lower and 0.28 to the right,
			// roughly where the held-item hand shows on screen.
			return eye.Add(look.X * 0.45, look.Y * 0.45 - 0.32, look.Z * 0.45).Add(Right(y).Mul(0.28));
		}
		float bodyYaw = (l as EntityAgent)?.BodyYaw ?? l.Pos.Yaw;
		var guess = l.Pos.XYZ.Add(0, 0.8, 0).Add(Fwd(bodyYaw).Mul(0.08)).Add(Right(bodyYaw).Mul(0.33));
		return Pick(Attach(l, "RightHand", cam), guess);
	}

	Vec3d VictimHands(Entity v, Vec3d cam)
	{
		var fwd = Fwd((v as EntityAgent)?.BodyYaw ?? v.Pos.Yaw);
		bool bound = LHBindSystem.IsBound(v);
		bool kneel = bound && v.WatchedAttributes.GetBool(LHBindSystem.KneelKey);
		// Hands behind the back, not folded over the lap: down near the hips and a little behind the line of the chest.
		var bodyGuess = (bound ? v.Pos.XYZ.Add(0, kneel ? 0.45 : 0.8, 0).Add(fwd.Mul(-0.2))
			: v.Pos.XYZ.Add(0, 0.85, 0).Add(fwd.Mul(0.22)));
		// In first person the player's own body isn't animated, so the bones would be meaningless
		// and only the guess is used.
		if (SelfFirstPerson(v)) return bodyGuess;
		// The body's own hands: one point between where the two actually are, not a hand per loop.
		var r = Attach(v, "RightHand", cam);
		var lf = Attach(v, "LeftHand", cam);
		// With both hands found, their midpoint is used; with one, that hand; with none, null,
		// which leaves Pick to return the guess.
		var bones = r != null && lf != null ? new Vec3d((r.X + lf.X) / 2, (r.Y + lf.Y) / 2, (r.Z + lf.Z) / 2) : r ?? lf;
		return Pick(bones, bodyGuess);
	}

	public void OnRenderFrame(float dt, EnumRenderStage stage)
	{
		// CameraPos of the local player is the origin that every model matrix below is offset
		// from.
		if (capi?.World?.Player?.Entity == null || cube == null) return;
		IStandardShaderProgram prog = null;
		var cam = capi.World.Player.Entity.CameraPos;
		try
		{
			foreach (var player in capi.World.AllOnlinePlayers)
			{
				var pl = player?.Entity;
				if (pl == null) continue;
				// A leader id of zero means the player is not leashed.
				long lid = LHBindSystem.LeashedBy(pl);
				if (lid == 0) continue;
				var l = capi.World.GetEntityById(lid);
				if (l == null) continue;
				var a = LeaderHand(l, cam);
				var b = VictimHands(pl, cam);
				// Ropes longer than 30 blocks, or whose captive end lies more than 64 blocks from
				// the camera, are skipped.
				if (a.SquareDistanceTo(b) > 30 * 30 || b.SquareDistanceTo(cam) > 64 * 64) continue;
				// The shader is set up only when the first rope is actually drawn, so a frame
				// without ropes changes no render state; the finally block undoes it only in that
				// case.
				if (prog == null)
				{
					// The segments are drawn from both sides.
					capi.Render.GlDisableCullFace();
					prog = capi.Render.PreparedStandardShader((int)b.X, (int)b.Y, (int)b.Z);
					prog.Tex2D = Texture();
					prog.RgbaTint = Tint;
					prog.AlphaTest = 0.05f;
					// The origin-centred camera matrix pairs with the camera-relative translation
					// in Segment.
					prog.ViewMatrix = capi.Render.CameraMatrixOriginf;
					prog.ProjectionMatrix = capi.Render.CurrentProjectionMatrix;
				}
				Rope(prog, a, b, cam);
			}
		}
		catch (Exception e) { if (!warned) { warned = true; capi.Logger.Warning("[elbevan] leash rope render: {0}", e); } }
		finally
		{
			// Runs even after an exception, so the shader is always stopped and face culling
			// turned back on.
			if (prog != null) { prog.Stop(); capi.Render.GlEnableCullFace(); }
		}
	}

	// The rope hangs in a curve between the two ends; the closer they are, the deeper it sags.
	void Rope(IStandardShaderProgram prog, Vec3d a, Vec3d b, Vec3d cam)
	{
		double d = a.DistanceTo(b);
		// The sag shrinks as the ends move apart. At d = 1 it is 2.5 × 0.35 = 0.875, at d = 3 it
		// is 0.175, and beyond 3.5 it is clamped to 0.04. The dip 4·sag·t(1−t) is largest at t =
		// 0.5, where it equals sag.
		double sag = Math.Clamp((3.5 - d) * 0.35, 0.04, 0.9);
		double px = a.X, py = a.Y, pz = a.Z;
		for (int s = 1; s <= Segments; s++)
		{
			double t = s / (double)Segments;
			double qx = a.X + (b.X - a.X) * t;
			double qy = a.Y + (b.Y - a.Y) * t - 4d * sag * t * (1 - t);
			double qz = a.Z + (b.Z - a.Z) * t;
			Segment(prog, px, py, pz, qx, qy, qz, cam);
			// Each piece starts where the last one ended, so the pieces join into one line from a
			// to b.
			px = qx; py = qy; pz = qz;
		}
	}

	void Segment(IStandardShaderProgram prog, double px, double py, double pz, double qx, double qy, double qz, Vec3d cam)
	{
		double dx = qx - px, dy = qy - py, dz = qz - pz;
		double len = Math.Sqrt(dx * dx + dz * dz + dy * dy);
		// Pieces shorter than 0.0001 blocks are skipped, since their angles would be undefined.
		if (len < 1e-4) return;
		// Yaw turns the box's z axis toward the piece horizontally, and the negated pitch tilts it
		// up or down by the piece's elevation.
		float yaw = (float)Math.Atan2(dx, dz);
		float pitch = (float)-Math.Atan2(dy, Math.Sqrt(dx * dx + dz * dz));
		// Overlap the joints a little, so the line never shows a gap between two pieces.
		segMat.Identity()
			.Translate((float)((px + qx) / 2 - cam.X), (float)((py + qy) / 2 - cam.Y), (float)((pz + qz) / 2 - cam.Z))
			.RotateY(yaw).RotateX(pitch)
			.Scale(Thick, Thick, (float)(len / 2) + 0.006f);
		prog.ModelMatrix = segMat.Values;
		capi.Render.RenderMesh(cube);
	}

	// One matrix and three vectors, re-set for every use, so a frame allocates nothing for them.
	readonly Matrixf segMat = new Matrixf();
	/// <summary>
	/// apP, apQ and apW hold the attachment point, its posed form and its final position in Attach.
	/// </summary>
	readonly float[] apP = new float[4], apQ = new float[4], apW = new float[4];

	/// <summary>
	/// Frees the cube mesh and the generated texture and clears both, so a second call does
	/// nothing.
	/// </summary>
	public void Dispose()
	{
		cube?.Dispose();
		cube = null;
		fallback?.Dispose();
		fallback = null;
	}
}

[ProtoContract]
public class LootOpenMsg
{
	/// <summary>
	/// Entity id of the body whose loot window is asked for.
	/// </summary>
	[ProtoMember(1)] public long TargetId;
}
[ProtoContract] public class LootTakeMsg
{
	[ProtoMember(1)] public long TargetId;
	/// <summary>
	/// SlotKey names one slot to take from; All asks for everything instead.
	/// </summary>
	[ProtoMember(2)] public string SlotKey;
	[ProtoMember(3)] public bool All;
}
[ProtoContract] public class LootSnapshotMsg
{
	/// <summary>
	/// The body's id and display name, then three arrays describing its slots.
	/// </summary>
	[ProtoMember(1)] public long TargetId;
	[ProtoMember(2)] public string TargetName;
	[ProtoMember(3)] public string[] Keys;
	[ProtoMember(4)] public string[] Names;
	[ProtoMember(5)] public int[] Counts;
}
[ProtoContract] public class LootLayoutMsg
{
	/// <summary>
	/// Counts the body's gear, its bag contents and its used loose slots, so the window can be
	/// sized.
	/// </summary>
	[ProtoMember(1)] public long TargetId;
	[ProtoMember(2)] public int GearCount;
	[ProtoMember(3)] public int BagContents;
	[ProtoMember(4)] public int LooseUsed;
}
[ProtoContract] public class LootCloseMsg
{
	[ProtoMember(1)] public long TargetId;
}

/// <summary>
/// Server side handling of a lootable body: a knife cuts the rope, an empty hand loots.
/// </summary>
public class EntityBehaviorLHBound : EntityBehavior
{
	public EntityBehaviorLHBound(Entity entity) : base(entity) { }
	public override string PropertyName() => "lhbound";

	// Blows are passed on to the hood system.
	public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
	{
		// Only positive damage with a source, handled on the server, is passed on.
		if (damage <= 0 || damageSource == null || entity.Api?.Side != EnumAppSide.Server) return;
		switch (damageSource.Type)
		{
			case EnumDamageType.BluntAttack:
			case EnumDamageType.SlashingAttack:
			// Only blunt, slashing and piercing hits count; other damage types do nothing here.
			case EnumDamageType.PiercingAttack: LHHoodSystem.OnHit(entity); break;
		}
	}

	// A knife cuts the rope; an empty hand loots the body.
	public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
	{
		if (mode != EnumInteractMode.Interact) return;
		var sapi = entity.Api as ICoreServerAPI;
		// Only a server-side player may act, and only on a body that LHLootSystem says can be
		// looted.
		if (sapi == null || !(byEntity is EntityPlayer cutter) || !(cutter.Player is IServerPlayer spl)) return;
		if (!LHLootSystem.CanBeLooted(entity)) return;
		// 9.0 is the squared distance, so the actor must be within 3 blocks.
		if (entity.Pos.SquareDistanceTo(byEntity.Pos) > 9.0) return;
		// Any item whose code path begins with "knife" counts as a knife.
		if (itemslot?.Itemstack?.Collectible?.Code?.Path?.StartsWith("knife") == true)
		{
			handled = EnumHandling.PreventDefault;
			sapi.ModLoader.GetModSystem<LHBindSystem>(true)?.Untie(entity, cutter);
			return;
		}
		if (itemslot == null || itemslot.Empty)
		{
			// Empty hand: crouching takes everything at once, otherwise the loot panel opens.
			handled = EnumHandling.PreventDefault;
			var loot = sapi.ModLoader.GetModSystem<LHLootSystem>(true);
			// Sneak is read from both the server's copy and the entity's own controls, so either
			// one being set is enough.
			if (byEntity.ServerControls?.Sneak == true || cutter.Controls?.Sneak == true) loot?.LootAll(spl, entity as EntityPlayer);
			else loot?.Open(spl, entity as EntityPlayer);
		}
	}

	// The watchers' requests to take something from the body.
	public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled)
	{
		// The body's own packets are ignored; only other players' requests are handled.
		if (player?.Entity == null || player.Entity == entity) return;
		// Accepts ids 1000000 and 1000001, plus ids from 0 to 12287 whose remainder by 4096 is 7
		// to 9. For example 4103 passes, since 4103 % 4096 = 7, but 4106 does not.
		bool ours = packetid == LHLootSystem.PacketOpen || packetid == LHLootSystem.PacketClose || (packetid >= 0 && packetid < 12288 && packetid % LHLootSystem.Band >= 7 && packetid % LHLootSystem.Band <= 9);
		if (!ours) return;
		// PreventSubsequent is set only when the loot system reports the packet as handled.
		if (entity.Api.ModLoader.GetModSystem<LHLootSystem>(true)?.OnClientPacket(player, entity as EntityPlayer, packetid, data) == true) handled = EnumHandling.PreventSubsequent;
	}
}

/// <summary>
/// A slot of the loot window. While its stack is locked, nothing can be taken from it or put into it.
/// </summary>
public class ItemSlotLHLoot : ItemSlotSurvival
{
	/// <summary>
	/// Asked again on every check, so whether a slot is locked follows its current stack rather
	/// than a stored flag.
	/// </summary>
	private readonly System.Func<ItemStack, bool> locked;

	public ItemSlotLHLoot(InventoryBase inv, System.Func<ItemStack, bool> locked) : base(inv)
	{
		this.locked = locked;
	}

	public bool Locked => locked(itemstack);

	/// <summary>
	/// Sets the stack field directly, skipping every lock check below. The inventory uses it to
	/// show a real slot's stack.
	/// </summary>
	public void Mirror(ItemStack stack)
	{
		itemstack = stack;
	}

	public override bool CanTake()
	{
		return !Locked && base.CanTake();
	}

	public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
	{
		return !Locked && base.CanTakeFrom(sourceSlot, priority);
	}

	public override bool CanHold(ItemSlot sourceSlot)
	{
		return !Locked && base.CanHold(sourceSlot);
	}

	public override ItemStack TakeOutWhole()
	{
		// A locked slot gives nothing: the take methods return null or zero instead of a stack.
		return !Locked ? base.TakeOutWhole() : null;
	}

	public override ItemStack TakeOut(int quantity)
	{
		return !Locked ? base.TakeOut(quantity) : null;
	}

	public override bool TryFlipWith(ItemSlot itemSlot)
	{
		return !Locked && base.TryFlipWith(itemSlot);
	}

	public override int TryPutInto(ItemSlot sinkSlot, ref ItemStackMoveOperation op)
	{
		return !Locked ? base.TryPutInto(sinkSlot, ref op) : 0;
	}

	public override void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
	{
		if (Locked) return;
		base.ActivateSlot(sourceSlot, ref op);
	}
}

/// <summary>
/// One window onto one body. With a map, each slot stands for a slot of the body's real inventories;
/// without one, the slots are plain and a click's packet is handed to Send.
/// </summary>
public class InventoryLHLoot : InventoryBase
{
	public const string GearCls = "lhlootgear";
	public const string BagCls = "lhlootbags";
	public const string LooseCls = "lhlootloose";
	public const int BagSlots = 4;
	/// <summary>
	/// Per-window limits shared with the code that builds these inventories.
	/// </summary>
	public const int BagCap = 260;
	public const int LooseCap = 64;

	private readonly ItemSlotLHLoot[] slots;
	/// <summary>
	/// A gear window treats every slot as locked, both in its client slots and in ActivateSlot.
	/// </summary>
	public readonly bool Gear;
	// Set by the one that built it, per side: what a slot index means, which inventory moves move what,
	// and where a click is asked through.
	public System.Func<int, (IInventory inv, int slot)> Map;
	public System.Action<IPlayer, ItemSlot> LockedClick;
	public System.Action<object> Send;

	/// <summary>
	/// The inventory id is the target's entity id, and at least one slot always exists. Server
	/// slots are always locked; client slots are locked for gear or when LHLootSystem.IsLocked says
	/// so.
	/// </summary>
	public InventoryLHLoot(string cls, long targetId, ICoreAPI api, int count, bool gear)
		: base(cls, targetId.ToString(), api)
	{
		Gear = gear;
		slots = new ItemSlotLHLoot[System.Math.Max(1, count)];
		bool server = api.Side == EnumAppSide.Server;
		for (int i = 0; i < slots.Length; i++)
			slots[i] = server
				? new ItemSlotLHLoot(this, _ => true)
				: new ItemSlotLHLoot(this, s => gear || LHLootSystem.IsLocked(s));
	}

	public override int Count => slots.Length;

	public override ItemSlot this[int slotId]
	{
		get
		{
			if (slotId < 0 || slotId >= slots.Length) return null;
			if (Map == null) return slots[slotId];
			var real = Real(slotId);
			// An unlocked stack outside the gear is handed out as its real slot; anything else shows in a mirror slot.
			if (real != null && !real.Empty && !Gear && !LHLootSystem.IsLocked(real.Itemstack))
				return real;
			slots[slotId].Mirror(real?.Itemstack);
			return slots[slotId];
		}
		// Writes through the indexer are ignored; slots are fixed at construction.
		set { }
	}

	/// <summary>
	/// Returns null when there is no map, when the mapped inventory is null, or when the mapped
	/// index is out of its range.
	/// </summary>
	public ItemSlot Real(int slotId)
	{
		if (Map == null) return null;
		var (inv, i) = Map(slotId);
		return inv != null && i >= 0 && i < inv.Count ? inv[i] : null;
	}

	public override object ActivateSlot(int slotId, ItemSlot sourceSlot, ref ItemStackMoveOperation op)
	{
		// Only a click with nothing held goes through.
		if (sourceSlot != null && !sourceSlot.Empty) return null;
		// Send receives the packet and null is returned in its place; if there is no Send, the
		// packet is returned as usual.
		if (Map == null)
		{
			// Without a map, the click goes the usual way and its packet is sent on.
			object packet = base.ActivateSlot(slotId, sourceSlot, ref op);
			if (packet == null || Send == null) return packet;
			Send(packet);
			return null;
		}
		var (inv, i) = Map(slotId);
		if (inv == null || i < 0 || i >= inv.Count) return null;
		var slot = inv[i];
		if (slot == null) return null;
		// Clicks on gear or a locked stack move nothing; they are reported through LockedClick
		// instead.
		if (Gear || LHLootSystem.IsLocked(slot.Itemstack))
		{
			LockedClick?.Invoke(op.ActingPlayer, slot);
			return null;
		}
		// An InventoryBase target handles the click itself and returns its own packet; any other
		// inventory has its slot activated directly and null is returned.
		if (inv is InventoryBase ib) return ib.ActivateSlot(i, sourceSlot, ref op);
		slot.ActivateSlot(sourceSlot, ref op);
		return null;
	}

	/// <summary>
	/// A move is refused where the loot patches forbid it.
	/// </summary>
	public override bool TryMoveItemStack(IPlayer player, string[] invIds, int[] slotIds, ref ItemStackMoveOperation op)
	{
		return !LHLootPatches.MoveForbidden(player, invIds) && base.TryMoveItemStack(player, invIds, slotIds, ref op);
	}

	/// <summary>
	/// A flip is refused where the loot patches forbid it.
	/// </summary>
	public override bool TryFlipItemStack(IPlayer owningPlayer, string[] invIds, int[] slotIds, long[] lastChanged)
	{
		return !LHLootPatches.FlipForbidden(owningPlayer, invIds) && base.TryFlipItemStack(owningPlayer, invIds, slotIds, lastChanged);
	}

	/// <summary>
	/// Never picks a slot by itself.
	/// </summary>
	public override WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op = null, System.Collections.Generic.List<ItemSlot> skipSlots = null)
	{
		// An empty WeightedSlot means no slot here is ever offered as a target for automatic
		// placement.
		return new WeightedSlot();
	}

	/// <summary>
	/// Nothing is read, saved or resolved: the window holds no stored state of its own.
	/// </summary>
	public override void FromTreeAttributes(ITreeAttribute tree) { }
	public override void ToTreeAttributes(ITreeAttribute tree) { }
	public override void ResolveBlocksOrItems() { }
}
