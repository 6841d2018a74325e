/*
 * Shows a filled poster: a painted bitmap of the sheet, laid out at 360×540, with the 3D portrait
 * drawn over a fixed box on it. The bitmap is painted once at K times the layout size. The
 * portrait is taken from WantedClient under a key built from the poster's parts when the dialog
 * opens, and returned to it when the dialog closes.
 */
using System;
using Cairo;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using LHCore.Ui;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace ElbeVan.Wanted;

// ============================================================================
//                  Просмотр листка розыска
// ============================================================================

/// <summary>
/// Просмотр заполненного листка розыска: рисунок листка и портрет поверх него.
/// </summary>
public class GuiDialogWantedView : LhDialog
{
    private readonly WantedClient wc;
    private readonly WantedData data;
    private readonly string key;

    private Portrait? portrait;
    private SKBitmap? poster;
    private readonly GlobalKey posterKey = new();

    /// <summary>
    /// Pixel scale of the painted sheet: 360×540 becomes a 540×810 bitmap shown in a 360×540 box.
    /// </summary>
    private const float K = 1.5f;

    public GuiDialogWantedView(ICoreClientAPI capi, WantedClient wc, WantedData data) : base(capi)
    {
        this.wc = wc;
        this.data = data;

        key = data.PartsKey + "@view";
    }

    public override string DialogCode => "lhcoins-wanted-view";
    protected override string Title => Lang.Get("lhcoins:wanted-view-title");
    public override float ZSize => (float)GuiElement.scaled(280);

    /// <summary>Рисунок листка; строится один раз, при ошибке — null.</summary>
    private SKBitmap? Poster()
    {
        // Cached after the first success. After a failure poster stays null, so the next call
        // tries to paint again.
        if (poster != null) return poster;

        var pw = (int)(PosterPainter.W * K);
        var ph = (int)(PosterPainter.H * K);
        try
        {
            poster = CairoBitmap.Render(pw, ph, ctx =>
                PosterPainter.Paint(capi, ctx, 0, 0, K, data));
        }
        catch (Exception e)
        {
            // Only the message is logged and null is returned, so Body falls back to an empty box
            // of the same size.
            capi.Logger.Warning("[elbevan] лист розыска: {0}", e.Message);
        }

        return poster;
    }

    protected override Widget Body()
    {
        var image = Poster() is { } p
            ? new PixelImage(p, PosterPainter.W, PosterPainter.H)
            : W.Box(PosterPainter.W, PosterPainter.H);

        // The empty SizedBox at (88, 78), 184×222, draws nothing itself and only marks the screen
        // rectangle where OnRenderGUI draws the portrait.
        return new SizedBox(PosterPainter.W, PosterPainter.H, new Stack(
        [
            image,
            new Positioned(PosterPainter.FrameX, PosterPainter.FrameY, null, null, PosterPainter.FrameW, PosterPainter.FrameH, new SizedBox(key: posterKey)),
        ]));
    }

    // --- открытие ---
    public override void OnGuiOpened()
    {
        base.OnGuiOpened();

        // The null check keeps a second open from acquiring the portrait again while one is still
        // held.
        if (portrait == null)
            portrait = wc.AcquirePortrait(key, data.Parts);
    }

    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);

        if (portrait == null || !ScreenRect(posterKey, out var x, out var y, out var w, out var h)) return;

        try { capi.Render.CurrentActiveShader?.Use(); } catch { /* нет шейдера — рисуем как есть */ }

        capi.Render.GlPushMatrix();
        if (focused) capi.Render.GlTranslate(0, 0, 150);

        portrait.RenderGuiPx(x, y, w, h, data.Yaw);

        capi.Render.GlPopMatrix();
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();

        // Released only when it was acquired, so every acquire is matched by exactly one release.
        if (portrait != null)
            wc.ReleasePortrait(key);
        portrait = null;

        if (poster != null)
        {
            // The bitmap is forgotten by PixelPaint before it is disposed, and the field is
            // cleared so a later open paints it afresh.
            PixelPaint.Forget(poster);
            poster.Dispose();
            poster = null;
        }
    }
}
