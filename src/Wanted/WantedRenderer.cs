/*
 * Draws a hung poster as a flat textured quad plus a relief portrait, registering itself for the
 * opaque stage when built and unregistering in Dispose. The sheet texture is painted lazily on the
 * first visible frame and shared through a static reference-counted cache, so identical posters
 * use one texture. The portrait is requested once from the wanted system and released by the same
 * portrait key on disposal.
 */
using System.Collections.Generic;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace ElbeVan.Wanted;

/// <summary>3D-постер на блоке: плашка с текстурой листа + рельефный портрет.</summary>
public class WantedRenderer : IRenderer
{
    private sealed class SharedTex
    {
        public LoadedTexture Tex;
        public int Refs;
    }

    /// <summary>
    /// Shared by all renderers; an entry lives while Refs is above zero and is disposed when the
    /// last holder releases it.
    /// </summary>
    private static readonly Dictionary<string, SharedTex> texCache = [];
    private string texKey;

    public const float QuadW = 0.625f;
    public const float QuadH = 0.9375f;
    public const float Plate = 1f / 800f;

    private readonly ICoreClientAPI capi;
    private readonly BlockPos pos;
    private readonly Matrixf modelMat = new();
    private readonly float rotY;
    private readonly Vec3f center;
    private readonly WantedData data;
    private readonly string portraitKey;

    private LoadedTexture texture;
    private MeshRef quad;
    private Portrait portrait;
    private bool portraitRequested;
    private bool disposed;

    private static string TexKey(WantedData d)
    {
        // A control character separates fields, so name "ab" with crime "c" and name "a" with
        // crime "bc" give different keys; the locale makes a locale change produce a separate
        // texture.
        const string SEP = "\x01";
        return string.Join(SEP, Lang.CurrentLocale, d.Name, d.Crime, d.By, d.Alive.ToString(), d.AliveCoin, d.Dead.ToString(), d.DeadCoin);
    }

    public double RenderOrder => 0.5;
    public int RenderRange => 32;

    public WantedRenderer(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, WantedData data)
    {
        this.capi = capi;
        this.pos = pos.Copy();
        this.data = data;
        // Round-trip format with invariant culture keeps the key identical across locales and
        // distinct for any different yaw.
        portraitKey = data.PartsKey + "@" + data.Yaw.ToString("R", CultureInfo.InvariantCulture);

        rotY = facing.Code switch
        {
            "north" => 180f,
            "east" => 90f,
            "west" => 270f,
            _ => 0f
        };

        // normalOffset is -0.5 + 0.00125 + 0.001 = -0.49775, so for a normal with Z of -1 the center Z is
        // 0.5 + 0.49775 = 0.99775, just inside the block on the side opposite the normal.
        const float normalOffset = -0.5f + Plate + 0.001f;
        center = new Vec3f(0.5f + facing.Normalf.X * normalOffset, 0.5f, 0.5f + facing.Normalf.Z * normalOffset);

        var md = new MeshData(4, 6, false, true, true, false);
        const float hw = QuadW / 2;
        const float hh = QuadH / 2;
        // V runs from 1 at the bottom to 0 at the top, and color -1 sets every channel bit so the
        // sheet is not tinted.
        md.AddVertex(-hw, -hh, 0, 0, 1, -1);
        md.AddVertex(hw, -hh, 0, 1, 1, -1);
        md.AddVertex(hw, hh, 0, 1, 0, -1);
        md.AddVertex(-hw, hh, 0, 0, 0, -1);
        md.AddIndices(0, 1, 2, 0, 2, 3);
        quad = capi.Render.UploadMesh(md);

        capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "lhcoins-wanted");
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // Off-screen posters return before any work, so they never paint a texture or request a
        // portrait.
        if (!capi.Render.DefaultFrustumCuller.SphereInFrustum(pos.X + 0.5, pos.InternalY + 0.5, pos.Z + 0.5, 1)) return;

