// Stand-in for the game engine's client renderer (IRenderAPI): bookkeeping only, nothing is drawn. It keeps the textures and meshes uploaded, counts and records the draw calls of the last frame, tracks the GL state the mod toggles, and derives the camera matrices from the local player's entity.
namespace GameHost
{
	/// <summary>A texture uploaded on one client: its size and, where the upload had them, its pixels.</summary>
	public class HostTexture
	{
		public int Id { get; internal set; }
		public int Width { get; internal set; }
		public int Height { get; internal set; }
		/// <summary>The pixels as uploaded (packed ABGR ints, or Cairo's BGRA bytes read as ints); null for a texture whose pixels were not given.</summary>
		public int[] Pixels { get; internal set; }
		/// <summary>Where it came from: "rgba", "cairo" or the asset path.</summary>
		public string Source { get; internal set; }
	}

	/// <summary>One draw call of a frame, as recorded.</summary>
	public record HostDraw(string Kind, int TextureId, float X, float Y, float Width, float Height, Vec4f Color, object Target);

	/// <summary>A shader program: its uniforms by name, whether it is in use.</summary>
	public class HostShader : IStandardShaderProgram
	{
		readonly HostRender render;
		public string Name { get; }
		public Dictionary<string, object> Uniforms { get; } = new();
		internal HostShader(HostRender render, string name) { this.render = render; Name = name; }

		public void Use() => render.CurrentActiveShader = this;
		public void Stop() { if (render.CurrentActiveShader == this) render.CurrentActiveShader = null; }
		public void Uniform(string uniformName, float value) => Uniforms[uniformName] = value;
		public void Uniform(string uniformName, int value) => Uniforms[uniformName] = value;
		public void Uniform(string uniformName, float x, float y, float z) => Uniforms[uniformName] = new Vec3f(x, y, z);
		public void Uniform(string uniformName, Vec3f value) => Uniforms[uniformName] = value;
		public void Uniform(string uniformName, Vec4f value) => Uniforms[uniformName] = value;
		public void UniformMatrix(string uniformName, float[] matrix) => Uniforms[uniformName] = matrix;

		T Get<T>(string name) => Uniforms.TryGetValue(name, out var v) && v is T t ? t : default;
		public float AlphaTest { get => Get<float>("alphaTest"); set => Uniforms["alphaTest"] = value; }
		public float ExtraGodray { get => Get<float>("extraGodray"); set => Uniforms["extraGodray"] = value; }
		public float[] ModelMatrix { get => Get<float[]>("modelMatrix"); set => Uniforms["modelMatrix"] = value; }
		public int NormalShaded { get => Get<int>("normalShaded"); set => Uniforms["normalShaded"] = value; }
		public float OverlayOpacity { get => Get<float>("overlayOpacity"); set => Uniforms["overlayOpacity"] = value; }
		public float[] ProjectionMatrix { get => Get<float[]>("projectionMatrix"); set => Uniforms["projectionMatrix"] = value; }
		public Vec4f RgbaLightIn { get => Get<Vec4f>("rgbaLightIn"); set => Uniforms["rgbaLightIn"] = value; }
		public Vec4f RgbaTint { get => Get<Vec4f>("rgbaTint"); set => Uniforms["rgbaTint"] = value; }
		public float SsaoAttn { get => Get<float>("ssaoAttn"); set => Uniforms["ssaoAttn"] = value; }
		public int Tex2D { get => Get<int>("tex2d"); set => Uniforms["tex2d"] = value; }
		public float[] ViewMatrix { get => Get<float[]>("viewMatrix"); set => Uniforms["viewMatrix"] = value; }
	}

