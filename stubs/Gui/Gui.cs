// Stand-in for the Gui widget framework (Gui.* namespaces): widgets keep their arguments, children and callbacks; nothing is drawn.
// A host or a test walks a built tree (Widget.Walk, Widget.Find) and calls the kept callbacks.
using System.Runtime.InteropServices;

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
	/// <summary>How text lines up in its box.</summary>
	public enum TextAlign
	{
		Left, Center, Right
	}

	/// <summary>A text look: font, size, colour, alignment and line limit (0 = no limit).</summary>
	public partial record TextStyle
	{
		public string Font { get; init; }
		public float Size { get; init; }
		public Vector4 Color { get; init; }
		public TextAlign Align { get; init; }
		public int MaxLines { get; init; }
	}

	/// <summary>Marked-up text.</summary>
	public partial class VtmlText : Widget
	{
		public VtmlText(string vtml, TextStyle style, Key key) : base(key) { Vtml = vtml; Style = style; }
		public string Vtml { get; }
		public TextStyle Style { get; }
	}

}

namespace Gui.Rendering
{
	/// <summary>Paints with Cairo into an image and hands it over as a bitmap.</summary>
	public static partial class CairoBitmap
	{
		/// <summary>Paints on a width x height ARGB32 Cairo surface and copies the pixels into a
		/// premultiplied BGRA bitmap (Cairo's ARGB32 in little-endian memory order).</summary>
		public static SKBitmap Render(int width, int height, Action<Context> paint)
		{
			using var surface = new ImageSurface(Format.Argb32, width, height);
			using (var ctx = new Context(surface)) paint(ctx);
			surface.Flush();
			var bmp = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
			byte[] data = surface.Data;
			int stride = surface.Stride;
			IntPtr dst = bmp.GetPixels();
			for (int y = 0; y < height; y++)
				Marshal.Copy(data, y * stride, dst + y * bmp.RowBytes, width * 4);
			return bmp;
		}
	}

	/// <summary>Keeps the bitmaps that pixel widgets show (the framework's texture cache).</summary>
	public static partial class PixelPaint
	{
		static readonly HashSet<SKBitmap> held = new();

		internal static void Hold(SKBitmap bitmap) { if (bitmap != null) lock (held) held.Add(bitmap); }

		/// <summary>Whether a pixel widget has shown this bitmap since it was last forgotten.</summary>
		public static bool Holds(SKBitmap bitmap) { lock (held) return bitmap != null && held.Contains(bitmap); }

		/// <summary>Frees what the cache holds for the bitmap.</summary>
		public static void Forget(SKBitmap bitmap) { if (bitmap != null) lock (held) held.Remove(bitmap); }
	}

}

namespace Gui.Widgets.Animations
{
	/// <summary>Text that eases to a new value over the duration.</summary>
	public partial class AnimatedText : Widget
	{
		public AnimatedText(string text, TextStyle style, float duration, Curve curve)
		{
			Text = text; Style = style; Duration = duration; Curve = curve;
		}
		public string Text { get; }
		public TextStyle Style { get; }
		public float Duration { get; }
		public Curve Curve { get; }
	}

	/// <summary>An easing curve, named by an animation; the stand-in draws no frames, so it holds no function.</summary>
	public partial class Curve
	{
	}

	public static partial class Curves
	{
		public static Curve EaseOut { get; } = new();
	}

}

namespace Gui.Widgets.Basic
{
	/// <summary>A box painted in a style.</summary>
	public partial class Container : Widget
	{
		public Container(BoxStyle style, Widget child = default) { Style = style; Child = child; }
		public BoxStyle Style { get; }
		public Widget Child { get; }
		public override IEnumerable<Widget> Children => One(Child);
	}

	/// <summary>Shows a bitmap at a size.</summary>
	public partial class PixelImage : Widget
	{
		public PixelImage(SKBitmap bitmap, float width, float height)
		{
			Bitmap = bitmap; Width = width; Height = height;
			PixelPaint.Hold(bitmap);
		}
		public SKBitmap Bitmap { get; }
		public float Width { get; }
		public float Height { get; }
	}

	/// <summary>A nine-sliced bitmap at a size.</summary>
	public partial class PixelNine : Widget
	{
		public PixelNine(SKBitmap tex, EdgeInsets slice, object arg3, float arg4, object arg5, bool arg6, float width, float height, Key key) : base(key)
		{
			Tex = tex; Slice = slice; Width = width; Height = height;
			PixelPaint.Hold(tex);
		}
		public SKBitmap Tex { get; }
		public EdgeInsets Slice { get; }
		public float Width { get; }
		public float Height { get; }
	}

