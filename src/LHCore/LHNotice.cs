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

namespace LHCore.Ui
{
	public static partial class LHNotice
	{
		public static void Send(IServerPlayer player, string code, string langKey, params object[] args) => throw new NotImplementedException();
		public static void SendText(IServerPlayer player, string code, string text) => throw new NotImplementedException();
		public static void Show(ICoreClientAPI capi, string code, string text, object extra = default) => throw new NotImplementedException();
	}
}