	/// <summary>One client's renderer: textures and meshes by id, the draw calls of the last frame, GL state and the camera.</summary>
	public class HostRender : IRenderAPI
	{
		const double FieldOfView = 70 * Math.PI / 180, Near = 0.05, Far = 1000, EyeHeight = 1.7;
		readonly ClientApi capi;
		int lastTextureId, lastMeshId;
		readonly Stack<float[]> matrices = new();
		readonly Stack<ElementBounds> scissors = new();
		/// <summary>Textures uploaded and not deleted, by id.</summary>
		public Dictionary<int, HostTexture> Textures { get; } = new();
		/// <summary>Meshes uploaded and not disposed (MeshRef or MultiTextureMeshRef).</summary>
		public HashSet<object> Meshes { get; } = new();
		/// <summary>The draw calls of the current (or last) frame, in order.</summary>
		public List<HostDraw> Frame { get; } = new();
		/// <summary>Draw calls since the client started, by kind ("2d", "mesh", "multimesh", "entitygui").</summary>
		public Dictionary<string, int> Counts { get; } = new();
		/// <summary>The shader the GUI stages draw with; active while dialogs and the Ortho stage render.</summary>
		public HostShader GuiShader { get; }
		public HostShader StandardShader { get; }
		public int FrameWidth { get; set; } = 1920;
		public int FrameHeight { get; set; } = 1080;
		public IShaderProgram CurrentActiveShader { get; internal set; }
		public bool CullFace { get; private set; } = true;
		public bool Blend { get; private set; } = true;
		public EnumBlendMode BlendMode { get; private set; }
		public bool ScissorEnabled { get; private set; }
		public int BoundTexture { get; private set; }
		public FrustumCulling DefaultFrustumCuller { get; }

		internal HostRender(ClientApi capi)
		{
			this.capi = capi;
			GuiShader = new HostShader(this, "gui");
			StandardShader = new HostShader(this, "standard");
			DefaultFrustumCuller = new FrustumCulling(this);
		}

		internal int NewTexture(int width, int height, int[] pixels, string source, int id = 0)
		{
			if (id == 0 || !Textures.ContainsKey(id)) id = ++lastTextureId;
			Textures[id] = new HostTexture { Id = id, Width = width, Height = height, Pixels = pixels, Source = source };
			return id;
		}

		/// <summary>Uploads the pixels into the texture (made when null): the size is the texture's own, or a square one when it has none.</summary>
		public void LoadOrUpdateTextureFromRgba(int[] rgbaPixels, bool linearMag, int clampMode, ref LoadedTexture intoTexture)
		{
			intoTexture ??= new LoadedTexture(capi);
			if (intoTexture.Width <= 0 || intoTexture.Height <= 0) intoTexture.Width = intoTexture.Height = (int)Math.Sqrt(rgbaPixels.Length);
			if (intoTexture.Width * intoTexture.Height != rgbaPixels.Length)
				throw new ArgumentException($"{rgbaPixels.Length} pixels do not fill a {intoTexture.Width}x{intoTexture.Height} texture");
			intoTexture.TextureId = NewTexture(intoTexture.Width, intoTexture.Height, (int[])rgbaPixels.Clone(), "rgba", intoTexture.TextureId);
		}

		/// <summary>Loads a PNG from the mod's assets ("domain:path"); a missing file leaves the texture unloaded and logs a warning.</summary>
		public void GetOrLoadTexture(AssetLocation name, ref LoadedTexture intoTexture)
		{
			intoTexture ??= new LoadedTexture(capi);
			string file = capi.AssetFile(name);
			using var bmp = file != null ? SkiaSharp.SKBitmap.Decode(file) : null;
			if (bmp == null) { capi.Logger.Warning("Texture {0} not found", name); return; }
			intoTexture.Width = bmp.Width; intoTexture.Height = bmp.Height;
			intoTexture.TextureId = NewTexture(bmp.Width, bmp.Height, bmp.Pixels.Select(c => (int)((uint)c.Alpha << 24 | (uint)c.Blue << 16 | (uint)c.Green << 8 | c.Red)).ToArray(), HostWorld.Key(name), intoTexture.TextureId);
		}

		public void DeleteTexture(int textureId) => Textures.Remove(textureId);

