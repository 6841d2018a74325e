/*
 * Draws the whole wanted poster with Cairo onto any context, so the wall texture, the held item
 * and the viewer share one layout. Every coordinate is in poster units and is multiplied by k to
 * get pixels. Paint draws from the top down: paper, pins, title and portrait frame, then name,
 * crime, rewards and author. Each text block adds the height it used to a running y. RenderTexture
 * paints onto a new surface and uploads it into a texture the caller owns. The paper image is
 * loaded on first paint and kept in a static field until DisposeCache clears it.
 */
using System;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace ElbeVan.Wanted;

/// <summary>Рисует постер одним кодом на Cairo: на столбе, в ладони и во вьюере — одинаково.
/// Постер 360×540 единиц интерфейса; k задаёт число пикселей на единицу.</summary>
public static class PosterPainter
{
    /// <summary>
    /// Poster size in poster units; at RenderTexture's default k of 2 the texture is 720×1080
    /// pixels.
    /// </summary>
    public const int W = 360, H = 540;
    /// <summary>Рамка под портрет на бумаге.</summary>
    public const int FrameX = 88, FrameY = 78, FrameW = 184, FrameH = 222;

    /// <summary>
    /// RGBA in Cairo's 0..1 range; Font clones these arrays, so no font ever holds them directly.
    /// </summary>
    private static readonly double[] Ink = { 52 / 255.0, 36 / 255.0, 24 / 255.0, 1 };
    private static readonly double[] Blood = { 110 / 255.0, 30 / 255.0, 24 / 255.0, 1 };

    /// <summary>Текстура бумаги; хранится до DisposeCache.</summary>
    private static ImageSurface paper;

    /// <summary>
    /// WantedClient.Dispose calls this; the next Paint loads the image again.
    /// </summary>
    public static void DisposeCache()
    {
        paper?.Dispose();
        paper = null;
    }

    /// <summary>Рисует постер в точке ox/oy в системе, где 1 единица = 1 единица интерфейса; k — масштаб отрисовки.</summary>
    public static void Paint(ICoreClientAPI capi, Context ctx, double ox, double oy, double k, WantedData d)
    {
        // Pairs with the Restore at the end, so the translation, colours and line widths don't
        // leak to the caller; ox and oy are applied as given, not multiplied by k.
        ctx.Save();
        ctx.Translate(ox, oy);

        if (paper == null)
        {
            // A failed load is logged and paper stays null, so the flat fill below is used and the
            // load is retried on every later Paint.
            try
            {
                paper = GuiElement.getImageSurfaceFromAsset(capi, new AssetLocation("lhcoins", "gui/wantedpaper.png"), 255);
            }
            catch (Exception e)
            {
                capi.Logger.Warning("[elbevan] нет текстуры бумаги: {0}", e.Message);
            }
        }

        // Бумага растягивается на весь постер.
        if (paper != null)
        {
            ctx.Save();
            // Maps the image's own pixel size onto W*k by H*k; e.g. a 512×768 image at k=2 gets
            // factor 720/512 = 1080/768 = 1.40625 on both axes.
            ctx.Scale(k * W / paper.Width, k * H / paper.Height);
            ctx.SetSourceSurface(paper, 0, 0);
            ctx.Paint();
            ctx.Restore();
        }
        else
        {
            ctx.SetSourceRGB(214 / 255.0, 194 / 255.0, 146 / 255.0);
            ctx.Rectangle(0, 0, W * k, H * k);
            ctx.Fill();
        }

        // Pin centres in poster units; each pin is a 4-unit disc with a smaller disc drawn
        // slightly up and left over it.
        double[][] pins = { new double[] { 18, 16 }, new double[] { 342, 16 } };
        foreach (double[] p in pins)
        {
            ctx.SetSourceRGB(70 / 255.0, 66 / 255.0, 62 / 255.0);
            ctx.Arc(p[0] * k, p[1] * k, 4 * k, 0, 2 * Math.PI);
            ctx.Fill();
            ctx.SetSourceRGB(140 / 255.0, 136 / 255.0, 130 / 255.0);
            ctx.Arc((p[0] - 1) * k, (p[1] - 1) * k, 1.6 * k, 0, 2 * Math.PI);
            ctx.Fill();
        }

        CenterLine(ctx, Lang.Get("lhcoins:wanted-title"), Font(29 * k, true, Ink), W / 2.0 * k, 22 * k, (W - 40) * k);
        Line(ctx, 40 * k, 66 * k, (W - 40) * k, 66 * k, 2 * k);

        // Фон и двойная рамка под портрет.
        ctx.SetSourceRGB(196 / 255.0, 176 / 255.0, 130 / 255.0);
        ctx.Rectangle(FrameX * k, FrameY * k, FrameW * k, FrameH * k);
        ctx.Fill();
        ctx.SetSourceRGBA(Ink[0], Ink[1], Ink[2], 1);
        ctx.LineWidth = 3 * k;
        // Strokes are centred on the path, so the 3-unit line at 2.5 units out covers 1 to 4 units
        // outside the frame and the 1-unit line at 7.5 out covers 7 to 8.
        ctx.Rectangle((FrameX - 2.5) * k, (FrameY - 2.5) * k, (FrameW + 5) * k, (FrameH + 5) * k);
        ctx.Stroke();
        ctx.LineWidth = 1 * k;
        ctx.Rectangle((FrameX - 7.5) * k, (FrameY - 7.5) * k, (FrameW + 15) * k, (FrameH + 15) * k);
        ctx.Stroke();

        // From here y is a pixel cursor: each block draws at y, then adds its height plus a gap.
        double y = 314 * k;
        string name = string.IsNullOrWhiteSpace(d.Name) ? Lang.Get("lhcoins:wanted-noname") : d.Name;
        y += CenterLine(ctx, name.ToUpper(), Font(24 * k, true, Ink), W / 2.0 * k, y, (W - 40) * k) + 6 * k;

        if (!string.IsNullOrWhiteSpace(d.Crime))
        {
            var f = Font(15 * k, false, Ink);
            var tdu = new TextDrawUtil();
            // Crime wraps inside 300 units starting 30 units in; the returned height moves y below
            // all wrapped lines.
            y += tdu.AutobreakAndDrawMultilineTextAt(ctx, f, d.Crime, 30 * k, y, (W - 60) * k, EnumTextOrientation.Center);
        }

        // The rule and heading appear only if at least one bounty is positive; a zero bounty hides
        // its own line.
        if (d.Alive > 0 || d.Dead > 0)
        {
            y += 6 * k;
            Line(ctx, 70 * k, y, (W - 70) * k, y, 1 * k);
            y += 8 * k;
            y += CenterLine(ctx, Lang.Get("lhcoins:wanted-reward"), Font(17 * k, true, Ink), W / 2.0 * k, y, (W - 40) * k) + 4 * k;
            if (d.Alive > 0)
            {
                y += CenterLine(ctx, Lang.Get("lhcoins:wanted-alive", WantedData.Amount(d.Alive, d.AliveCoin)), Font(18 * k, true, Ink), W / 2.0 * k, y, (W - 40) * k) + 4 * k;
            }

            if (d.Dead > 0)
            {
                y += CenterLine(ctx, Lang.Get("lhcoins:wanted-dead", WantedData.Amount(d.Dead, d.DeadCoin)), Font(18 * k, true, Blood), W / 2.0 * k, y, (W - 40) * k) + 4 * k;
            }
        }

        if (!string.IsNullOrWhiteSpace(d.By))
        {
            // The author sits at 500 units or just under the content, whichever is lower.
            double by = Math.Max(y + 6 * k, 500 * k);
            CenterLine(ctx, d.By, Font(13 * k, false, Ink), W / 2.0 * k, by, (W - 40) * k);
        }

        ctx.Restore();
    }