	/// <summary>Plain text; the string is <see cref="Data"/>.</summary>
	public partial class Text : Widget
	{
		public Text(string text, TextStyle style) { Data = text; Style = style; }
		public string Data { get; }
		public TextStyle Style { get; }
	}

}

namespace Gui.Widgets.Framework
{
	/// <summary>Where a build happens: the state that builds.</summary>
	public partial class BuildContext
	{
		public BuildContext(State state) { State = state; }
		public State State { get; }
	}

	/// <summary>A key that names one widget across rebuilds (compared by reference).</summary>
	public partial class GlobalKey : Key
	{
	}

	/// <summary>Identifies a widget; equal keys mean the same widget.</summary>
	public abstract partial class Key
	{
	}

	/// <summary>The mutable part of a stateful widget: created once per widget, it builds the widget's subtree.</summary>
	public abstract partial class State
	{
		internal StatefulWidget Host;

		public abstract Widget Build(BuildContext ctx);
		public virtual void InitState() { }

		/// <summary>The subtree the last build produced.</summary>
		public Widget Built { get; private set; }

		/// <summary>Runs fn, then rebuilds this state's subtree.</summary>
		public void SetState(Action fn)
		{
			fn?.Invoke();
			Rebuild();
		}

		internal void Rebuild() => Built = Build(new BuildContext(this));
	}

	public abstract partial class State<T> : State where T : StatefulWidget
	{
		/// <summary>The widget this state belongs to.</summary>
		public T Widget => (T)Host;
	}

	/// <summary>A widget whose subtree its <see cref="State"/> builds; its children are that built subtree.</summary>
	public abstract partial class StatefulWidget : Widget
	{
		State state;

		public StatefulWidget(Key key = null) : base(key) { }
		public abstract State CreateState();

		/// <summary>The state, made on first use: created, given this widget, initialised and built.</summary>
		public State State
		{
			get
			{
				if (state == null)
				{
					state = CreateState();
					state.Host = this;
					state.InitState();
					state.Rebuild();
				}
				return state;
			}
		}

		public override IEnumerable<Widget> Children => One(State.Built);
	}

	/// <summary>A key equal to every other key of the same value.</summary>
	public partial class ValueKey<T> : Key
	{
		public ValueKey(T value) { Value = value; }
		public T Value { get; }
		public override bool Equals(object obj) => obj is ValueKey<T> k && EqualityComparer<T>.Default.Equals(Value, k.Value);
		public override int GetHashCode() => Value?.GetHashCode() ?? 0;
	}

	/// <summary>A plain object that keeps its arguments; <see cref="Children"/> are the widgets below it.</summary>
	public abstract partial class Widget
	{
		protected Widget(Key key = null) { Key = key; }

		public Key Key { get; }

		/// <summary>The widgets directly below (null arguments left out); for a stateful widget, its built subtree.</summary>
		public virtual IEnumerable<Widget> Children => [];

		/// <summary>This widget and everything below it, depth first, stateful widgets expanded to what they built.</summary>
		public IEnumerable<Widget> Walk()
		{
			yield return this;
			foreach (var c in Children)
				foreach (var d in c.Walk())
					yield return d;
		}

		/// <summary>The first widget of type W below (or at) this one that matches.</summary>
		public TW Find<TW>(Func<TW, bool> match = null) where TW : Widget
		{
			foreach (var w in Walk())
				if (w is TW x && (match == null || match(x))) return x;
			return null;
		}

		protected static IEnumerable<Widget> One(Widget w) => w == null ? [] : [w];
		protected static IEnumerable<Widget> Many(IEnumerable<Widget> ws) => ws?.Where(w => w != null) ?? [];
	}

}

namespace Gui.Widgets.Gestures
{
	/// <summary>Keeps the pointer callbacks for its child; a host calls them.</summary>
	public partial class GestureDetector : Widget
	{
		public GestureDetector(Widget child, Action<PointerEvent> onTap = default, Action<PointerEvent> onEnter = default, Action<PointerEvent> onExit = default, Action<PointerEvent> onPanStart = default, Action<PointerEvent> onPanEnd = default, Action<PointerEvent> onPanUpdate = default, Action<PointerEvent> onPanCancel = default, object arg9 = default, object arg10 = default)
		{
			Child = child; OnTap = onTap; OnEnter = onEnter; OnExit = onExit;
			OnPanStart = onPanStart; OnPanEnd = onPanEnd; OnPanUpdate = onPanUpdate; OnPanCancel = onPanCancel;
		}
		public Widget Child { get; }
		public Action<PointerEvent> OnTap { get; }
		public Action<PointerEvent> OnEnter { get; }
		public Action<PointerEvent> OnExit { get; }
		public Action<PointerEvent> OnPanStart { get; }
		public Action<PointerEvent> OnPanEnd { get; }
		public Action<PointerEvent> OnPanUpdate { get; }
		public Action<PointerEvent> OnPanCancel { get; }
		public override IEnumerable<Widget> Children => One(Child);
	}