		public MeshRef UploadMesh(MeshData data) { var r = new MeshRef(this, ++lastMeshId, data.Clone()); Meshes.Add(r); return r; }
		public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) { var r = new MultiTextureMeshRef(this, ++lastMeshId, data.Clone()); Meshes.Add(r); return r; }

		void Record(string kind, int textureId, float x, float y, float w, float h, Vec4f color, object target)
		{
			Counts[kind] = Counts.GetValueOrDefault(kind) + 1;
			Frame.Add(new HostDraw(kind, textureId, x, y, w, h, color, target));
		}

		/// <summary>Draws a texture on screen; an id that is not loaded is an error, as a GL bind of a deleted texture.</summary>
		public void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z, Vec4f color)
		{
			if (!Textures.ContainsKey(textureid)) throw new InvalidOperationException("Render2DTexture: texture " + textureid + " is not loaded");
			Record("2d", textureid, posX, posY, width, height, color, null);
		}

		public void RenderMesh(MeshRef meshRef)
		{
			if (meshRef == null || !Meshes.Contains(meshRef)) throw new InvalidOperationException("RenderMesh: the mesh is not uploaded");
			if (CurrentActiveShader == null) throw new InvalidOperationException("RenderMesh: no shader in use");
			Record("mesh", (CurrentActiveShader as HostShader)?.Tex2D ?? 0, 0, 0, 0, 0, null, meshRef);
		}

		public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = default)
		{
			if (mmr == null || !Meshes.Contains(mmr)) throw new InvalidOperationException("RenderMultiTextureMesh: the mesh is not uploaded");
			Record("multimesh", 0, 0, 0, 0, 0, null, mmr);
		}

		public void RenderEntityToGui(float dt, Entity entity, double posX, double posY, double posZ, float yawDelta, float size, int color)
			=> Record("entitygui", 0, (float)posX, (float)posY, size, size, null, entity);

		/// <summary>Starts the shader for a block position: the standard program in use, lit by the light there.</summary>
		public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = default)
		{
			StandardShader.Uniforms.Clear();
			StandardShader.RgbaLightIn = capi.World.BlockAccessor.GetLightRGBs(new BlockPos(posX, posY, posZ, 0));
			StandardShader.RgbaTint = colorMul ?? new Vec4f(1, 1, 1, 1);
			StandardShader.Use();
			return StandardShader;
		}

		public void BindTexture2d(int textureid) => BoundTexture = textureid;
		public void GlGenerateTex2DMipmaps() { if (!Textures.ContainsKey(BoundTexture)) throw new InvalidOperationException("GlGenerateTex2DMipmaps: no texture bound"); }
		public void GlDisableCullFace() => CullFace = false;
		public void GlEnableCullFace() => CullFace = true;
		public void GlToggleBlend(bool blend, EnumBlendMode blendMode = default) { Blend = blend; BlendMode = blendMode; }
		public void GlScissor(int x, int y, int width, int height) { }
		public void GlScissorFlag(bool enable) => ScissorEnabled = enable;
		public void PushScissor(ElementBounds bounds) { scissors.Push(bounds); ScissorEnabled = true; }
		public void PopScissor() { scissors.Pop(); ScissorEnabled = scissors.Count > 0; }

		/// <summary>The modelview matrix stack: the top is <see cref="CurrentModelviewMatrix"/>.</summary>
		public float[] CurrentModelviewMatrix { get; private set; } = Mat4f.Create();
		public void GlPushMatrix() => matrices.Push((float[])CurrentModelviewMatrix.Clone());
		public void GlPopMatrix() => CurrentModelviewMatrix = matrices.Pop();
		public void GlTranslate(double x, double y, double z) => Mat4f.Translate(CurrentModelviewMatrix, CurrentModelviewMatrix, (float)x, (float)y, (float)z);
		/// <summary>Rotates the top matrix by angle degrees about the axis (x, y, z), right-handed.</summary>
		public void GlRotate(float angle, float x, float y, float z)
		{
			float l = MathF.Sqrt(x * x + y * y + z * z);
			if (l == 0) return;
			x /= l; y /= l; z /= l;
			float rad = angle * GameMath.DEG2RAD, c = MathF.Cos(rad), s = MathF.Sin(rad), t = 1 - c;
			var r = new[] { t * x * x + c, t * x * y + s * z, t * x * z - s * y, 0, t * x * y - s * z, t * y * y + c, t * y * z + s * x, 0,
				t * x * z + s * y, t * y * z - s * x, t * z * z + c, 0, 0, 0, 0, 1 };
			Mat4f.Mul(CurrentModelviewMatrix, CurrentModelviewMatrix, r);
		}

		/// <summary>Called by the client before each stage: GUI stages start from the identity with the GUI shader in use, world stages from the camera.</summary>
		internal void BeginStage(bool gui)
		{
			if (matrices.Count > 0) { capi.Logger.Error("Render: {0} modelview matrices pushed and not popped", matrices.Count); matrices.Clear(); }
			CurrentModelviewMatrix = gui ? Mat4f.Create() : CameraMatrixOriginf;
			CurrentActiveShader = gui ? GuiShader : null;
		}

		public EnumCameraMode CameraType => capi.World.Player?.CameraMode ?? EnumCameraMode.FirstPerson;

		/// <summary>The camera: at the local player's eyes, looking along its yaw and pitch.</summary>
		internal (Vec3d Eye, Vec3d Fwd) Camera()
		{
			var e = capi.World.Player?.Entity;
			if (e?.Pos == null) return (new Vec3d(), new Vec3d(0, 0, -1));
			var v = e.Pos.GetViewVector();
			return (e.CameraPos ?? new Vec3d(e.Pos.X, e.Pos.Y + (e.LocalEyePos?.Y ?? EyeHeight), e.Pos.Z), new Vec3d(v.X, v.Y, v.Z));
		}

		/// <summary>A look-at view matrix (column by column) for the camera, with the eye at the origin when <paramref name="origin"/>.</summary>
		double[] View(bool origin)
		{
			var (eye, f) = Camera();
			double fl = Math.Sqrt(f.X * f.X + f.Y * f.Y + f.Z * f.Z);
			double fx = f.X / fl, fy = f.Y / fl, fz = f.Z / fl;
			// s = f x up (up = +Y), u = s x f
			double sx = -fz, sy = 0, sz = fx, sl = Math.Sqrt(sx * sx + sz * sz);
			if (sl < 1e-9) { sx = 1; sz = 0; sl = 1; }
			sx /= sl; sz /= sl;
			double ux = sy * fz - sz * fy, uy = sz * fx - sx * fz, uz = sx * fy - sy * fx;
			double ex = origin ? 0 : eye.X, ey = origin ? 0 : eye.Y, ez = origin ? 0 : eye.Z;
			return new[] { sx, ux, -fx, 0, sy, uy, -fy, 0, sz, uz, -fz, 0,
				-(sx * ex + sy * ey + sz * ez), -(ux * ex + uy * ey + uz * ez), fx * ex + fy * ey + fz * ez, 1 };
		}

		public double[] PerspectiveViewMat => View(false);
		public float[] CameraMatrixOriginf => View(true).Select(d => (float)d).ToArray();
		public double[] PerspectiveProjectionMat
		{
			get
			{
				double f = 1 / Math.Tan(FieldOfView / 2), aspect = FrameWidth / (double)Math.Max(1, FrameHeight);
				return new[] { f / aspect, 0, 0, 0, 0, f, 0, 0, 0, 0, (Far + Near) / (Near - Far), -1, 0, 0, 2 * Far * Near / (Near - Far), 0 };
			}
		}
		public float[] CurrentProjectionMatrix => PerspectiveProjectionMat.Select(d => (float)d).ToArray();
	}
}
