/*
 * Builds a client-side model of the current player from the player's shape, the chosen skin parts
 * and one plain shirt, tesselates it into a mesh and draws it in GUI space. Build is the only way
 * to create an instance. BuildInternal merges the part shapes, ComposeSkin writes a private copy
 * of the skin into the entity atlas, and PortraitTexSource maps texture codes during tesselation,
 * which leaves Mesh and GuiRef set. RenderGui and RenderGuiPx draw GuiRef under a scissor through
 * RenderAt. GetRelief reuses Mesh for a flattened, frame-clipped copy and caches one upload, while
 * Dispose frees both uploads and the atlas space of the skin copy.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ElbeVan.Wanted;

/// <summary>
/// Трёхмерный портрет игрока: модель игрока со слоями skin parts
/// и рубашкой, рендерится в GUI.
/// </summary>
public class Portrait : IDisposable
{
    /// <summary>Y головы в просмотровых координатах.</summary>
    public const float HeadY = 1.72f;
    /// <summary>Высота видимой области в просмотровых единицах.</summary>
    public const float VisibleHeight = 0.83f;
    /// <summary>Где голова окажется в окне.</summary>
    public const float TargetY = 1.59f;

    /// <summary>Рубашки, которые пробуются по порядку.</summary>
    static readonly string[] ShirtCodes = ["clothes-upperbody-homespun-shirt", "clothes-upperbody-linen-shirt", "clothes-upperbody-peasant-shirt"];

    /// <summary>
    /// Client API used for every atlas, asset and render call; the instance has no use without it.
    /// </summary>
    readonly ICoreClientAPI capi;

    /// <summary>Меш портрета, из него же строится рельеф.</summary>
    public MeshData? Mesh;
    /// <summary>
    /// Uploaded copy of Mesh drawn by RenderAt; null before a successful build and after Dispose,
    /// in which case both render methods return without drawing.
    /// </summary>
    public MultiTextureMeshRef? GuiRef;
    /// <summary>
    /// Single cached relief upload, valid only while reliefKey equals the key of the current
    /// GetRelief arguments.
    /// </summary>
    MultiTextureMeshRef? reliefRef;
    string? reliefKey;
    /// <summary>
    /// Atlas sub-id of the skin copy allocated in ComposeSkin; -1 means nothing is held, so Dispose
    /// frees the space at most once.
    /// </summary>
    int skinSubId = -1;

    /// <summary>
    /// Scratch matrix reused by every RenderAt call, so no matrix is allocated per frame.
    /// </summary>
    readonly float[] guiMat = Mat4f.Create();

    /// <summary>
    /// Private, so every instance comes from Build, which either returns a built portrait or
    /// disposes a failed one.
    /// </summary>
    Portrait(ICoreClientAPI capi) => this.capi = capi;

    /// <summary>
    /// Returns null when the player or the player's entity is null, or when the entity lacks the
    /// behavior.
    /// </summary>
    public static EntityBehaviorExtraSkinnable? Skinnable(ICoreAPI api, IPlayer? player) =>
        player?.Entity?.GetBehavior<EntityBehaviorExtraSkinnable>();

    /// <summary>Кнопки есть только у частей с вариантами, которые игрок может сменить сам.</summary>
    public static bool IsEditable(SkinnablePart? part) =>
        part is not null && !part.Hidden && part.Type != EnumSkinnableType.Voxel && part.Code != "underwear";

    /// <summary>Только стандартные варианты: без категории или с категорией standard.</summary>
    public static SkinnablePartVariant[] Variants(SkinnablePart part) =>
        (part.Variants ?? []).Where(v => v.Category is null || v.Category == "standard").ToArray();

    /// <summary>Текущий вариант части: выбор сохранился — он, иначе — первый.</summary>
    public static string? Selected(SkinnablePart part, Dictionary<string, string>? parts)
    {
        // A saved choice wins only if the part has a variant table and that table knows the code;
        // a stale or misspelled code falls through to the defaults.
        if (parts is not null && parts.TryGetValue(part.Code, out var code) && part.VariantsByCode is not null && part.VariantsByCode.ContainsKey(code))
            return code;
        var v = Variants(part);
        // Falls back to the first standard variant, then to the first variant of any category; a
        // part with no variants at all gives null, which BuildInternal treats as skip this part.
        return v.Length > 0 ? v[0].Code : part.Variants?.FirstOrDefault()?.Code;
    }

    /// <summary>Реальная экипировка игрока как выбор частей: только те, что он может сменить сам.</summary>
    public static Dictionary<string, string> PlayerParts(EntityBehaviorExtraSkinnable? skin)
    {
        // Parts the player cannot change (hidden, voxel, underwear) are left out, so the result
        // can be fed back as a selection without touching locked parts.
        var result = new Dictionary<string, string>();
        // No skin behavior means an empty selection rather than null.
        if (skin is null) return result;
        foreach (var applied in skin.AppliedSkinParts)
            if (skin.AvailableSkinPartsByCode.TryGetValue(applied.PartCode, out var part) && IsEditable(part))
                result[applied.PartCode] = applied.Code;
        return result;
    }

    /// <summary>Оставляет только известные редактируемые части и их варианты.</summary>
    public static Dictionary<string, string> Validate(EntityBehaviorExtraSkinnable? skin, Dictionary<string, string>? parts)
    {
        var result = new Dictionary<string, string>();
        // Null skin or null input both give an empty dictionary, so callers can always pass the
        // result on.
        if (skin is null || parts is null) return result;
        // An entry survives only if its part is known to the skin, is editable and its variant
        // code exists on that part; everything else is silently dropped.
        foreach (var kv in parts)
            if (skin.AvailableSkinPartsByCode.TryGetValue(kv.Key, out var part) && IsEditable(part)
                && part.VariantsByCode is not null && part.VariantsByCode.ContainsKey(kv.Value))
                result[kv.Key] = kv.Value;
        return result;
    }

    /// <summary>У части textureTemplate код текстуры считается из выбора игрока: {code} — само
    /// выбранное значение, {partcode} — вариант другой части.</summary>
    static string? ResolveTemplate(string? template, string? code, EntityBehaviorExtraSkinnable skin, Dictionary<string, string>? parts)
    {
        // Null template means the part has no template, and the caller receives null.
        if (template is null) return null;
        var path = template;
        // Replaces every occurrence of {code} with the variant being resolved, before the per-part
        // tokens are handled.
        if (code is not null) path = path.Replace("{code}", code);
        // Every other part code is tried as a token, so {X} becomes the current selection of part
        // X as given by Selected, including its fallback to a default variant.
        foreach (var other in skin.AvailableSkinParts)
        {
            var token = "{" + other.Code + "}";
            if (path.Contains(token))
            {
                var value = Selected(other, parts);
                // A token whose part has no selectable variant is left in the path unchanged.
                if (value is not null) path = path.Replace(token, value);
            }
        }
        return path;
    }

    /// <summary>Текстура варианта части: по шаблону textureTemplate, иначе — текстура самого варианта.</summary>
    static AssetLocation? PartTexture(SkinnablePart part, string variantCode, EntityBehaviorExtraSkinnable skin, Dictionary<string, string>? parts)
    {
        // The template wins over the variant's own texture, and the clone keeps the shared
        // template asset location unmodified.
        if (part.TextureTemplate is not null)
        {
            var t = part.TextureTemplate.Clone();
            t.Path = ResolveTemplate(t.Path, variantCode, skin, parts);
            return t;
        }
        // Without a template, an unknown variant code gives null and the caller skips the part.
        return part.VariantsByCode.TryGetValue(variantCode, out var variant) ? variant.Texture : null;
    }

    //--- Построение ---

    public static Portrait? Build(ICoreClientAPI capi, Dictionary<string, string>? parts)
    {
        // Only the local player's entity is used; the selection only chooses variants of its
        // parts.
        var plr = capi.World.Player?.Entity as EntityPlayer;
        var skin = plr?.GetBehavior<EntityBehaviorExtraSkinnable>();
        // Without a player entity, skin behavior or client shape there is nothing to build, so
        // null is returned before any GPU or atlas work.
        if (plr is null || skin is null || plr.Properties.Client.Shape is null) return null;

        var portrait = new Portrait(capi);
        try
        {
            // A null selection becomes empty, so every part falls back to its default variant
            // through Selected.
            portrait.BuildInternal(plr, skin, parts ?? []);
        }
        catch (Exception e)
        {
            capi.Logger.Error("[elbevan] Не удалось собрать портрет: {0}", e);
            // Dispose releases whatever BuildInternal had already allocated, such as the skin
            // atlas space or an uploaded mesh, before the failure is reported as null.
            portrait.Dispose();
            return null;
        }
        return portrait;
    }

    void BuildInternal(EntityPlayer plr, EntityBehaviorExtraSkinnable skin, Dictionary<string, string> parts)
    {
        var atlas = capi.EntityTextureAtlas;
        var baseLoc = plr.Properties.Client.Shape.Base.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json");
        // Thrown rather than returned so that Build logs it and cleans up.
        var shape = Shape.TryGet(capi, baseLoc) ?? throw new Exception($"нет модели игрока {baseLoc}");
        var baseCode = baseLoc.ToShortString();
        // References are resolved once on the base shape before any part shapes are attached to
        // it.
        shape.ResolveReferences(capi.Logger, baseCode);

        // Texture code treated as the player's main skin; it decides which overlays are drawn into
        // the composed skin and which codes PortraitTexSource maps to it.
        var mainCode = skin.mainTextureCode ?? "seraph";

        // Element names from the entity's disableElements attribute; the shirt step may extend
        // this array through its ref argument, and the result is removed after the shirt is
        // attached.
        var disabled = DisabledElements(plr);
        var disableElements = new List<string>();

        // Текстуры шейпов частей: у части с textureTemplate — код по выбору игрока,
        // иначе — первая текстура из шейпа варианта.
        var partTextures = new Dictionary<string, AssetLocation>();
        var overlays = new List<(SkinnablePart, AssetLocation)>();

        // Voxel parts and underwear are never rendered here, matching the parts IsEditable
        // excludes, apart from hidden parts, which are still drawn.
        foreach (var part in skin.AvailableSkinParts)
        {
            if (part.Type == EnumSkinnableType.Voxel || part.Code == "underwear") continue;
            var selected = Selected(part, parts);
            if (selected is null) continue;

            if (part.Type == EnumSkinnableType.Shape)
            {
                part.VariantsByCode.TryGetValue(selected, out var variant);
                // Elements this part disables are removed from the base shape before its variant
                // shape is attached.
                shape.RemoveElements(part.DisableElements);
                AssetLocation? variantLoc;
                // A variant without its own shape uses the part's shape template, with
                // placeholders resolved from the selection; a variant with neither is skipped.
                if (variant?.Shape is null && part.ShapeTemplate is not null)
                {
                    variantLoc = part.ShapeTemplate.Base.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json");
                    variantLoc.Path = ResolveTemplate(variantLoc.Path, selected, skin, parts);
                }
                else if (variant?.Shape is not null)
                {
                    variantLoc = variant.Shape.Base.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json");
                }
                else continue;

                var variantShape = Shape.TryGet(capi, variantLoc);
                if (variantShape is null) continue;
                // Prepares the variant shape before it is step-parented onto the base shape.
                variantShape.SubclassForStepParenting("skinpart-", 0f);
                // The callback receives each texture code and location of the attached shape; its
                // key uses the same "skinpart-" prefix that was passed to
                // SubclassForStepParenting.
                shape.StepParentShape(variantShape, variantLoc.ToShortString(), baseCode, capi.Logger, (texcode, loc) =>
                {
                    var code = "skinpart-" + texcode;
                    // With a texture template, every code of the part is mapped to the resolved
                    // template texture; otherwise the first location reported for a code is kept
                    // and later reports are ignored.
                    if (part.TextureTemplate is not null)
                    {
                        var tpl = part.TextureTemplate.Clone();
                        tpl.Path = ResolveTemplate(tpl.Path, selected, skin, parts);
                        partTextures[code] = tpl;
                    }
                    else if (!partTextures.ContainsKey(code)) partTextures[code] = loc;
                });
            }
            else if (part.Type == EnumSkinnableType.Texture)
            {
                var defaultLoc = PartTexture(part, selected, skin, parts);
                if (defaultLoc is null) continue;
                // A texture part aimed at some other target becomes its own tile; parts with no
                // target or aimed at the main skin are queued as overlays painted into the
                // composed skin.
                if (part.TextureTarget is not null && part.TextureTarget != mainCode)
                {
                    // Слой поверх своего шейпа игрока — отдельный тайл с именем шейпа.
                    var key = "skinpart-" + part.TextureTarget;
                    // The separate tile is used only if the base shape declares a texture size
                    // under that key; otherwise the part is dropped.
                    if (shape.TextureSizes is not null && shape.TextureSizes.ContainsKey(key))
                        partTextures[key] = defaultLoc;
                }
                else overlays.Add((part, defaultLoc));
            }
            // Disable lists of all part types are collected and applied once after the loop, so
            // elements disabled by later parts are removed too.
            if (part.DisableElements is not null) disableElements.AddRange(part.DisableElements);
        }
        shape.RemoveElements([.. disableElements]);

        // Рубашка: renderOntoSkin=true — рисуется прямо в текстуру тела;
        // иначе — модель рубашки добавляется к шейпу.
        var appliedGear = new Dictionary<string, CompositeTexture>();
        ItemStack? shirtOnSkin = null;
        // Without any shirt item in the world the portrait is built bare.
        var shirt = FindShirt();
        if (shirt is not null)
        {
            var shirtStack = new ItemStack(shirt, 1);
            var shirtAtt = IAttachableToEntity.FromCollectible(shirt);
            // A renders-onto-skin shirt is only remembered here and painted later by ComposeSkin;
            // any other shirt is merged into the shape as gear, and addGearToShape returns the
            // shape to continue with and fills appliedGear with its textures.
            if (RendersOntoSkin(shirtStack)) shirtOnSkin = shirtStack;
            else if (shirtAtt is not null)
                shape = EntityBehaviorContainer.addGearToShape(capi, null, atlas, shape, shirtStack, shirtAtt, "default", baseCode, ref disabled, appliedGear);
        }
        // Removal happens after the gear is attached, so elements added to disabled by that step
        // are removed as well.
        shape.RemoveElements(disabled);

        // Must run before tesselation, because the texture source returns this position for the
        // main skin code.
        var skinTex = ComposeSkin(plr, overlays, shirtOnSkin);

        // Текстуры частей кладутся в атлас сущностей, источник отдаёт их позиции.
        var partPositions = new Dictionary<string, TextureAtlasPosition>();
        foreach (var kv in partTextures)
        {
            // Each part texture is baked and inserted into the entity atlas so that the tesselator
            // can read its UV rectangle.
            var tex = new CompositeTexture(kv.Value);
            tex.Bake(capi.Assets);
            // Only the first baked file name is inserted; if insertion fails the code is missing
            // from partPositions and the texture source falls back further.
            if (atlas.GetOrInsertTexture(tex.Baked.TextureFilenames[0], out var subId, out _, null, -1f))
                partPositions[kv.Key] = atlas.Positions[subId];
        }

        var texSource = new PortraitTexSource(capi, plr, mainCode, skinTex, partPositions, appliedGear);
        // The mesh is kept in Mesh because GetRelief clones and transforms it later; GuiRef is the
        // copy drawn in the GUI.
        capi.Tesselator.TesselateShape("lhcoins-portrait", shape, out var mesh, texSource);
        Mesh = mesh;
        GuiRef = capi.Render.UploadMultiTextureMesh(mesh);
    }

    static string[] DisabledElements(EntityPlayer plr) =>
        plr.Properties.Attributes?["disableElements"].AsArray<string>(null, "game") ?? [];

    static bool RendersOntoSkin(ItemStack stack) =>
        stack.ItemAttributes?["renderOntoSkin"].AsBool(false) ?? false;

    Item? FindShirt()
    {
        // Fixed codes are tried first in their listed order, and the first one that exists in the
        // world is used.
        foreach (var code in ShirtCodes)
        {
            var item = capi.World.GetItem(new AssetLocation("game", code));
            if (item is not null) return item;
        }
        // Приоритет: домотканая → льняная → прочие из game → остальные.
        Item? best = null;
        var bestRank = -1;
        // Fallback scan over all items whose path starts with clothes-upperbody and contains
        // shirt, ranking homespun as 3, linen as 2, other game-domain shirts as 1 and the rest as
        // 0.
        foreach (var it in capi.World.Items)
        {
            var path = it?.Code;
            if (path is null || !path.Path.StartsWith("clothes-upperbody") || !path.Path.Contains("shirt")) continue;
            var rank = path.Path.Contains("homespun") ? 3 : path.Path.Contains("linen") ? 2 : path.Domain == "game" ? 1 : 0;
            // Strict comparison keeps the first item seen among equal ranks; for example, two
            // game-domain shirts without homespun or linen both rank 1 and the earlier one wins.
            if (rank > bestRank) { best = it; bestRank = rank; }
        }
        // Null when no shirt-like item exists.
        return best;
    }

    //--- Текстура игрока ---

    /// <summary>Собирает текстуру игрока: копия базового скина, поверх — текстуры частей
    /// и рубашка, если она рисуется на коже.</summary>
    TextureAtlasPosition ComposeSkin(EntityPlayer plr, List<(SkinnablePart, AssetLocation)> overlays, ItemStack? shirtOnSkin)
    {
        var atlas = capi.EntityTextureAtlas;
        var textures = plr.Properties.Client.Textures;
        var first = plr.Properties.Client.FirstTexture;
        var baseKey = plr.Properties.Attributes?["skinBaseTextureKey"].AsString(null);
        // The skinBaseTextureKey attribute, when it names an existing texture, replaces the first
        // texture as the base to copy.
        if (baseKey is not null && textures.TryGetValue(baseKey, out var b)) first = b;
        var skin = atlas.Positions[first.Baked.TextureSubId];
        var w = atlas.Size.Width;
        var h = atlas.Size.Height;
        // The fractional atlas rectangle is turned into pixels; for example, on a 4096-pixel-wide
        // atlas x1 = 0.25 and x2 = 0.28125 give sw = 0.03125 × 4096 = 128.
        var sw = (int)Math.Round((skin.x2 - skin.x1) * w);
        var sh = (int)Math.Round((skin.y2 - skin.y1) * h);

        // Своё место в атласе с копией базового скина — исходный скин не трогаем.
        atlas.AllocateTextureSpace(sw, sh, out skinSubId, out var dest);
        // Pixel origin of the new space, used as the base offset for the base copy, every overlay
        // and the shirt.
        var dx = dest.x1 * w;
        var dy = dest.y1 * h;

        // Wraps the atlas texture itself as the source, sized to the whole atlas, so the copy
        // reads the base skin at its pixel offset.
        var baseSkin = new LoadedTexture(null) { TextureId = skin.atlasTextureId, Width = w, Height = h };
        capi.Render.GlToggleBlend(false); // копия скина — буквально, без альфа-смешивания
        atlas.RenderTextureIntoAtlas(
            dest.atlasTextureId, baseSkin,
            (float)Math.Round(skin.x1 * w), (float)Math.Round(skin.y1 * h), sw, sh,
            dx, dy, -1f);
        // Overlays and the shirt are blended with premultiplied alpha on top of the copied base.
        capi.Render.GlToggleBlend(true, EnumBlendMode.PremultipliedAlpha);

        foreach (var (part, textureLoc) in overlays)
        {
            var tex = new LoadedTexture(capi);
            capi.Render.GetOrLoadTexture(textureLoc.Clone().WithPathAppendixOnce(".png"), ref tex);
            // A texture that failed to load has id 0 and is skipped instead of painting nothing or
            // garbage.
            if (tex.TextureId == 0) continue;
            // Слой кладётся со смещением textureRenderTo; у базового скина альфа-тест отключён.
            var renderTo = part.TextureRenderTo;
            // Each overlay is drawn at its full size, starting from the skin origin plus its
            // textureRenderTo offset, or zero when none is set.
            atlas.RenderTextureIntoAtlas(
                dest.atlasTextureId, tex, 0f, 0f, tex.Width, tex.Height,
                dx + (renderTo?.X ?? 0), dy + (renderTo?.Y ?? 0), part.Code == "baseskin" ? -1f : 0.005f);
        }

        // Рубашка, рисуемая на коже: её текстура из атласа предметов поверх скина.
        if (shirtOnSkin?.Item?.FirstTexture is not null)
        {
            var itemAtlas = capi.ItemTextureAtlas;
            // The shirt texture lives in the item atlas, so its rectangle is read there and scaled
            // by that atlas's size, not by the entity atlas.
            var src = itemAtlas.Positions[shirtOnSkin.Item.FirstTexture.Baked.TextureSubId];
            var srcTex = new LoadedTexture(null)
            {
                TextureId = src.atlasTextureId,
                Width = itemAtlas.Size.Width,
                Height = itemAtlas.Size.Height,
            };
            // Painted at the skin origin with no offset, after all overlays, so it covers them.
            atlas.RenderTextureIntoAtlas(
                dest.atlasTextureId, srcTex,
                src.x1 * itemAtlas.Size.Width, src.y1 * itemAtlas.Size.Height,
                (src.x2 - src.x1) * itemAtlas.Size.Width, (src.y2 - src.y1) * itemAtlas.Size.Height,
                dx, dy, 0.005f);
        }

        // Пересчитать мипмапы атласа после записи.
        capi.Render.GlToggleBlend(true);
        capi.Render.BindTexture2d(dest.atlasTextureId);
        capi.Render.GlGenerateTex2DMipmaps();
        // dest is the position the texture source returns for the main skin code.
        return dest;
    }

    //--- Вывод в GUI ---

    /// <summary>Рисует портрет в рамке элемента GUI с поворотом yaw.</summary>
    public void RenderGui(ElementBounds frame, float yaw)
    {
        // An unbuilt or disposed portrait draws nothing.
        if (GuiRef is null) return;
        // The scissor limits drawing to the frame, and the pop restores the previous scissor.
        capi.Render.PushScissor(frame);
        RenderAt(frame.renderX, frame.renderY, frame.OuterWidth, frame.OuterHeight, yaw);
        capi.Render.PopScissor();
    }

    /// <summary>Рисует портрет в прямоугольнике в пикселях экрана, сциссор выставляется напрямую.</summary>
    public void RenderGuiPx(double x, double y, double w, double h, float yaw)
    {
        if (GuiRef is null) return;
        var render = capi.Render;
        // Scissor coordinates here have their origin at the bottom of the frame buffer, so y is
        // flipped; for a 1080-pixel frame buffer, y = 100 and h = 200 give 1080 − 100 − 200 = 780.
        render.GlScissorFlag(true);
        render.GlScissor((int)x, (int)(render.FrameHeight - y - h), (int)w, (int)h);
        RenderAt(x, y, w, h, yaw);
        // Turns scissoring off afterwards instead of restoring any previous state, so this method
        // does not nest inside another scissor.
        render.GlScissorFlag(false);
    }

    void RenderAt(double x, double y, double w, double h, float yaw)
    {
        var render = capi.Render;
        // Pixels per view unit come from the height alone; for h = 166, px = 166 / 0.83 = 200, so
        // the width of the rectangle does not change the model's size.
        var px = (float)(h / VisibleHeight); // единица просмотра в пикселях
        var cx = x + w / 2 - px;
        // Shifts the anchor by TargetY view units, so that height in the model lands in the window
        // as the TargetY constant describes.
        var cy = y + h / 2 - 2 * px + TargetY * px;
        var z = GuiElement.scaled(190);

        // Uniforms go to whichever shader is active, so the caller must have bound a shader that
        // has them before calling.
        var shader = render.CurrentActiveShader;
        shader.Uniform("lightPosition", -0.7071068f, -0.4242641f, 0.5f);
        shader.Uniform("rgbaIn", ColorUtil.WhiteArgbVec);
        shader.Uniform("applyColor", 0);
        shader.Uniform("extraGlow", 0);
        shader.Uniform("noTexture", 0f);

        // Transforms apply in reverse of this list to the vertices: the 0..1 block is centred on
        // the Y axis, scaled to pixels, turned by yaw, flipped by RotateX(pi), offset and
        // depth-compressed, then placed at the anchor.
        var mat = guiMat;
        Mat4f.Identity(mat);
        Mat4f.Translate(mat, mat, (float)cx, (float)cy, (float)z);
        Mat4f.Scale(mat, mat, 1, 1, 0.45f); // глубина сжата
        Mat4f.Translate(mat, mat, px, 2 * px, 0);
        Mat4f.RotateX(mat, mat, GameMath.PI);
        Mat4f.RotateY(mat, mat, yaw);
        Mat4f.Scale(mat, mat, new[] { px, px, px });
        Mat4f.Translate(mat, mat, -0.5f, 0, -0.5f);
        // The current modelview is folded in at this point, and the following steps mirror depth
        // around the block centre.
        Mat4f.Mul(mat, render.CurrentModelviewMatrix, mat);
        Mat4f.Translate(mat, mat, 0.5f, 0, 0.5f);
        Mat4f.Scale(mat, mat, 1, 1, -1);
        Mat4f.Translate(mat, mat, -0.5f, 0, -0.5f);

        shader.UniformMatrix("projectionMatrix", render.CurrentProjectionMatrix);
        shader.UniformMatrix("modelViewMatrix", mat);
        render.RenderMultiTextureMesh(GuiRef, "tex2d");

        // Восстановить штатное направление света.
        shader.Uniform("lightPosition", 0.7071068f, -0.7071068f, 0f);
    }

    //--- Рельеф ---

    /// <summary>Рельеф портрета: меш, повёрнутый на yaw, масштабированный под рамку frameW×frameH,
    /// обрезанный по ней и сдвинутый в (cx, cy); глубина умножается на depth, ближайшая точка
    /// ставится на zOffset. Результат кэшируется по параметрам.</summary>
    public MultiTextureMeshRef? GetRelief(float yaw, float cx, float cy, float frameW, float frameH,
        float depth, float zOffset)
    {
        // Every argument is part of the key, so any change rebuilds the relief and only the most
        // recent result is kept.
        var key = yaw + "|" + cx + "|" + cy + "|" + frameW + "|" + frameH + "|" + depth + "|" + zOffset;
        if (reliefRef is not null && reliefKey == key) return reliefRef;
        // The previous upload is freed before building, so a rebuild never leaves two relief
        // meshes alive.
        reliefRef?.Dispose();
        reliefRef = null;
        // With no Mesh the cache stays empty and null is returned.
        if (Mesh is null) return null;

        // Works on a clone, so Mesh stays the untouched source for later calls.
        var m = Mesh.Clone();
        // Same units as RenderAt: for frameH = 83, scale = 100, and a vertex at y = 1.72 ends up
        // at (1.72 − 1.59) × 100 = 13 above the centre.
        var scale = frameH / VisibleHeight;
        var cosY = (float)Math.Cos(yaw);
        var sinY = (float)Math.Sin(yaw);
        var xyz = m.xyz;
        var n = m.VerticesCount;

        for (var i = 0; i < n; i++)
        {
            // Centres x and z on the block's 0.5 axis, measures y from TargetY, and flips z before
            // the yaw rotation.
            var vx = xyz[i * 3] - 0.5f;
            var vy = xyz[i * 3 + 1] - TargetY;
            var vz = 0.5f - xyz[i * 3 + 2];
            var mx = cosY * vx + sinY * vz;
            var mz = -sinY * vx + cosY * vz;
            xyz[i * 3] = mx * scale;
            xyz[i * 3 + 1] = vy * scale;
            // z is negated back after rotation, so depth keeps the mesh's own sign convention.
            xyz[i * 3 + 2] = -mz * scale;
        }

        // Нормали поворачиваются тем же поворотом.
        var flags = m.Flags;
        // Normals come from the Flags array; a mesh without flags keeps no normals to rotate.
        if (flags is not null)
        {
            var n3 = new float[3];
            for (var i = 0; i < n && i < flags.Length; i++)
            {
                VertexFlags.UnpackNormal(flags[i], n3);
                var nx0 = n3[0];
                var ny0 = n3[1];
                // z is flipped before rotating and negated again when packing, the same convention
                // used for positions above.
                var nz0 = -n3[2];
                var rnx = cosY * nx0 + sinY * nz0;
                var rnz = -sinY * nx0 + cosY * nz0;
                // The bits under the mask are cleared and replaced with the packed rotated normal,
                // and the other flag bits keep their values.
                flags[i] = (flags[i] & ~0x1FFE000) | VertexFlags.PackNormal(rnx, ny0, -rnz);
            }
        }

        // Обрезка по рамке.
        var halfW = frameW / 2;
        var halfH = frameH / 2;
        // The four clips run one after another, each working on the output of the previous one;
        // the frame is centred on the origin until cx and cy are added.
        Clip(m, 1, -halfH, true);  // нижняя
        Clip(m, 1, halfH, false);  // верхняя
        Clip(m, 0, -halfW, true);  // левая
        Clip(m, 0, halfW, false);  // правая

        // Наименьшая глубина становится нулём, к ней прибавляется zOffset.
        var minZ = float.MaxValue;
        // The minimum runs over all vertices, including any collapsed by clipping, after scaling
        // by depth.
        for (var i = 0; i < n; i++) minZ = Math.Min(minZ, xyz[i * 3 + 2] * depth);
        // Keeps the offset at zero when the mesh has no vertices.
        if (minZ == float.MaxValue) minZ = 0;

        for (var i = 0; i < n; i++)
        {
            xyz[i * 3] += cx;
            xyz[i * 3 + 1] += cy;
            // The nearest point lands exactly on zOffset; for example, with depth 0.5, z values
            // −20 and 10 become −10 and 5, minZ = −10, so they end at zOffset and zOffset + 15.
            xyz[i * 3 + 2] = xyz[i * 3 + 2] * depth - minZ + zOffset;
        }

        // The returned reference stays owned by this instance and is freed by the next rebuild or
        // by Dispose.
        reliefRef = capi.Render.UploadMultiTextureMesh(m);
        reliefKey = key;
        return reliefRef;
    }

    /// <summary>Обрезает четырёхугольники меша по одной оси; keepGreater=true оставляет часть
    /// с axis≥limit, иначе — с axis≤limit. Вершины за границей сдвигаются к соседней вершине.</summary>
    static void Clip(MeshData m, int axis, float limit, bool keepGreater)
    {
        var verts = m.VerticesCount;
        // Faces are assumed to be four vertices each; any other count leaves the mesh unclipped.
        if (verts % 4 != 0) return;
        var xyz = m.xyz;
        var uv = m.Uv;
        // p and q hold this quad's original positions and UVs, so every moved vertex interpolates
        // from unmodified values.
        var p = new float[12];
        var q = new float[8];
        var keep = new bool[4];

        for (var f = 0; f < verts; f += 4)
        {
            var kept = 0;
            for (var i = 0; i < 4; i++)
            {
                var v = xyz[(f + i) * 3 + axis];
                keep[i] = keepGreater ? v >= limit : v <= limit;
                if (keep[i]) kept++;
                for (var k = 0; k < 3; k++) p[i * 3 + k] = xyz[(f + i) * 3 + k];
                if (uv is not null) { q[i * 2] = uv[(f + i) * 2]; q[i * 2 + 1] = uv[(f + i) * 2 + 1]; }
            }

            if (kept == 4) continue;
            // A quad with no vertex on the kept side collapses to its first vertex, giving zero
            // area without changing the vertex count.
            if (kept == 0) // четырёхугольник целиком снаружи — свернуть в точку
            {
                for (var i = 1; i < 4; i++)
                {
                    for (var k = 0; k < 3; k++) xyz[(f + i) * 3 + k] = p[k];
                    if (uv is not null) { uv[(f + i) * 2] = q[0]; uv[(f + i) * 2 + 1] = q[1]; }
                }
                continue;
            }

            // Each outside vertex slides toward a kept vertex until it reaches the limit, so the
            // quad shrinks but keeps its four vertices.
            for (var i = 0; i < 4; i++)
            {
                if (keep[i]) continue;
                var vNext = (i + 1) % 4; // следующий CCW
                var vPrev = (i + 3) % 4; // предыдущий CCW (CW)
                var vOpp = (i + 2) % 4;
                int target;
                // When both neighbours are kept, the one farther along the axis is picked, which
                // moves the vertex along the longer edge.
                if (keep[vNext] && keep[vPrev])
                {
                    // оба соседа остаются: выбрать тот, что дальше по оси
                    var d1 = Math.Abs(p[vNext * 3 + axis] - p[i * 3 + axis]);
                    var d2 = Math.Abs(p[vPrev * 3 + axis] - p[i * 3 + axis]);
                    target = d1 >= d2 ? vNext : vPrev;
                }
                else if (keep[vNext]) target = vNext;
                else if (keep[vPrev]) target = vPrev;
                else target = vOpp;
                var dOther = p[target * 3 + axis] - p[i * 3 + axis];
                // t is the fraction of the way to the chosen vertex; for example, limit −41.5, the
                // vertex at −60 and the target at −20 give t = 18.5 / 40 = 0.4625, which lands on
                // −41.5; a near-zero gap uses t = 1 and snaps to the target.
                var t = Math.Abs(dOther) < 1e-6f ? 1 : (limit - p[i * 3 + axis]) / dOther;
                // Clamping keeps the vertex between its old position and the target vertex.
                t = Math.Clamp(t, 0f, 1f);
                for (var k = 0; k < 3; k++) xyz[(f + i) * 3 + k] = p[i * 3 + k] + t * (p[target * 3 + k] - p[i * 3 + k]);
                if (uv is not null)
                {
                    // UVs follow the same t, so the texture is cut at the edge instead of
                    // stretched.
                    uv[(f + i) * 2] = q[i * 2] + t * (q[target * 2] - q[i * 2]);
                    uv[(f + i) * 2 + 1] = q[i * 2 + 1] + t * (q[target * 2 + 1] - q[i * 2 + 1]);
                }
            }
        }
    }

    public void Dispose()
    {
        // Safe to call more than once: each reference is nulled after disposal, and the atlas
        // space is freed only while skinSubId is not −1.
        GuiRef?.Dispose();
        GuiRef = null;
        reliefRef?.Dispose();
        reliefRef = null;
        if (skinSubId >= 0)
        {
            // Frees the skin copy allocated by ComposeSkin; an instance whose build failed before
            // that point holds none.
            capi.EntityTextureAtlas.FreeTextureSpace(skinSubId);
            skinSubId = -1;
        }
    }

    /// <summary>Источник позиций текстур для тесселятора: скин игрока, текстуры частей,
    /// текстуры рубашки и текстуры сущности; по умолчанию — скин.</summary>
    sealed class PortraitTexSource : ITexPositionSource
    {
        readonly ICoreClientAPI capi;
        readonly EntityPlayer plr;
        readonly string mainCode;
        readonly TextureAtlasPosition skin;
        readonly Dictionary<string, TextureAtlasPosition> parts;
        readonly Dictionary<string, CompositeTexture> gear;

        public PortraitTexSource(ICoreClientAPI capi, EntityPlayer plr, string mainCode, TextureAtlasPosition skin,
            Dictionary<string, TextureAtlasPosition> parts, Dictionary<string, CompositeTexture> gear)
        {
            this.capi = capi;
            this.plr = plr;
            this.mainCode = mainCode;
            this.skin = skin;
            this.parts = parts;
            this.gear = gear;
        }

        /// <summary>
        /// All positions returned come from the entity atlas, including gear textures, so the
        /// tesselator uses that atlas's size.
        /// </summary>
        public Size2i AtlasSize => capi.EntityTextureAtlas.Size;
        public TextureAtlasPosition this[string code]
        {
            get
            {
                // Lookup order: null or the main skin code, also under the "skinpart-" prefix,
                // gives the composed skin, then part tiles, then baked gear, then the entity's own
                // textures, and finally the skin again.
                if (code is null)
                    return skin;
                if (code == mainCode || code == "skinpart-" + mainCode)
                    return skin;
                if (parts.TryGetValue(code, out var p))
                    return p;
                // Gear textures count only once baked; unbaked entries fall through to the later
                // lookups.
                if (gear.TryGetValue(code, out var t) && t.Baked is not null)
                    return capi.EntityTextureAtlas.Positions[t.Baked.TextureSubId];
                // Any code still unknown maps to the composed skin instead of failing, so a
                // missing texture never breaks tesselation.
                return plr.Properties.Client.Textures.TryGetValue(code, out var baked) && baked.Baked is not null
                    ? capi.EntityTextureAtlas.Positions[baked.Baked.TextureSubId]
                    : skin;
            }
        }
    }
}