	public enum MouseCursor
	{
		Basic, LinkSelect
	}

	/// <summary>A region with its own mouse cursor.</summary>
	public partial class MouseRegion : Widget
	{
		public MouseRegion(Widget child, object arg2 = default, object arg3 = default, object arg4 = default, MouseCursor cursor = default)
		{
			Child = child; Cursor = cursor;
		}
		public Widget Child { get; }
		public MouseCursor Cursor { get; }
		public override IEnumerable<Widget> Children => One(Child);
	}

	/// <summary>A pointer position handed to gesture callbacks.</summary>
	public partial class PointerEvent
	{
		public PointerEvent(float x, float y) { X = x; Y = y; }
		public float X { get; }
		public float Y { get; }
	}

}

namespace Gui.Widgets.Input
{
	/// <summary>A pick list; <see cref="Pick"/> chooses an item as a click would.</summary>
	public partial class Dropdown<T> : Widget
	{
		public Dropdown(T value, List<DropdownItem<T>> items, Action<T> onChanged, float width)
		{
			Value = value; Items = items; OnChanged = onChanged; Width = width;
		}
		public T Value { get; }
		public List<DropdownItem<T>> Items { get; }
		public Action<T> OnChanged { get; }
		public float Width { get; }

		/// <summary>Chooses the item with this value and reports it; a value not in the list is refused.</summary>
		public void Pick(T value)
		{
			if (Items == null || !Items.Exists(i => EqualityComparer<T>.Default.Equals(i.Value, value)))
				throw new ArgumentException("not an item of this dropdown: " + value);
			OnChanged?.Invoke(value);
		}
	}

	public partial class DropdownItem<T>
	{
		public string Label { get; set; }
		public T Value { get; set; }
	}

	/// <summary>Holds the text of a text field.</summary>
	public partial class TextEditingController
	{
		public TextEditingController(string text) { Text = text; }
		public string Text { get; set; }
	}

	/// <summary>A text input; <see cref="Type"/> replaces its text as typing would.</summary>
	public partial class TextField : Widget
	{
		public TextField(TextEditingController controller, TextStyle style, Action<string> onChanged)
		{
			Controller = controller; Style = style; OnChanged = onChanged;
		}
		public TextEditingController Controller { get; }
		public TextStyle Style { get; }
		public Action<string> OnChanged { get; }

		/// <summary>Writes the text to the controller, then reports the change.</summary>
		public void Type(string text)
		{
			Controller.Text = text;
			OnChanged?.Invoke(text);
		}
	}

}

namespace Gui.Widgets.Inventory
{
	/// <summary>Shows an item stack.</summary>
	public partial class ItemStackDisplay : Widget
	{
		public ItemStackDisplay(ItemStack stack, float width, float height, float size, bool showCount)
		{
			Stack = stack; Width = width; Height = height; Size = size; ShowCount = showCount;
		}
		public ItemStack Stack { get; }
		public float Width { get; }
		public float Height { get; }
		public float Size { get; }
		public bool ShowCount { get; }
	}

	/// <summary>Handles clicks on the slots of the inventories it watches, as the game's slot grid does.</summary>
	public partial class SlotController
	{
		readonly ICoreClientAPI capi;
		readonly List<IInventory> watched = new();

		public SlotController(ICoreClientAPI capi) { this.capi = capi; }

		public void WatchInventory(IInventory inventory) { if (inventory != null && !watched.Contains(inventory)) watched.Add(inventory); }

		/// <summary>Stops handling clicks.</summary>
		public void Dispose() => watched.Clear();

		/// <summary>A left click on the slot with the player's mouse slot: the watched inventory that
		/// holds the slot activates it. False when no watched inventory holds the slot.</summary>
		public bool Click(ItemSlot slot)
		{
			if (slot == null) return false;
			foreach (var inv in watched.ToArray())
				for (int i = 0; i < inv.Count; i++)
					if (ReferenceEquals(inv[i], slot) && inv is InventoryBase ib)
					{
						var player = capi.World.Player;
						var op = new ItemStackMoveOperation(capi.World, 1) { ActingPlayer = player };
						ib.ActivateSlot(i, player?.InventoryManager?.MouseItemSlot, ref op);
						return true;
					}
			return false;
		}
	}

}

namespace Gui.Widgets.Layout
{
	public partial class Center : Widget
	{
		public Center(Widget child) { Child = child; }
		public Widget Child { get; }
		public override IEnumerable<Widget> Children => One(Child);
	}

