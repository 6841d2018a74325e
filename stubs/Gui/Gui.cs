// Stand-in for the Gui widget framework (Gui.* namespaces): widgets keep their arguments, children and callbacks; nothing is drawn.
namespace Gui.Core.Layout
{
	public enum CrossAxisAlignment
	{
		Start, Center
	}

	public enum MainAxisAlignment
	{
		Start
	}

	public enum MainAxisSize
	{
		Max
	}

}

namespace Gui.Rendering.Text
{
	public partial class TextStyle
	{
	}

	public partial class VtmlText : Widget
	{
		public VtmlText(string vtml, TextStyle style, Key key) { }
	}

}

namespace Gui.Rendering
{
	public static partial class CairoBitmap
	{
		public static SKBitmap Render(int width, int height, Action<Context> paint) => throw new NotImplementedException();
	}

	public static partial class PixelPaint
	{
		public static void Forget(SKBitmap bitmap) => throw new NotImplementedException();
	}

}

namespace Gui.Widgets.Animations
{
	public partial class AnimatedText : Widget
	{
		public AnimatedText(string text, TextStyle style, float duration, Curve curve) { }
	}

	public partial class Curve
	{
	}

	public static partial class Curves
	{
		public static Curve EaseOut { get; set; }
	}

}

namespace Gui.Widgets.Basic
{
	public partial class Container : Widget
	{
		public Container(BoxStyle style, Widget child = default) { }
	}

	public partial class PixelImage : Widget
	{
		public PixelImage(SKBitmap bitmap, float width, float height) { }
	}

	public partial class PixelNine : Widget
	{
		public PixelNine(SKBitmap tex, EdgeInsets slice, object arg3, float arg4, object arg5, bool arg6, float width, float height, Key key) { }
	}

	public partial class Text : Widget
	{
		public Text(string text, TextStyle style) { }
	}

}

namespace Gui.Widgets.Framework
{
	public partial class BuildContext
	{
	}

	public partial class GlobalKey : Key
	{
	}

	public partial class Key
	{
	}

	public abstract partial class State
	{
		public abstract Widget Build(BuildContext ctx);
		public virtual void InitState() { }
		public void SetState(Action fn) => throw new NotImplementedException();
	}

	public abstract partial class State<T> : State
	{
		public T Widget { get; set; }
	}

	public abstract partial class StatefulWidget : Widget
	{
		public StatefulWidget(Key key = null) { }
		public abstract State CreateState();
	}

	public partial class ValueKey<T> : Key
	{
		public ValueKey(T value) { }
	}

	public partial class Widget
	{
	}

}

namespace Gui.Widgets.Gestures
{
	public partial class GestureDetector : Widget
	{
		public GestureDetector(Widget child, Action<PointerEvent> onTap = default, Action<PointerEvent> arg3 = default, Action<PointerEvent> arg4 = default, Action<PointerEvent> onPanStart = default, Action<PointerEvent> onPanEnd = default, Action<PointerEvent> onPanUpdate = default, Action<PointerEvent> onPanCancel = default, object arg9 = default, object arg10 = default) { }
	}

	public enum MouseCursor
	{
		LinkSelect
	}

	public partial class MouseRegion : Widget
	{
		public MouseRegion(Widget child, object arg2 = default, object arg3 = default, object arg4 = default, MouseCursor cursor = default) { }
	}

	public partial class PointerEvent
	{
		public float X { get; set; }
	}

}

namespace Gui.Widgets.Input
{
	public partial class Dropdown<T> : Widget
	{
		public Dropdown(T value, List<DropdownItem<T>> items, Action<T> onChanged, float width) { }
	}

	public partial class DropdownItem<T>
	{
		public string Label { get; set; }
		public T Value { get; set; }
	}

	public partial class TextEditingController
	{
		public TextEditingController(string text) { }
		public string Text { get; set; }
	}

	public partial class TextField : Widget
	{
		public TextField(TextEditingController controller, TextStyle style, Action<string> onChanged) { }
	}

}

namespace Gui.Widgets.Inventory
{
	public partial class ItemStackDisplay : Widget
	{
		public ItemStackDisplay(ItemStack stack, float width, float height, float size, bool showCount) { }
	}

	public partial class SlotController
	{
		public SlotController(ICoreClientAPI capi) { }
		public void Dispose() => throw new NotImplementedException();
		public void WatchInventory(IInventory inventory) => throw new NotImplementedException();
	}

}

namespace Gui.Widgets.Layout
{
	public partial class Center : Widget
	{
		public Center(Widget child) { }
	}

	public partial class Column : Widget
	{
		public Column(float spacing, MainAxisAlignment mainAlign = default, CrossAxisAlignment crossAlign = default, MainAxisSize mainSize = default, IReadOnlyList<Widget> children = default) { }
		public Column(float AxGap, IReadOnlyList<Widget> items) { }
	}

	public partial struct EdgeInsets
	{
		public static EdgeInsets All(float v) => throw new NotImplementedException();
		public static EdgeInsets Only(float left, float top, float right, float bottom) => throw new NotImplementedException();
	}

	public partial class Expanded : Widget
	{
		public Expanded(Widget child) { }
	}

	public partial class Padding : Widget
	{
		public Padding(EdgeInsets padding, Widget child) { }
	}

	public partial class Positioned : Widget
	{
		public Positioned(float? left, float? top, float? right, float? bottom, float? width, float? height, Widget child) { }
	}

	public partial class Row : Widget
	{
		public Row(float spacing, MainAxisAlignment mainAlign = default, CrossAxisAlignment crossAlign = default, MainAxisSize mainSize = default, IReadOnlyList<Widget> children = default) { }
		public Row(float AxGap, IReadOnlyList<Widget> items) { }
	}

	public partial class SizedBox : Widget
	{
		public SizedBox(float? width = default, float? height = default, Widget child = default, Key key = default) { }
	}

	public partial class Spacer : Widget
	{
		public Spacer(int flex = default) { }
	}

	public partial class Stack : Widget
	{
		public Stack(IReadOnlyList<Widget> children) { }
	}

	public partial class Wrap : Widget
	{
		public Wrap(float spacing, float runSpacing, IReadOnlyList<Widget> children) { }
	}

}

namespace Gui.Widgets.Painting
{
	public partial class BoxStyle
	{
		public Vector4 Color { get; set; }
	}

}

