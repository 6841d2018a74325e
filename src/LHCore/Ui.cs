/*
 * The themed widget kit the mod's dialogs and HUD panels are built from: colours (Pal), text
 * styles (T), surface looks (Looks), layout helpers (W), plates, hold plates, sliders, tubes, tabs,
 * the Live widget that rebuilds on a poke or a timer, the HUD panel list polled every client frame
 * (LhHud) and the dialog base (LhDialog) that builds its Body when opened. Widgets keep their
 * arguments; Press, Hold, Drag are what a click, a held press and a drag do.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Gui.Core.Layout;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LHCore.Ui
{
	/// <summary>Animation durations, in seconds.</summary>
	public static partial class Dur
	{
		public static float Hover => 0.16f;
	}

	/// <summary>A button that fires only after being held for <see cref="HoldMs"/>.</summary>
	public partial class HoldPlate : Widget
	{
		public HoldPlate(string text, Action onDone, bool enabled, string why, string tip, float w = 0, int holdMs = 700)
		{
			Text = text; OnDone = onDone; Enabled = enabled; Why = why; Tip = tip; W = w; HoldMs = holdMs;
		}
		public string Text { get; }
		public Action OnDone { get; }
		public bool Enabled { get; }
		/// <summary>Why the plate is disabled.</summary>
		public string Why { get; }
		public string Tip { get; }
		public float W { get; }
		public int HoldMs { get; }
		/// <summary>Drawn in the danger colour.</summary>
		public bool Danger { get; init; }

		/// <summary>Holds the plate down for ms: a disabled plate denies, a hold shorter than
		/// <see cref="HoldMs"/> does nothing, a full hold calls onDone. True when onDone ran.</summary>
		public bool Hold(int ms)
		{
			if (!Enabled) { Sfx.Deny(); return false; }
			if (ms < HoldMs) return false;
			OnDone?.Invoke();
			return true;
		}
	}

	/// <summary>The parts of a HUD panel.</summary>
	public static partial class HudPanel
	{
		/// <summary>The panel frame around the body, with an optional extra part below it.</summary>
		public static Widget Action(Widget body, Widget extra = null) =>
			new Surface(Looks.Key("hud"), new Padding(EdgeInsets.All(14), extra == null ? body : W.ColC(10, body, extra)));
		/// <summary>Style of a key or direction to press.</summary>
		public static TextStyle Key() => T.Centered(T.Plate(18, Pal.Hex("fff3d6")));
		public static Widget Line(string text, TextStyle style, float width) => new SizedBox(width, null, new Text(text ?? "", style));
		public static TextStyle Title(Vector4? accent = null) => T.Centered(T.Display(19, accent ?? Pal.Brass));
	}

	/// <summary>Textures of the kit.</summary>
	public static partial class Kit
	{
		static readonly Dictionary<string, SKBitmap> tex = new();

		/// <summary>No nine-slice border: the texture is stretched whole.</summary>
		public static EdgeInsets NoSlice => default;

		/// <summary>The kit texture of that name (a blank 1x1 bitmap here; the same one per name).</summary>
		public static SKBitmap Tex(string name)
		{
			lock (tex)
			{
				if (!tex.TryGetValue(name ?? "", out var b))
				{
					b = new SKBitmap(1, 1);
					b.Erase(SKColors.Transparent);
					tex[name ?? ""] = b;
				}
				return b;
			}
		}
	}

	/// <summary>A tab of a tabbed dialog.</summary>
	public partial class LeatherTab : Widget
	{
		public LeatherTab(string label, bool active, Action onTap) { Label = label; Active = active; OnTap = onTap; }
		public string Label { get; }
		public bool Active { get; }
		public Action OnTap { get; }

		/// <summary>Clicks the tab.</summary>
		public void Press() => OnTap?.Invoke();
	}

	/// <summary>
	/// A dialog whose content is the widget tree of <see cref="Body"/>: built when the dialog opens
	/// (before the base opens it), kept in <see cref="Root"/> under a title line while open, and
	/// rebuilt part by part by the Live widgets in it, which each frame ticks.
	/// </summary>
	public abstract partial class LhDialog : GuiDialog
	{
		protected LhDialog(ICoreClientAPI capi) { this.capi = capi; }

		protected abstract Widget Body();
		public abstract string DialogCode { get; }
		protected abstract string Title { get; }

		/// <summary>Where the dialog first goes, from the screen and dialog sizes; null centres it.</summary>
		protected virtual Vector2? FirstPos(Vector2 screen, Vector2 size) => null;

		/// <summary>The built tree while open (title line, then the body); null while closed.</summary>
		public Widget Root { get; private set; }
		/// <summary>The top left corner on screen, set when the tree is built.</summary>
		public Vector2 Pos { get; private set; }

		void BuildRoot()
		{
			var body = Body();
			Root = W.Col(10, W.Txt(Title, T.Display(20, Pal.Brass)), body);
			// No layout engine: the dialog's size is the first fixed-width box of its body.
			var box = body?.Find<SizedBox>(b => b.Width != null);
			var size = new Vector2(box?.Width ?? 0, box?.Height ?? 0);
			var screen = new Vector2(capi?.Render?.FrameWidth ?? 0, capi?.Render?.FrameHeight ?? 0);
			Pos = FirstPos(screen, size) ?? new Vector2(Math.Max(0, (screen.X - size.X) / 2), Math.Max(0, (screen.Y - size.Y) / 2));
		}

		public override bool TryOpen(bool withFocus)
		{
			bool fresh = Root == null;
			if (fresh) BuildRoot();
			if (base.TryOpen(withFocus)) return true;
			if (fresh) Root = null;
			return false;
		}

		public override void OnGuiOpened()
		{
			base.OnGuiOpened();
			if (Root == null) BuildRoot();
		}

		public override void OnGuiClosed()
		{
			base.OnGuiClosed();
			Root = null;
		}

		/// <summary>Lets every Live widget of the tree rebuild when poked or due.</summary>
		public override void OnRenderGUI(float deltaTime)
		{
			base.OnRenderGUI(deltaTime);
			if (Root == null) return;
			foreach (var live in Root.Walk().OfType<Live>().ToList()) live.Tick(deltaTime * 1000f);
		}

		/// <summary>
		/// The screen rectangle of the widget with that key: the dialog's corner plus the offsets of
		/// the Positioned widgets above it, sized by its own or its Positioned parent's fixed size.
		/// False when the dialog is closed or no widget of the tree has the key.
		/// </summary>
		public bool ScreenRect(GlobalKey key, out double x, out double y, out double w, out double h)
		{
			x = y = w = h = 0;
			if (Root == null || key == null || Locate(Root, key, Pos.X, Pos.Y, null, null) is not { } r) return false;
			(x, y, w, h) = r;
			return true;
		}

		static (double, double, double, double)? Locate(Widget wd, Key key, float x, float y, float? gw, float? gh)
		{
			if (wd is Positioned p) { x += p.Left ?? 0; y += p.Top ?? 0; gw = p.Width; gh = p.Height; }
			if (key.Equals(wd.Key))
				return wd switch
				{
					SizedBox b => (x, y, b.Width ?? gw ?? 0, b.Height ?? gh ?? 0),
					PixelNine n => (x, y, n.Width, n.Height),
					_ => (x, y, gw ?? 0, gh ?? 0),
				};
			if (wd is not Positioned) gw = gh = null;
			foreach (var c in wd.Children)
				if (Locate(c, key, x, y, gw, gh) is { } r) return r;
			return null;
		}
	}

	/// <summary>HUD panels: each is asked for its widget every client frame; a null widget hides it.</summary>
	public static partial class LhHud
	{
		/// <summary>One client's panels, polled by a renderer in the Ortho stage.</summary>
		sealed class Hud : IRenderer
		{
			public readonly List<(Func<Widget> Panel, int Order)> Panels = new();
			public IReadOnlyList<Widget> Shown = [];
			public double RenderOrder => 1.0;
			public int RenderRange => 0;

			public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
			{
				var shown = new List<Widget>();
				foreach (var (panel, _) in Panels.ToArray())
					if (panel() is { } w) shown.Add(w);
				Shown = shown;
			}
		}

		static readonly ConditionalWeakTable<ICoreClientAPI, Hud> huds = new();

		/// <summary>Adds a panel; panels show in order (lowest first), equal orders as added.</summary>
		public static void Add(ICoreClientAPI capi, Func<Widget> panel, int order)
		{
			Hud hud;
			lock (huds)
			{
				if (!huds.TryGetValue(capi, out hud))
				{
					hud = new Hud();
					huds.Add(capi, hud);
					capi.Event.RegisterRenderer(hud, EnumRenderStage.Ortho, "lhhud");
				}
			}
			int at = hud.Panels.FindLastIndex(p => p.Order <= order) + 1;
			hud.Panels.Insert(at, (panel, order));
		}

		/// <summary>The panels shown on that client at its last frame, in order.</summary>
		public static IReadOnlyList<Widget> Shown(ICoreClientAPI capi) =>
			capi != null && huds.TryGetValue(capi, out var hud) ? hud.Shown : [];
	}

	/// <summary>
	/// A part of a tree that rebuilds itself from build: after its poke fires, and every everyMs of
	/// dialog frames. Its child is the last build.
	/// </summary>
	public partial class Live : Widget
	{
		Widget built;
		bool done;
		int seen;
		float sinceMs;

		public Live(Func<Widget> build, int everyMs, Poke poke = null) { Build = build; EveryMs = everyMs; Poke = poke; }
		public Func<Widget> Build { get; }
		public int EveryMs { get; }
		public Poke Poke { get; }

		bool Poked => Poke != null && Poke.Version != seen;

		void Rebuild()
		{
			seen = Poke?.Version ?? 0;
			sinceMs = 0;
			done = true;
			built = Build();
		}

		internal void Tick(float ms)
		{
			sinceMs += ms;
			if (!done || Poked || (EveryMs > 0 && sinceMs >= EveryMs)) Rebuild();
		}

		public override IEnumerable<Widget> Children
		{
			get
			{
				if (!done || Poked) Rebuild();
				return One(built);
			}
		}
	}

	/// <summary>A named surface look (plate, well, slot, key cap...).</summary>
	public sealed partial record Look(string Name);

	public static partial class Looks
	{
		public static Look Key(string name) => new(name);
		public static Look Selected { get; } = new("selected");
		public static Look Slot { get; } = new("slot");
		public static Look Well { get; } = new("well");
	}

	/// <summary>The colours, RGBA 0..1.</summary>
	public static partial class Pal
	{
		public static Vector4 Brass { get; } = Hex("c9a45c");
		public static Vector4 Danger { get; } = Hex("d9534a");
		public static Vector4 Muted { get; } = Hex("8f8472");
		public static Vector4 Parchment { get; } = Hex("e9dcc0");
		public static Vector4 ParchmentDim { get; } = Hex("b9aa8a");

		/// <summary>"rrggbb" or "rrggbbaa", with or without '#'.</summary>
		public static Vector4 Hex(string hex)
		{
			var s = (hex ?? "").TrimStart('#');
			if (s.Length != 6 && s.Length != 8 || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
				throw new FormatException("not a colour: " + hex);
			if (s.Length == 6) v = v << 8 | 0xff;
			return new Vector4((v >> 24 & 0xff) / 255f, (v >> 16 & 0xff) / 255f, (v >> 8 & 0xff) / 255f, (v & 0xff) / 255f);
		}

		/// <summary>From a (t = 0) to b (t = 1), t clamped.</summary>
		public static Vector4 Mix(Vector4 a, Vector4 b, float t)
		{
			t = Math.Clamp(t, 0f, 1f);
			return new Vector4(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t, a.W + (b.W - a.W) * t);
		}

		/// <summary>The colours for light pages.</summary>
		public static partial class Light
		{
			/// <summary>Ink on a parchment page.</summary>
			public static Vector4 Parchment { get; } = Hex("3b2e1f");
		}
	}

	/// <summary>A button; <see cref="Press"/> clicks it.</summary>
	public partial class Plate : Widget
	{
		public Plate(string text, Action onClick, bool enabled = true, string why = null, string tip = null, float w = 0, float h = 34, float size = 15, bool on = false, Widget icon = null, Key key = null) : base(key)
		{
			Text = text; OnClick = onClick; Enabled = enabled; Why = why; Tip = tip; W = w; H = h; Size = size; On = on; Icon = icon;
		}
		public Plate(string text, Action onClick, float width, float height, float radius) : this(text, onClick, w: width, h: height)
		{
			Radius = radius;
		}
		public string Text { get; }
		public Action OnClick { get; }
		public bool Enabled { get; }
		/// <summary>Why the plate is disabled.</summary>
		public string Why { get; }
		public string Tip { get; }
		public float W { get; }
		public float H { get; }
		public float Size { get; }
		/// <summary>Shown pressed in (a selected toggle).</summary>
		public bool On { get; }
		public Widget Icon { get; }
		public float Radius { get; }
		public override IEnumerable<Widget> Children => One(Icon);

		/// <summary>Clicks the plate: a disabled one denies, an enabled one calls onClick. True when it ran.</summary>
		public bool Press()
		{
			if (!Enabled) { Sfx.Deny(); return false; }
			OnClick?.Invoke();
			return true;
		}
	}

	/// <summary>A signal that makes the Live widgets given it rebuild.</summary>
	public partial class Poke
	{
		internal int Version;
		public void Fire() => Interlocked.Increment(ref Version);
	}

	/// <summary>A sunken box whose child scrolls when taller than the box.</summary>
	public partial class ScrollWell : Widget
	{
		public ScrollWell(Widget child, float? width = null, float? height = null, float? maxHeight = null)
		{
			Child = child; Width = width; Height = height; MaxHeight = maxHeight;
		}
		public Widget Child { get; }
		public float? Width { get; }
		public float? Height { get; }
		public float? MaxHeight { get; }
		public override IEnumerable<Widget> Children => One(Child);
	}

	/// <summary>UI sounds. Nothing is played here: each cue is recorded in <see cref="Played"/>.</summary>
	public static partial class Sfx
	{
		static readonly List<string> played = new();

		/// <summary>The cues so far, oldest first ("tick@1.10" for a tick at pitch 1.1).</summary>
		public static IReadOnlyList<string> Played { get { lock (played) return played.ToArray(); } }

		static void Play(string cue) { lock (played) played.Add(cue); }

		public static void Deny() => Play("deny");
		public static void Tick(float pitch) => Play("tick@" + pitch.ToString("0.00", CultureInfo.InvariantCulture));
		public static void Toggle() => Play("toggle");
		public static void Write() => Play("write");
	}

	/// <summary>A child on a surface of a look, optionally of a fixed size.</summary>
	public partial class Surface : Widget
	{
		public Surface(Look look, Widget child, float? width = null, float? height = null)
		{
			Look = look; Child = child; Width = width; Height = height;
		}
		public Look Look { get; }
		public Widget Child { get; }
		public float? Width { get; }
		public float? Height { get; }
		public override IEnumerable<Widget> Children => One(Child);
	}

	/// <summary>The text styles.</summary>
	public static partial class T
	{
		public static TextStyle Body(float size, Vector4? color = null) => new() { Font = "body", Size = size, Color = color ?? Pal.Parchment };
		public static TextStyle Display(float size, Vector4? color) => new() { Font = "display", Size = size, Color = color ?? Pal.Parchment };
		public static TextStyle Plate(float size, Vector4? color = null) => new() { Font = "plate", Size = size, Color = color ?? Pal.Parchment, Align = TextAlign.Center };
		public static TextStyle Centered(TextStyle style) => style with { Align = TextAlign.Center };
		public static TextStyle Right(TextStyle style) => style with { Align = TextAlign.Right };
		public static TextStyle OneLine(TextStyle style) => style with { MaxLines = 1 };
	}

	/// <summary>A glass tube filled to Frac (0..1).</summary>
	public partial class Tube : Widget
	{
		public Tube(float Frac, Vector4 Color, float W, float H, float Cap = 0, Vector4? Brd = null)
		{
			this.Frac = Frac; this.Color = Color; this.W = W; this.H = H; this.Cap = Cap; this.Brd = Brd;
		}
		public float Frac { get; }
		public Vector4 Color { get; }
		public float W { get; }
		public float H { get; }
		/// <summary>End cap size.</summary>
		public float Cap { get; }
		/// <summary>Border colour.</summary>
		public Vector4? Brd { get; }
	}

	/// <summary>A tube-shaped slider from Min to Max in Divisions steps; <see cref="Drag"/> moves it.</summary>
	public partial class TubeSlider : Widget
	{
		public TubeSlider(float value, float min, float max, Action<float> onChanged, float width, int divisions)
		{
			Value = value; Min = min; Max = max; OnChanged = onChanged; Width = width; Divisions = divisions;
		}
		public float Value { get; }
		public float Min { get; }
		public float Max { get; }
		public Action<float> OnChanged { get; }
		public float Width { get; }
		public int Divisions { get; }

		/// <summary>Drags the knob to v: clamped to Min..Max, snapped to the nearest division, then
		/// reported to onChanged. Returns the snapped value.</summary>
		public float Drag(float v)
		{
			float span = Max - Min;
			float f = span <= 0 ? 0 : Math.Clamp((v - Min) / span, 0f, 1f);
			if (Divisions > 0) f = MathF.Round(f * Divisions) / Divisions;
			float snapped = Min + f * span;
			OnChanged?.Invoke(snapped);
			return snapped;
		}
	}

	/// <summary>A child with a tooltip.</summary>
	public partial class Tooltip : Widget
	{
		public Tooltip(Widget child, string tip) { Child = child; Tip = tip; }
		public Widget Child { get; }
		public string Tip { get; }
		public override IEnumerable<Widget> Children => One(Child);
	}

	/// <summary>An inventory slot cell; <see cref="Press"/> clicks the slot through its controller.</summary>
	public partial class SlotCell : Widget
	{
		public SlotCell(ItemSlot slot, SlotController controller) { Slot = slot; Controller = controller; }
		public ItemSlot Slot { get; }
		public SlotController Controller { get; }

		/// <summary>A left click on the slot; false when no watched inventory holds it.</summary>
		public bool Press() => Controller?.Click(Slot) == true;
	}

	/// <summary>Layout helpers.</summary>
	public static partial class W
	{
		public static Widget Box(float width, float height) => new SizedBox(width, height);
		/// <summary>A small capitals heading.</summary>
		public static Widget Caps(string text) =>
			new Text((text ?? "").ToUpperInvariant(), T.Plate(13, Pal.Brass) with { Align = TextAlign.Left });
		public static Widget Col(float gap, params Widget[] children) => new Column(gap, children: children);
		/// <summary>A column with its children centred.</summary>
		public static Widget ColC(float gap, params Widget[] children) => new Column(gap, crossAlign: CrossAxisAlignment.Center, children: children);
		public static Widget Gap(float size) => new SizedBox(size, size);

		/// <summary>The slots in rows of cols cells, 4 px apart.</summary>
		public static Widget Grid(IReadOnlyList<ItemSlot> slots, int cols, SlotController controller)
		{
			var rows = new List<Widget>();
			for (int i = 0; i < slots.Count; i += Math.Max(1, cols))
				rows.Add(new Row(4, items: slots.Skip(i).Take(Math.Max(1, cols)).Select(s => Slot(s, controller)).ToList()));
			return new Column(4, items: rows);
		}

		/// <summary>A page of text: the child padded by pad inside width.</summary>
		public static Widget Page(Widget child, float width, float pad) => new SizedBox(width, null, new Padding(EdgeInsets.All(pad), child));
		/// <summary>A row with its children centred vertically.</summary>
		public static Widget Row(float gap, params Widget[] children) => new Gui.Widgets.Layout.Row(gap, crossAlign: CrossAxisAlignment.Center, children: children);
		/// <summary>A row with its children aligned at the top.</summary>
		public static Widget RowTop(float gap, params Widget[] children) => new Gui.Widgets.Layout.Row(gap, crossAlign: CrossAxisAlignment.Start, children: children);
		/// <summary>A thin brass line.</summary>
		public static Widget Rule(float width) => new SizedBox(width, 1, new Container(new BoxStyle { Color = Pal.Hex("c9a45c80") }));
		public static Widget Slot(ItemSlot slot, SlotController controller) => new SlotCell(slot, controller);
		/// <summary>The child with a tooltip; without tip text, just the child.</summary>
		public static Widget Tip(Widget child, string tip) => string.IsNullOrEmpty(tip) ? child : new Tooltip(child, tip);
		public static Widget Txt(string text, TextStyle style) => new Text(text ?? "", style);
		/// <summary>The child sunk in a well, padded by pad.</summary>
		public static Widget Well(Widget child, float pad = 6) => new Surface(Looks.Well, new Padding(EdgeInsets.All(pad), child));
	}

}
