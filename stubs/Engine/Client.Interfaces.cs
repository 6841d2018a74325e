// Stand-in for the game engine's API (its interfaces), namespace Vintagestory.API.Client: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Client
{
	public interface IClientEventAPI : IEventAPI
	{
		void EnqueueMainThreadTask(Action action, string code);
		event Action<KeyEvent> KeyDown;
		event Action LeaveWorld;
		event Action<MouseEvent> MouseDown;
		void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName);
		void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
	}

	public interface IClientNetworkAPI
	{
		IClientNetworkChannel GetChannel(string channelName);
		IClientNetworkChannel RegisterChannel(string channelName);
		void SendEntityPacket(long entityid, int packetId, byte[] data);
		void SendEntityPacketWithOffset(long entityid, int packetIdOffset, object packetClient);
	}

	public interface IClientNetworkChannel
	{
		IClientNetworkChannel RegisterMessageType<T>();
		void SendPacket<T>(T message);
		IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
	}

	public interface IClientPlayer : IPlayer
	{
		EnumCameraMode CameraMode { get; }
		float CameraYaw { get; set; }
	}

	public interface IClientWorldAccessor : IWorldAccessor
	{
		void AddCameraShake(float strength);
		IList<Item> Items { get; }
		IClientPlayer Player { get; }
		void SpawnParticles(SimpleParticleProperties particlePropertiesProvider, IPlayer dualCallByPlayer = default);
	}

	public interface ICoreClientAPI : ICoreAPI
	{
		IAssetManager Assets { get; }
		long ElapsedMilliseconds { get; }
		ITextureAtlasAPI EntityTextureAtlas { get; }
		IClientEventAPI Event { get; }
		IGuiAPI Gui { get; }
		IInputAPI Input { get; }
		ITextureAtlasAPI ItemTextureAtlas { get; }
		IClientNetworkAPI Network { get; }
		IRenderAPI Render { get; }
		ITesselatorAPI Tesselator { get; }
		/// <summary>Shows an in-game error notice on this client (the host records it as told to the player).</summary>
		void TriggerIngameError(object sender, string errorCode, string text);
		IClientWorldAccessor World { get; }
	}

	public interface IGuiAPI
	{
		void LoadOrUpdateCairoTexture(ImageSurface surface, bool linearMag, ref LoadedTexture intoTexture);
		TextTextureUtil TextTexture { get; }
	}

	public interface IInputAPI
	{
		event OnEntityAction InWorldAction;
		MouseButtonState InWorldMouseButton { get; }
		bool MouseGrabbed { get; }
		void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type, bool altPressed = default, bool ctrlPressed = default, bool shiftPressed = default);
		void SetHotKeyHandler(string hotkeyCode, Func<object, bool> handler);
	}

	public interface IRenderAPI
	{
		void BindTexture2d(int textureid);
		float[] CameraMatrixOriginf { get; }
		EnumCameraMode CameraType { get; }
		IShaderProgram CurrentActiveShader { get; }
		float[] CurrentModelviewMatrix { get; }
		float[] CurrentProjectionMatrix { get; }
		FrustumCulling DefaultFrustumCuller { get; }
		int FrameHeight { get; }
		int FrameWidth { get; }
		void GetOrLoadTexture(AssetLocation name, ref LoadedTexture intoTexture);
		void GlDisableCullFace();
		void GlEnableCullFace();
		void GlGenerateTex2DMipmaps();
		void GlPopMatrix();
		void GlPushMatrix();
		void GlRotate(float angle, float x, float y, float z);
		void GlScissor(int x, int y, int width, int height);
		void GlScissorFlag(bool enable);
		void GlToggleBlend(bool blend, EnumBlendMode blendMode = default);
		void GlTranslate(double x, double y, double z);
		void LoadOrUpdateTextureFromRgba(int[] rgbaPixels, bool linearMag, int clampMode, ref LoadedTexture intoTexture);
		double[] PerspectiveProjectionMat { get; }
		double[] PerspectiveViewMat { get; }
		void PopScissor();
		IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = default);
		void PushScissor(ElementBounds bounds);
		void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z, Vec4f color);
		void RenderEntityToGui(float dt, Entity entity, double posX, double posY, double posZ, float yawDelta, float size, int color);
		void RenderMesh(MeshRef meshRef);
		void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = default);
		MeshRef UploadMesh(MeshData data);
		MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
	}

	/// <summary>
	/// Unlike the engine's IRenderer, which also extends IDisposable, this stub asks for no Dispose
	/// method, so a renderer written against it need not implement one.
	/// </summary>
	public interface IRenderer
	{
		void OnRenderFrame(float deltaTime, EnumRenderStage stage);
		double RenderOrder { get; }
		int RenderRange { get; }
	}

	public interface IShaderProgram
	{
		void Stop();
		void Uniform(string uniformName, float value);
		void Uniform(string uniformName, int value);
		void Uniform(string uniformName, float x, float y, float z);
		void Uniform(string uniformName, Vec3f value);
		void Uniform(string uniformName, Vec4f value);
		void UniformMatrix(string uniformName, float[] matrix);
		void Use();
	}

	public interface IStandardShaderProgram : IShaderProgram
	{
		float AlphaTest { get; set; }
		float ExtraGodray { get; set; }
		float[] ModelMatrix { get; set; }
		int NormalShaded { get; set; }
		float OverlayOpacity { get; set; }
		float[] ProjectionMatrix { get; set; }
		Vec4f RgbaLightIn { get; set; }
		Vec4f RgbaTint { get; set; }
		float SsaoAttn { get; set; }
		int Tex2D { get; set; }
		float[] ViewMatrix { get; set; }
	}

	public interface ITesselatorAPI
	{
		void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource);
	}

	public interface ITexPositionSource
	{
		Size2i AtlasSize { get; }
		TextureAtlasPosition this[string textureCode] { get; }
	}

	public interface ITextureAtlasAPI
	{
		bool AllocateTextureSpace(int width, int height, out int textureSubId, out TextureAtlasPosition texPos);
		void FreeTextureSpace(int textureSubId);
		bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, Func<object> onCreate, float alphaTest);
		TextureAtlasPosition[] Positions { get; }
		void RenderTextureIntoAtlas(int atlasTextureId, LoadedTexture fromTexture, float sourceX, float sourceY, float width, float height, float targetX, float targetY, float alphaTest);
		Size2i Size { get; }
	}
}