	/// <summary>Children in a line, Spacing apart (the AxGap/items form is the same); Row and Column share it.</summary>
	public abstract class Flex : Widget
	{
		readonly IReadOnlyList<Widget> children;

		protected Flex(float spacing, MainAxisAlignment mainAlign, CrossAxisAlignment crossAlign, MainAxisSize mainSize, IReadOnlyList<Widget> children)
		{
			Spacing = spacing; MainAlign = mainAlign; CrossAlign = crossAlign; MainSize = mainSize; this.children = children;
		}
		public float Spacing { get; }
		public MainAxisAlignment MainAlign { get; }
		public CrossAxisAlignment CrossAlign { get; }
		public MainAxisSize MainSize { get; }
		public override IEnumerable<Widget> Children => Many(children);
	}

	/// <summary>Children top to bottom.</summary>
	public partial class Column : Flex
	{
		public Column(float spacing, MainAxisAlignment mainAlign = default, CrossAxisAlignment crossAlign = default, MainAxisSize mainSize = default, IReadOnlyList<Widget> children = default)
			: base(spacing, mainAlign, crossAlign, mainSize, children) { }
		public Column(float AxGap, IReadOnlyList<Widget> items) : base(AxGap, default, default, default, items) { }
	}

	/// <summary>Space around a box, per side.</summary>
	public partial struct EdgeInsets
	{
		public float Left, Top, Right, Bottom;
		public static EdgeInsets All(float v) => new() { Left = v, Top = v, Right = v, Bottom = v };
		public static EdgeInsets Only(float left, float top, float right, float bottom) => new() { Left = left, Top = top, Right = right, Bottom = bottom };
	}

	/// <summary>Takes the room left over in a row or column.</summary>
	public partial class Expanded : Widget
	{
		public Expanded(Widget child) { Child = child; }
		public Widget Child { get; }
		public override IEnumerable<Widget> Children => One(Child);
	}

	/// <summary>Its child with space around it (<see cref="Insets"/>).</summary>
	public partial class Padding : Widget
	{
		public Padding(EdgeInsets padding, Widget child) { Insets = padding; Child = child; }
		public EdgeInsets Insets { get; }
		public Widget Child { get; }
		public override IEnumerable<Widget> Children => One(Child);
	}

	/// <summary>A child placed inside a stack.</summary>
	public partial class Positioned : Widget
	{
		public Positioned(float? left, float? top, float? right, float? bottom, float? width, float? height, Widget child)
		{
			Left = left; Top = top; Right = right; Bottom = bottom; Width = width; Height = height; Child = child;
		}
		public float? Left { get; }
		public float? Top { get; }
		public float? Right { get; }
		public float? Bottom { get; }
		public float? Width { get; }
		public float? Height { get; }
		public Widget Child { get; }
		public override IEnumerable<Widget> Children => One(Child);
	}

	/// <summary>Children left to right.</summary>
	public partial class Row : Flex
	{
		public Row(float spacing, MainAxisAlignment mainAlign = default, CrossAxisAlignment crossAlign = default, MainAxisSize mainSize = default, IReadOnlyList<Widget> children = default)
			: base(spacing, mainAlign, crossAlign, mainSize, children) { }
		public Row(float AxGap, IReadOnlyList<Widget> items) : base(AxGap, default, default, default, items) { }
	}

	/// <summary>A box of a fixed width and/or height.</summary>
	public partial class SizedBox : Widget
	{
		public SizedBox(float? width = default, float? height = default, Widget child = default, Key key = default) : base(key)
		{
			Width = width; Height = height; Child = child;
		}
		public float? Width { get; }
		public float? Height { get; }
		public Widget Child { get; }
		public override IEnumerable<Widget> Children => One(Child);
	}

	public partial class Spacer : Widget
	{
		public Spacer(int flex = 1) { Flex = flex; }
		public int Flex { get; }
	}

	/// <summary>Children on top of each other.</summary>
	public partial class Stack : Widget
	{
		readonly IReadOnlyList<Widget> children;
		public Stack(IReadOnlyList<Widget> children) { this.children = children; }
		public override IEnumerable<Widget> Children => Many(children);
	}

	/// <summary>Children in runs that wrap.</summary>
	public partial class Wrap : Widget
	{
		readonly IReadOnlyList<Widget> children;
		public Wrap(float spacing, float runSpacing, IReadOnlyList<Widget> children) { Spacing = spacing; RunSpacing = runSpacing; this.children = children; }
		public float Spacing { get; }
		public float RunSpacing { get; }
		public override IEnumerable<Widget> Children => Many(children);
	}

}

namespace Gui.Widgets.Painting
{
	/// <summary>How a box is painted.</summary>
	public partial class BoxStyle
	{
		public Vector4 Color { get; set; }
	}

}
