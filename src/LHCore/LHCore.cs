using Cairo;
using Gui.Core.Layout;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using ProtoBuf;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LHCore
{
	public static partial class LHBridge
	{
		public static Func<Entity, EntityPlayer, bool> BindCaptive { get; set; }
		public static Func<string, bool> ClearPunish { get; set; }
		public static Func<Entity, double, BlockPos[]> FindBoards { get; set; }
		public static Action<Entity, float> KnockOut { get; set; }
		public static Action<EntityPlayer, Entity> LeadCaptive { get; set; }
		public static Func<BlockPos, EntityPlayer, Entity, int, bool> LockCaptive { get; set; }
		public static Action<Entity, bool> Wake { get; set; }
		public static Action<IServerPlayer, string> WitnessPoison { get; set; }
	}

	public static partial class LHKeys
	{
		public static bool IsKnockedOut(Entity e) => throw new NotImplementedException();
		public static float VervaFx(Entity e, string code) => throw new NotImplementedException();
	}

	public static partial class LHOverlay
	{
		public static void Dispose() => throw new NotImplementedException();
		public static float Hold { get; set; }
		public static void Init(ICoreClientAPI capi) => throw new NotImplementedException();
		public static void Sack(float width, float height, Vec4f tint) => throw new NotImplementedException();
	}

	public static partial class LHOverlayHud
	{
		public static void Open(ICoreClientAPI capi, Action<float> onFrame, double order) => throw new NotImplementedException();
	}

	public static partial class LHOwnAnimSyncSystem
	{
		public static void Register(string animPrefix) => throw new NotImplementedException();
	}

	public static partial class LHStats
	{
		public static void RemoveIfPresent(Entity e, string stat, string code) => throw new NotImplementedException();
		public static void SetIfChanged(Entity e, string stat, string code, float value) => throw new NotImplementedException();
		public static bool TryGet(Entity e, string stat, string code, out float value) => throw new NotImplementedException();
	}

	public static partial class LHTicks
	{
		public static Action<float> W(string name, Action<float> tick) => throw new NotImplementedException();
	}

	public static partial class ScreenFx
	{
		public static float[] Target { get; set; }
	}

}
