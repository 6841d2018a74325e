// Stand-in for the game engine's API, namespace Vintagestory.API.Client: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Client
{
	public partial class CairoFont
	{
		public CairoFont(double unscaledFontSize, string fontName, double[] color) { }
		public void SetupContext(Context ctx) => throw new NotImplementedException();
		public double UnscaledFontsize { get; set; }
		public static CairoFont WhiteMediumText() => throw new NotImplementedException();
		public CairoFont WithColor(double[] color) => throw new NotImplementedException();
		public CairoFont WithWeight(FontWeight weight) => throw new NotImplementedException();
	}

	public static partial class CubeMeshUtil
	{
		public static MeshData GetCube() => throw new NotImplementedException();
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
		public Vec3d getAboveHeadPosition(EntityPlayer entityPlayer) => throw new NotImplementedException();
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
		public bool SphereInFrustum(double x, double y, double z, double radius) => throw new NotImplementedException();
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
		public static ImageSurface getImageSurfaceFromAsset(ICoreClientAPI capi, AssetLocation textureLoc, int mulAlpha) => throw new NotImplementedException();
		public static double scaled(double value) => throw new NotImplementedException();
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
		public LoadedTexture(ICoreClientAPI capi) { }
		public void Dispose() => throw new NotImplementedException();
		public int Height { get; set; }
		public int TextureId { get; set; }
		public int Width { get; set; }
	}

	public partial class MeshData
	{
		public MeshData(int capacityVertices, int capacityIndices, bool withNormals, bool withUv, bool withRgba, bool withFlags) { }
		public void AddIndices(params int[] indices) => throw new NotImplementedException();
		public void AddVertex(float x, float y, float z, float u, float v, int color) => throw new NotImplementedException();
		public MeshData Clone() => throw new NotImplementedException();
		public int[] Flags { get; set; }
		public byte[] Rgba { get; set; }
		public float[] Uv { get; set; }
		public int VerticesCount { get; set; }
		public float[] xyz { get; set; }
	}

	public partial class MeshRef
	{
		public void Dispose() => throw new NotImplementedException();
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

	public partial class MultiTextureMeshRef
	{
		public void Dispose() => throw new NotImplementedException();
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

	public partial class TextDrawUtil
	{
		public double AutobreakAndDrawMultilineTextAt(Context ctx, CairoFont font, string text, double posX, double posY, double boxWidth, EnumTextOrientation orientation) => throw new NotImplementedException();
	}

	public partial class TextTextureUtil
	{
		public LoadedTexture GenUnscaledTextTexture(string text, CairoFont font, TextBackground background) => throw new NotImplementedException();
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