    private static string LowerFirst(string s)
    {
        if (string.IsNullOrEmpty(s) || s.Length < 2)
        {
            return s;
        }
        // Только обычное слово с заглавной; сокращения и имена со второй заглавной трогать нельзя.
        return char.IsUpper(s[0]) && char.IsLower(s[1])
            ? char.ToLower(s[0]) + s.Substring(1)
            : s;
    }

    private static CairoFont Font(double px, bool bold, double[] color)
    {
        // The size is divided by RuntimeEnv.GUIScale, floored at 0.01 so a zero scale can't divide
        // by zero.
        var f = new CairoFont(px / Math.Max(0.01, RuntimeEnv.GUIScale), GuiStyle.DecorativeFontName, (double[])color.Clone());
        if (bold)
        {
            f.WithWeight(FontWeight.Bold);
        }

        return f;
    }

    /// <summary>
    /// Draws one line centred on cx with its top at top and returns the font's line height in
    /// pixels. While the text is wider than maxW, the font shrinks by 8% per step; e.g. a 400-pixel
    /// line with maxW 320 needs three steps (about 368, 339, 311), if width scales with size.
    /// </summary>
    private static double CenterLine(Context ctx, string text, CairoFont font, double cx, double top, double maxW)
    {
        font.SetupContext(ctx);
        TextExtents te = ctx.TextExtents(text);
        // Длинное имя ужимается до полей, иначе край выходит на бумагу.
        int guard = 0;
        // After 20 shrinks (0.92^20 ≈ 0.19 of the size) the text is drawn even if it is still too
        // wide.
        while (te.Width > maxW && guard++ < 20)
        {
            // This changes the font object passed in; Font makes a new one for every call, so the
            // smaller size doesn't carry over.
            font.UnscaledFontsize *= 0.92;
            font.SetupContext(ctx);
            te = ctx.TextExtents(text);
        }

        FontExtents fe = ctx.FontExtents;
        // Subtracting XBearing centres the visible glyphs rather than the origin; adding Ascent
        // turns the top edge into Cairo's baseline.
        ctx.MoveTo(cx - te.Width / 2 - te.XBearing, top + fe.Ascent);
        ctx.ShowText(text);
        // Returns the font height rather than the text extents, so every line advances y by the
        // same amount whatever its letters.
        return fe.Height;
    }

    private static void Line(Context ctx, double x0, double y0, double x1, double y1, double w)
    {
        ctx.SetSourceRGBA(Ink[0], Ink[1], Ink[2], 1);
        ctx.LineWidth = w;
        ctx.MoveTo(x0, y0);
        ctx.LineTo(x1, y1);
        ctx.Stroke();
    }

    /// <summary>Рисует постер в текстуру; при первом вызове создаёт её.</summary>
    public static void RenderTexture(ICoreClientAPI capi, WantedData d, ref LoadedTexture tex, double k = 2)
    {
        int tw = (int)(W * k), th = (int)(H * k);
        // The surface and context are disposed on return, after the upload below.
        using var surf = new ImageSurface(Format.Argb32, tw, th);
        using var ctx = new Context(surf);
        Paint(capi, ctx, 0, 0, k, d);
        // tex is passed by ref: it is created once here and reused by later calls.
        if (tex == null)
        {
            tex = new LoadedTexture(capi);
        }

        capi.Gui.LoadOrUpdateCairoTexture(surf, true, ref tex);
    }
}
