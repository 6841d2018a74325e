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
	public static partial class Dur
	{
		public static float Hover { get; set; }
	}

	public partial class HoldPlate : Widget
	{
		public HoldPlate(string text, Action onDone, bool enabled, string why, string tip, float w = default, int holdMs = default) { }
		public bool Danger { get; set; }
	}

	public static partial class HudPanel
	{
		public static Widget Action(Widget body, Widget extra = default) => throw new NotImplementedException();
		public static TextStyle Key() => throw new NotImplementedException();
		public static Widget Line(string text, TextStyle style, float width) => throw new NotImplementedException();
		public static TextStyle Title(Vector4? accent = default) => throw new NotImplementedException();
	}

	public static partial class Kit
	{
		public static EdgeInsets NoSlice { get; set; }
		public static SKBitmap Tex(string name) => throw new NotImplementedException();
	}

	public partial class LeatherTab : Widget
	{
		public LeatherTab(string label, bool active, Action onTap) { }
	}

	public partial class LhDialog : GuiDialog
	{
		public LhDialog(ICoreClientAPI capi) { }
		protected virtual Widget Body() { return default; }
		public virtual string DialogCode { get; set; }
		protected virtual Vector2? FirstPos(Vector2 screen, Vector2 size) { return default; }
		public bool ScreenRect(GlobalKey key, out double x, out double y, out double w, out double h) => throw new NotImplementedException();
		protected virtual string Title { get; set; }
	}

	public static partial class LhHud
	{
		public static void Add(ICoreClientAPI capi, Func<Widget> panel, int order) => throw new NotImplementedException();
	}

	public partial class Live : Widget
	{
		public Live(Func<Widget> build, int everyMs, Poke poke = default) { }
	}

	public partial class Look
	{
	}

	public static partial class Looks
	{
		public static Look Key(string name) => throw new NotImplementedException();
		public static Look Selected { get; set; }
		public static Look Slot { get; set; }
		public static Look Well { get; set; }
	}

	public static partial class Pal
	{
		public static Vector4 Brass { get; set; }
		public static Vector4 Danger { get; set; }
		public static Vector4 Hex(string hex) => throw new NotImplementedException();
		public static Vector4 Mix(Vector4 a, Vector4 b, float t) => throw new NotImplementedException();
		public static Vector4 Muted { get; set; }
		public static Vector4 Parchment { get; set; }
		public static Vector4 ParchmentDim { get; set; }
		public static partial class Light
		{
			public static Vector4 Parchment { get; set; }
		}
	}

	public partial class Plate : Widget
	{
		public Plate(string text, Action onClick, bool enabled = default, string why = default, string tip = default, float w = default, float h = default, float size = default, bool on = default, Widget icon = default, Key key = default) { }
		public Plate(string text, Action onClick, float width, float height, float radius) { }
	}

	public partial class Poke
	{
		public void Fire() => throw new NotImplementedException();
	}

	public partial class ScrollWell : Widget
	{
		public ScrollWell(Widget child, float? width = default, float? height = default, float? maxHeight = default) { }
	}

	public static partial class Sfx
	{
		public static void Deny() => throw new NotImplementedException();
		public static void Tick(float pitch) => throw new NotImplementedException();
		public static void Toggle() => throw new NotImplementedException();
		public static void Write() => throw new NotImplementedException();
	}

	public partial class Surface : Widget
	{
		public Surface(Look look, Widget child, float? width = default, float? height = default) { }
	}

	public static partial class T
	{
		public static TextStyle Body(float size, Vector4? color = default) => throw new NotImplementedException();
		public static TextStyle Centered(TextStyle style) => throw new NotImplementedException();
		public static TextStyle Display(float size, Vector4? color) => throw new NotImplementedException();
		public static TextStyle OneLine(TextStyle style) => throw new NotImplementedException();
		public static TextStyle Plate(float size, Vector4? color = default) => throw new NotImplementedException();
		public static TextStyle Right(TextStyle style) => throw new NotImplementedException();
	}

	public partial class Tube : Widget
	{
		public Tube(float Frac, Vector4 Color, float W, float H, float Cap = default, Vector4? Brd = default) { }
	}

	public partial class TubeSlider : Widget
	{
		public TubeSlider(float value, float min, float max, Action<float> onChanged, float width, int divisions) { }
	}

	public static partial class W
	{
		public static Widget Box(float width, float height) => throw new NotImplementedException();
		public static Widget Caps(string text) => throw new NotImplementedException();
		public static Widget Col(float gap, params Widget[] children) => throw new NotImplementedException();
		public static Widget ColC(float gap, params Widget[] children) => throw new NotImplementedException();
		public static Widget Gap(float size) => throw new NotImplementedException();
		public static Widget Grid(IReadOnlyList<ItemSlot> slots, int cols, SlotController controller) => throw new NotImplementedException();
		public static Widget Page(Widget child, float width, float pad) => throw new NotImplementedException();
		public static Widget Row(float gap, params Widget[] children) => throw new NotImplementedException();
		public static Widget RowTop(float gap, params Widget[] children) => throw new NotImplementedException();
		public static Widget Rule(float width) => throw new NotImplementedException();
		public static Widget Slot(ItemSlot slot, SlotController controller) => throw new NotImplementedException();
		public static Widget Tip(Widget child, string tip) => throw new NotImplementedException();
		public static Widget Txt(string text, TextStyle style) => throw new NotImplementedException();
		public static Widget Well(Widget child, float pad = default) => throw new NotImplementedException();
	}

}
