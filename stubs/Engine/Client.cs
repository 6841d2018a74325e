// Stand-in for the game engine's API, namespace Vintagestory.API.Client: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Client
{
	public partial class CairoFont
	{
		double[] color;
		readonly string fontName;
		FontWeight weight = FontWeight.Normal;
		public CairoFont(double unscaledFontSize, string fontName, double[] color) { UnscaledFontsize = unscaledFontSize; this.fontName = fontName; this.color = color; }
		/// <summary>Selects the face, the size at the GUI scale and the colour on the context.</summary>
		public void SetupContext(Context ctx)
		{
			ctx.SelectFontFace(fontName ?? "Sans", FontSlant.Normal, weight);
			ctx.SetFontSize(UnscaledFontsize * RuntimeEnv.GUIScale);
			double[] c = color ?? new double[] { 1, 1, 1, 1 };
			ctx.SetSourceRGBA(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1);
		}
		public double UnscaledFontsize { get; set; }
		/// <summary>White text of the medium size (14).</summary>
		public static CairoFont WhiteMediumText() => new CairoFont(14, "Sans", new double[] { 1, 1, 1, 1 });
		public CairoFont WithColor(double[] color) { this.color = color; return this; }
		public CairoFont WithWeight(FontWeight weight) { this.weight = weight; return this; }
	}

	public static partial class CubeMeshUtil
	{
		/// <summary>A cube from -1 to 1 on each axis: 4 vertices per face (uv 0..1, white), 6 indices per face.</summary>
		public static MeshData GetCube()
		{
			var m = new MeshData(24, 36, false, true, true, true);
			// Each face: its normal axis and sign; the two other axes span it.
			for (int axis = 0; axis < 3; axis++)
				for (int sign = -1; sign <= 1; sign += 2)
				{
					int u = (axis + 1) % 3, v = (axis + 2) % 3, first = m.VerticesCount;
					foreach (var (cu, cv) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
					{
						var p = new float[3];
						p[axis] = sign; p[u] = cu * sign; p[v] = cv;
						m.AddVertex(p[0], p[1], p[2], (cu + 1) / 2, (cv + 1) / 2, -1);
					}
					m.AddIndices(first, first + 1, first + 2, first, first + 2, first + 3);
				}
			return m;
		}
	}

	public partial class ElementBounds
	{
		public double OuterHeight { get; set; }
		public double OuterWidth { get; set; }
		public double renderX { get; set; }
		public double renderY { get; set; }
	}

	public partial class EntityShapeRenderer
	{
		/// <summary>The entity this renderer draws.</summary>
		public Entity Entity { get; }
		public EntityShapeRenderer(Entity entity) { Entity = entity; }
		/// <summary>The world position just above the drawn entity's head (its selection box top, or a standing player's height, plus 0.2), as the viewing player sees it.</summary>
		public Vec3d getAboveHeadPosition(EntityPlayer entityPlayer)
			=> new Vec3d(Entity.Pos.X, Entity.Pos.Y + (Entity.SelectionBox?.Y2 ?? 1.85f) + 0.2, Entity.Pos.Z);
	}

	public enum EnumBlendMode
	{
		Standard, Multiply, PremultipliedAlpha
	}

	public enum EnumCameraMode
	{
		FirstPerson
	}

	public enum EnumMouseButton
	{
		Right
	}

	public enum EnumRenderStage
	{
		Before, Opaque, Ortho, ShadowFar, ShadowNear
	}

	public enum EnumTextOrientation
	{
		Center
	}

	public partial class FrustumCulling
	{
		readonly GameHost.HostRender render;
		internal FrustumCulling(GameHost.HostRender render) { this.render = render; }
		/// <summary>Whether any part of the sphere lies inside the view of the client's camera (the six planes of projection x view).</summary>
		public bool SphereInFrustum(double x, double y, double z, double radius)
		{
			double[] p = render.PerspectiveProjectionMat, v = render.PerspectiveViewMat, m = new double[16];
			for (int c = 0; c < 4; c++)
				for (int r = 0; r < 4; r++)
					for (int k = 0; k < 4; k++) m[c * 4 + r] += p[k * 4 + r] * v[c * 4 + k];
			for (int row = 0; row < 3; row++)
				for (int sign = -1; sign <= 1; sign += 2)
				{
					double a = m[3] + sign * m[row], b = m[7] + sign * m[4 + row], c = m[11] + sign * m[8 + row], d = m[15] + sign * m[12 + row];
					if ((a * x + b * y + c * z + d) / Math.Sqrt(a * a + b * b + c * c) < -radius) return false;
				}
			return true;
		}
	}

	public enum GlKeys
	{
		L, Up, Right, Down, Left
	}

	public partial class GuiDialog
	{
		bool opened;
		public bool IsOpened() => opened;
		public event Action OnClosed;
		public virtual void OnGuiClosed() { }
		public virtual void OnGuiOpened() { }
		public virtual void OnRenderGUI(float deltaTime) { }
		public virtual bool PrefersUngrabbedMouse { get; set; }
		public virtual string ToggleKeyCombinationCode { get; set; }
		/// <summary>Closes the dialog: off the client's opened list, then OnGuiClosed and OnClosed.</summary>
		public bool TryClose()
		{
			if (!opened) return false;
			opened = false;
			(capi as GameHost.ClientApi)?.OpenedDialogs.Remove(this);
			OnGuiClosed();
			OnClosed?.Invoke();
			return true;
		}
		public bool TryOpen() => TryOpen(true);
		/// <summary>Opens the dialog on its client: onto the opened list (told to the player), then OnGuiOpened.</summary>
		public virtual bool TryOpen(bool withFocus)
		{
			if (opened) return false;
			opened = true; focused = withFocus;
			if (capi is GameHost.ClientApi host) { host.OpenedDialogs.Add(this); host.Player.Tell("[dialog opened] " + GetType().Name); }
			OnGuiOpened();
			return true;
		}
		public virtual float ZSize { get; set; }
		public ICoreClientAPI capi { get; set; }
		public bool focused { get; set; }
	}

	public static partial class GuiElement
	{
		/// <summary>The value in screen pixels at the current GUI scale.</summary>
		public static double scaled(double value) => value * RuntimeEnv.GUIScale;
	}

	public static partial class GuiStyle
	{
		public static string DecorativeFontName { get; set; }
		public static double ElementBGRadius { get; set; }
	}

	public enum HotkeyType
	{
		HelpAndOverlays
	}

	public partial class KeyEvent
	{
		public bool Handled { get; set; }
		public int KeyCode { get; set; }
	}

	public partial class LoadedTexture
	{
		readonly ICoreClientAPI capi;
		public LoadedTexture(ICoreClientAPI capi) { this.capi = capi; }
		/// <summary>Deletes the uploaded texture on its client; the id goes back to 0.</summary>
		public void Dispose()
		{
			if (TextureId != 0 && capi?.Render is GameHost.HostRender r) r.DeleteTexture(TextureId);
			TextureId = 0;
		}
		public int Height { get; set; }
		public int TextureId { get; set; }
		public int Width { get; set; }
	}

	public partial class MeshData
	{
		/// <summary>An empty mesh with room for the vertices and indices; uv, colour and flag arrays only where asked for.</summary>
		public MeshData(int capacityVertices, int capacityIndices, bool withNormals, bool withUv, bool withRgba, bool withFlags)
		{
			xyz = new float[capacityVertices * 3];
			Uv = withUv ? new float[capacityVertices * 2] : null;
			Rgba = withRgba ? new byte[capacityVertices * 4] : null;
			Flags = withFlags || withNormals ? new int[capacityVertices] : null;
			Indices = new int[capacityIndices];
		}
		public int[] Indices { get; set; }
		public int IndicesCount { get; set; }
		public void AddIndices(params int[] indices)
		{
			if (IndicesCount + indices.Length > Indices.Length) Indices = Grow(Indices, IndicesCount + indices.Length);
			indices.CopyTo(Indices, IndicesCount);
			IndicesCount += indices.Length;
		}
		/// <summary>Appends a vertex; the colour is packed with red in the lowest byte (-1 is opaque white).</summary>
		public void AddVertex(float x, float y, float z, float u, float v, int color)
		{
			int n = VerticesCount;
			if ((n + 1) * 3 > xyz.Length)
			{
				int cap = Math.Max(4, n * 2);
				xyz = Grow(xyz, cap * 3);
				if (Uv != null) Uv = Grow(Uv, cap * 2);
				if (Rgba != null) Rgba = Grow(Rgba, cap * 4);
				if (Flags != null) Flags = Grow(Flags, cap);
			}
			xyz[n * 3] = x; xyz[n * 3 + 1] = y; xyz[n * 3 + 2] = z;
			if (Uv != null) { Uv[n * 2] = u; Uv[n * 2 + 1] = v; }
			if (Rgba != null) for (int i = 0; i < 4; i++) Rgba[n * 4 + i] = (byte)(color >> (8 * i));
			VerticesCount = n + 1;
		}
		static T[] Grow<T>(T[] a, int size) { var b = new T[Math.Max(size, a.Length)]; a.CopyTo(b, 0); return b; }
		public MeshData Clone()
		{
			var m = (MeshData)MemberwiseClone();
			m.xyz = (float[])xyz?.Clone(); m.Uv = (float[])Uv?.Clone(); m.Rgba = (byte[])Rgba?.Clone(); m.Flags = (int[])Flags?.Clone(); m.Indices = (int[])Indices?.Clone();
			return m;
		}
		public int[] Flags { get; set; }
		public byte[] Rgba { get; set; }
		public float[] Uv { get; set; }
		public int VerticesCount { get; set; }
		public float[] xyz { get; set; }
	}

	/// <summary>An uploaded mesh: its id and a copy of the data; Dispose frees it on its client.</summary>
	public partial class MeshRef
	{
		readonly GameHost.HostRender render;
		public int Id { get; }
		public MeshData Data { get; }
		internal MeshRef(GameHost.HostRender render, int id, MeshData data) { this.render = render; Id = id; Data = data; }
		public void Dispose() => render.Meshes.Remove(this);
	}

	public partial class MouseButtonState
	{
		public bool Left { get; set; }
		public bool Right { get; set; }
	}

	public partial class MouseEvent
	{
		public EnumMouseButton Button { get; set; }
		public bool Handled { get; set; }
	}

	/// <summary>An uploaded multi-texture mesh: its id and a copy of the data; Dispose frees it on its client.</summary>
	public partial class MultiTextureMeshRef
	{
		readonly GameHost.HostRender render;
		public int Id { get; }
		public MeshData Data { get; }
		internal MultiTextureMeshRef(GameHost.HostRender render, int id, MeshData data) { this.render = render; Id = id; Data = data; }
		public void Dispose() => render.Meshes.Remove(this);
	}

	public delegate void OnEntityAction(EnumEntityAction a1, bool a2, ref EnumHandling a3);

	public partial class TextBackground
	{
		public double[] BorderColor { get; set; }
		public double BorderWidth { get; set; }
		public double[] FillColor { get; set; }
		public int Padding { get; set; }
		public double Radius { get; set; }
		public bool Shade { get; set; }
	}

	public partial class TextTextureUtil
	{
		readonly ICoreClientAPI capi;
		internal TextTextureUtil(ICoreClientAPI capi) { this.capi = capi; }
		/// <summary>Paints the line of text with Cairo on its background (fill, border, padding) and uploads it; the texture is the text's size plus padding and border.</summary>
		public LoadedTexture GenUnscaledTextTexture(string text, CairoFont font, TextBackground background)
		{
			double pad = (background?.Padding ?? 0) + (background?.BorderWidth ?? 0);
			TextExtents te; FontExtents fe;
			using (var probe = new ImageSurface(Format.Argb32, 1, 1))
			using (var pc = new Context(probe)) { font.SetupContext(pc); te = pc.TextExtents(text ?? ""); fe = pc.FontExtents; }
			int w = Math.Max(1, (int)Math.Ceiling(te.XAdvance + 2 * pad)), h = Math.Max(1, (int)Math.Ceiling(fe.Height + 2 * pad));
			using var surface = new ImageSurface(Format.Argb32, w, h);
			using (var ctx = new Context(surface))
			{
				if (background?.FillColor is double[] f) { ctx.SetSourceRGBA(f[0], f[1], f[2], f[3]); ctx.Rectangle(0, 0, w, h); ctx.Fill(); }
				if (background?.BorderColor is double[] b && background.BorderWidth > 0)
				{
					ctx.SetSourceRGBA(b[0], b[1], b[2], b[3]); ctx.LineWidth = background.BorderWidth;
					ctx.Rectangle(background.BorderWidth / 2, background.BorderWidth / 2, w - background.BorderWidth, h - background.BorderWidth); ctx.Stroke();
				}
				font.SetupContext(ctx);
				ctx.MoveTo(pad, pad + fe.Ascent);
				ctx.ShowText(text ?? "");
			}
			var tex = new LoadedTexture(capi);
			capi.Gui.LoadOrUpdateCairoTexture(surface, true, ref tex);
			return tex;
		}
	}

	public partial class TextureAtlasPosition
	{
		public int atlasTextureId { get; set; }
		public float x1 { get; set; }
		public float x2 { get; set; }
		public float y1 { get; set; }
		public float y2 { get; set; }
	}

	public static partial class VertexFlags
	{
		public static int PackNormal(double x, double y, double z) => throw new NotImplementedException();
		public static void UnpackNormal(int vertexFlags, float[] intoFloats) => throw new NotImplementedException();
	}

	public partial class WorldInteraction
	{
		public string ActionLangCode { get; set; }
		public string HotKeyCode { get; set; }
		public EnumMouseButton MouseButton { get; set; }
	}

}