        if (texture is null) AcquireTexture();

        if (!portraitRequested)
        {
            portraitRequested = true;
            // The disposed check stops a renderer disposed before this task runs from acquiring a
            // portrait it would never release.
            capi.Event.EnqueueMainThreadTask(() =>
            {
                if (disposed) return;
                portrait = LHWantedSystem.Wanted?.AcquirePortrait(portraitKey, data.Parts);
            }, "lhcoins-wanted-portrait");
        }

        var render = capi.Render;
        var camPos = capi.World.Player.Entity.CameraPos;

        // Culling is off so the single quad also shows from behind; it is re-enabled at the end of
        // the frame.
        render.GlDisableCullFace();

        var shader = render.PreparedStandardShader(pos.X, pos.InternalY, pos.Z);
        shader.ViewMatrix = render.CameraMatrixOriginf;
        shader.ProjectionMatrix = render.CurrentProjectionMatrix;
        shader.ExtraGodray = 0;
        shader.SsaoAttn = 0;
        shader.AlphaTest = 0.05f;
        shader.OverlayOpacity = 0;
        shader.RgbaLightIn = capi.World.BlockAccessor.GetLightRGBs(pos);

        // The view matrix has the camera at the origin, so the translation is block position minus
        // camera position plus the center offset, then rotated about Y.
        shader.ModelMatrix = modelMat.Identity()
            .Translate(pos.X - camPos.X + center.X, pos.InternalY - camPos.Y + center.Y, pos.Z - camPos.Z + center.Z)
            .RotateY(rotY * GameMath.DEG2RAD)
            .Values;

        if (texture is not null && texture.TextureId != 0)
        {
            render.GlToggleBlend(true, EnumBlendMode.Multiply);
            shader.NormalShaded = 0;
            shader.Tex2D = texture.TextureId;
            render.RenderMesh(quad);
            render.GlToggleBlend(true, EnumBlendMode.Standard);
        }

        if (portrait is not null)
        {
            // The portrait rectangle is given in units of 1/576, so PW is 184/576, about 0.319.
            const float U = 1f / 576f;
            const float PX = 0 * U;
            const float PY = 81 * U;
            const float PW = PosterPainter.FrameW * U;
            const float PH = PosterPainter.FrameH * U;

            var relief = portrait.GetRelief(data.Yaw, PX, PY, PW, PH, 0.035f, 0.0015f);
            if (relief is not null)
            {
                shader.NormalShaded = 1;
                render.RenderMultiTextureMesh(relief, "tex", 0);
            }
        }

        shader.Stop();
        render.GlEnableCullFace();
    }

    private void AcquireTexture()
    {
        texKey = TexKey(data);
        if (texCache.TryGetValue(texKey, out var sh))
        {
            sh.Refs++;
            texture = sh.Tex;
            return;
        }

        LoadedTexture own = null;
        try
        {
            PosterPainter.RenderTexture(capi, data, ref own, 2);
        }
        catch (System.Exception ex)
        {
            capi.Logger.Error("[elbevan] лист розыска: {0}", ex);
            own?.Dispose();
            own = new LoadedTexture(capi);
        }

        texCache[texKey] = new SharedTex { Tex = own, Refs = 1 };
        texture = own;
    }

    private void ReleaseTexture()
    {
        if (texture is null) return;
        // Only a cache entry still holding this exact texture is decremented; any other texture is
        // disposed directly.
        if (texKey is not null && texCache.TryGetValue(texKey, out var sh) && sh.Tex == texture)
        {
            if (--sh.Refs <= 0)
            {
                texCache.Remove(texKey);
                sh.Tex?.Dispose();
            }
        }
        else texture.Dispose();
        texture = null;
    }

    public void Dispose()
    {
        disposed = true;
        capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        ReleaseTexture();
        quad?.Dispose();
        if (portrait is not null) LHWantedSystem.Wanted?.ReleasePortrait(portraitKey);
        portrait = null;
    }
}
