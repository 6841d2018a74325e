/*
 * Builds the dialog where a player fills in a blank wanted poster and picks the portrait's looks,
 * then sends the result through WantedClient. Every input writes into one shared WantedData, while
 * the text controllers hold the raw typed text. Changes that alter what the layout shows call
 * poke.Fire, so that Live rebuilds the body through BuildBody. Picking a skin part rebuilds the
 * Portrait, and OnRenderGUI draws it each frame into the screen rectangle of the widget tagged by
 * portraitKey, turned by the yaw that dragging sets. OnDone re-reads every field and sends only
 * when a name is given and an unfilled poster is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Core;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ElbeVan.Wanted;

// ============================================================================
//                  Окно оформления объявления
// ============================================================================

/// <summary>
/// Окно заполнения листка розыска: имя, преступление, награда и внешность портрета.
/// </summary>
public class GuiDialogWantedEditor : LhDialog
{
    #region Стартовое

    private readonly WantedClient wc;
    private readonly EntityBehaviorExtraSkinnable? skin;
    /// <summary>
    /// The single record every input writes into; the portrait, the layout and OnDone all read
    /// their values back from it.
    /// </summary>
    private readonly WantedData data = new();

    private readonly TextEditingController name = new("");
    private readonly TextEditingController crime = new("");
    private readonly TextEditingController alive = new("0");
    private readonly TextEditingController dead = new("0");

    private readonly GlobalKey portraitKey = new();
    private readonly Poke poke = new();
    /// <summary>
    /// Owned by this dialog: RebuildPortrait disposes and replaces it, and closing disposes it and
    /// leaves it null.
    /// </summary>
    private Portrait? portrait;
    /// <summary>
    /// Drag state: lastX is the pointer X of the previous pan event, so each update turns the
    /// portrait by that step's movement only.
    /// </summary>
    private bool dragging;
    private float lastX;

    public override string DialogCode => "lhcoins-wanted-editor";
    public override bool PrefersUngrabbedMouse => true;
    public override float ZSize => (float)GuiElement.scaled(280);

    public GuiDialogWantedEditor(ICoreClientAPI capi, WantedClient wc) : base(capi)
    {
        this.wc = wc;
        skin = capi.World.Player.Entity.GetBehavior<EntityBehaviorExtraSkinnable>();

        // Starts from the player's own skin parts; the loop then stores, for each editable part,
        // what Portrait.Selected returns and leaves the entry as is when that is null. Without the
        // skinnable behaviour the loop runs over an empty set.
        data.Parts = Portrait.PlayerParts(skin);
        foreach (var part in skin?.AvailableSkinParts.Where(Portrait.IsEditable) ?? [])
        {
            var cur = Portrait.Selected(part, data.Parts);
            if (cur != null) data.Parts[part.Code] = cur;
        }
        data.By = capi.World.Player.PlayerName;
        // The portrait exists from construction on, so the first frame can already draw it.
        RebuildPortrait();
    }

    #endregion

    #region Окно

    protected override string Title =>
        Lang.Get("lhcoins:wanted-editor-title");

    protected override Widget Body() => new Live(BuildBody, 250, poke);
    /// <summary>
    /// Null, blank or non-numeric text gives 0, and anything else is clamped to 0..1 000 000; for
    /// example "2500000" becomes 1000000 and "-5" becomes 0.
    /// </summary>
    private static int ParseInt(string? s) =>
        !int.TryParse((s ?? "").Trim(), out var value) ? 0 : Math.Clamp(value, 0, WantedData.MaxReward);

    /// <summary>
    /// Поле ввода с ограничением длины; для чисел оставляет только цифры.
    /// </summary>
    private static Widget Field(TextEditingController c, int max, float width, bool digits, Action<string> changed)
    {
        // The filter runs on every change: in a digit field "12a3" becomes "123", and then the
        // text is cut to max characters. The controller is rewritten only when filtering changed
        // the text, and the callback always gets the filtered value.
        var input = new TextField(c, null,
            onChanged: t =>
            {
                var s = t ?? "";
                if (digits) s = new string(s.Where(char.IsDigit).ToArray());
                if (s.Length > max) s = s[..max];
                if (s != t) c.Text = s;
                changed?.Invoke(s);
            });

        return new SizedBox(width, null, input);
    }

    /// <summary>
    /// One amount field (at most 7 digits, so values above 1 000 000 are clamped by ParseInt)
    /// followed by one plate per coin in WantedData.Coins. The selected coin is read once, when the
    /// row is built, so a tap has to poke a rebuild to move the highlight.
    /// </summary>
    private Widget CoinRow(bool isAlive)
    {
        var current = isAlive ? data.AliveCoin : data.DeadCoin;

        var cells = new List<Widget>
        {
            Field(isAlive ? alive : dead, 7, 110, true, v =>
            {
                // Amount edits change no layout, so unlike the coin taps they do not poke a
                // rebuild.
                if (isAlive) data.Alive = ParseInt(v); else data.Dead = ParseInt(v);
            }),
        };

        foreach (var coin in WantedData.Coins)
        {
            var on = coin == current;

            // The icon is the item lhcoins:coin-<coin>; when the game has no such item, the plate
            // shows the coin's first letter in upper case instead.
            Widget icon = capi.World.GetItem(new AssetLocation("lhcoins", "coin-" + coin)) is { } item
                ? new ItemStackDisplay(new ItemStack(item), 26, 26, 48, true)
                // нет предмета — первая буква
                : new Text(coin[..1].ToUpperInvariant(), T.Plate(14));

            // The key includes "-on" only for the selected coin, so selecting a coin gives its
            // plate a different key from before.
            cells.Add(new Plate(
                null,
                () =>
                {
                    if (isAlive) data.AliveCoin = coin; else data.DeadCoin = coin;
                    Sfx.Toggle();
                    poke.Fire();
                },
                true,
                null,
                WantedData.CoinName(coin),
                44, 36, 15,
                on,
                icon,
                key: new ValueKey<string>((isAlive ? "a-" : "d-") + coin + (on ? "-on" : ""))));

            // выбранная монета — в лунке
            cells[^1] = on
                ? new Surface(LHCore.Ui.Looks.Well, new Padding(EdgeInsets.All(2), cells[^1]))
                : new Padding(EdgeInsets.All(2), cells[^1]);
        }

        return new Row(6, crossAlign: CrossAxisAlignment.Center, children: cells);
    }

    /// <summary>
    /// Builds a heading such as "&lt;alive label&gt;: &lt;coin name&gt;" at build time, so it
    /// follows the coin picked last.
    /// </summary>
    private string RewardLabel(bool isAlive)
    {
        var current = isAlive ? data.AliveCoin : data.DeadCoin;

        return Lang.Get(isAlive ? "lhcoins:wanted-field-alive" : "lhcoins:wanted-field-dead")
               + ": " + WantedData.CoinName(current);
    }

    private Widget Fields()
    {
        // Evaluated on every rebuild; the name callback pokes one, so the warning disappears as
        // soon as the trimmed name is non-empty.
        var nameEmpty = (name.Text ?? "").Trim().Length == 0;

        return new SizedBox(290, null, W.Col(6,
            JUi.Section(Lang.Get("lhcoins:wanted-field-name"), 290),
            Field(name, WantedData.MaxName, 290, false, v =>
            {
                data.Name = v;
                poke.Fire();
            }),
            nameEmpty ? W.Txt(Lang.Get("lhcoins:wanted-error-noname"), T.Body(14, Pal.Danger)) : null,

            W.Gap(4),
            JUi.Section(Lang.Get("lhcoins:wanted-field-crime"), 290),
            Field(crime, WantedData.MaxCrime, 290, false, v =>
            {
                data.Crime = v;
                poke.Fire();
            }),
            new SizedBox(290, null,
                W.Txt((crime.Text?.Length ?? 0) + " / " + WantedData.MaxCrime, T.Right(T.Body(14, Pal.Muted)))),

            JUi.Section(RewardLabel(true), 290),
            CoinRow(true),
            W.Gap(4),

            JUi.Section(RewardLabel(false), 290),
            CoinRow(false),

            W.Gap(4),
            JUi.Section(Lang.Get("lhcoins:wanted-field-by"), 290),
            W.Txt(data.By, T.Body(16))));
    }

    /// <summary>
    /// Lays out the paper frame whose screen rectangle, found through portraitKey, is where
    /// OnRenderGUI draws the 3D portrait. Horizontal drags turn the portrait, and 80 pixels of
    /// movement change Yaw by 1.
    /// </summary>
    private Widget PortraitZone()
    {
        var area = new PixelNine(Kit.Tex("paper"), Kit.NoSlice, null, 2, null, true, 230, 278, portraitKey);

        return W.Col(6,
            JUi.Section(Lang.Get("elbevan:ui-wanted-portrait"), 238),
            W.Tip(new MouseRegion(new GestureDetector(
                child: W.Well(area, 4),

                onPanStart: p => { dragging = true; lastX = p.X; },
                onPanUpdate: p =>
                {
                    if (dragging)
                    {
                        // For example, a move of 40 px to the right subtracts 0.5 from Yaw. No
                        // rebuild is needed, because the portrait is redrawn every frame with
                        // data.Yaw.
                        data.Yaw -= (p.X - lastX) / 80f;
                        lastX = p.X;
                    }
                },
                onPanEnd: _ => dragging = false,
                onPanCancel: _ => dragging = false), cursor: MouseCursor.LinkSelect),
                Lang.Get("lhcoins:wanted-portrait-hint")));
    }

    /// <summary>
    /// Lists each editable skin part that has variants: texture parts that do not ask for a
    /// dropdown get colour swatches, and every other part gets a dropdown. Both write the choice
    /// into data.Parts, rebuild the portrait and poke the layout. Without the skin behaviour the
    /// column is empty.
    /// </summary>
    private Widget Looks()
    {
        var look = new List<Widget>();
        if (skin == null) return W.Col(0);

        foreach (var part in skin.AvailableSkinParts)
        {
            if (!Portrait.IsEditable(part)) continue;
            var code = part.Code;

            var variants = Portrait.Variants(part);
            if (variants.Length == 0) continue;

            // cur is null when nothing is stored for the part; then no swatch is highlighted and
            // the dropdown shows the first variant.
            var cur = data.Parts.TryGetValue(code, out var c) ? c : null;

            look.Add(W.Caps(Lang.Get("skinpart-" + code)));

            // цвета — полосой образцов, не выпадающим списком
            if (part.Type == EnumSkinnableType.Texture && !part.UseDropDown)
            {
                var swatches = new List<Widget>();

                foreach (var v in variants)
                {
                    // The colour is split into RGBA doubles, and the swatch forces alpha to 1 so
                    // every sample is opaque.
                    var rgba = ColorUtil.ToRGBADoubles(v.Color);
                    var on = v.Code == cur;

                    swatches.Add(W.Tip(new MouseRegion(new GestureDetector(
                        child: new Surface(
                            on ? LHCore.Ui.Looks.Selected : LHCore.Ui.Looks.Well,
                            new Padding(EdgeInsets.All(on ? 5 : 4),
                                new Container(new BoxStyle
                                {
                                    Color = new Vector4((float)rgba[0], (float)rgba[1], (float)rgba[2], 1f),
                                })),
                            width: 26, height: 26),
                        onTap: _ =>
                        {
                            data.Parts[code] = v.Code;
                            Sfx.Toggle();
                            // The model is rebuilt before the poke, so the new looks appear on the
                            // next frame.
                            RebuildPortrait();
                            poke.Fire();
                        }), cursor: MouseCursor.LinkSelect),
                        Lang.Get("color-" + v.Code)));
                }

                look.Add(new SizedBox(220, null,
                    new Wrap(spacing: 4, runSpacing: 4, children: swatches)));
            }
            else
            {
                // остальное — выпадающим списком
                var items = variants
                    .Select(v => new DropdownItem<string>
                    {
                        Value = v.Code,
                        Label = Lang.Get("skinpart-" + code + "-" + v.Code),
                    })
                    .ToList();

                look.Add(new Dropdown<string>(cur ?? variants[0].Code, items,
                    val =>
                    {
                        data.Parts[code] = val;
                        Sfx.Toggle();
                        RebuildPortrait();
                        poke.Fire();
                    }, width: 220));
            }

            look.Add(W.Gap(4));
        }

        return W.Col(6,
            JUi.Section(Lang.Get("elbevan:ui-wanted-looks"), 248),
            new ScrollWell(new Padding(EdgeInsets.All(6), new Column(4, crossAlign: CrossAxisAlignment.Start, children: look)),
                height: 240, maxHeight: 360));
    }

    /// <summary>
    /// Live calls this on every poke; the name is re-read here so that the hold-to-confirm button
    /// stays disabled while the trimmed name is empty.
    /// </summary>
    private Widget BuildBody()
    {
        var nameEmpty = (name.Text ?? "").Trim().Length == 0;

        return W.Col(14,
            W.RowTop(24, Fields(), PortraitZone(), Looks()),
            W.Rule(824),
            new SizedBox(824, null, new Row(12, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Max,
                children:
                [
                    new Plate(Lang.Get("lhcoins:wanted-cancel"), () => TryClose(), width: 120, height: 34, radius: 15),
                    new Spacer(),
                    new HoldPlate(Lang.Get("lhcoins:wanted-done"), OnDone,
                        !nameEmpty, Lang.Get("lhcoins:wanted-error-noname"),
                        Lang.Get("lhcore:ui-hold-hint"), 180, 900),
                ])));
    }

    #endregion

    #region Портрет

    /// <summary>
    /// Disposes the old model before building the new one from data.Parts, so only one portrait is
    /// held at a time.
    /// </summary>
    private void RebuildPortrait()
    {
        portrait?.Dispose();
        portrait = Portrait.Build(capi, data.Parts);
    }

    // --- готово ---
    private void OnDone()
    {
        // Values are taken again from the controllers instead of relying on the change callbacks,
        // and Sanitize runs before the empty-name check, so the check sees the sanitized name.
        data.Name = name.Text ?? "";
        data.Crime = crime.Text ?? "";
        data.Alive = ParseInt(alive.Text);
        data.Dead = ParseInt(dead.Text);
        data.By = capi.World.Player.PlayerName;
        data.Sanitize();

        if (data.Name.Length == 0)
        {
            Sfx.Deny();
            poke.Fire();
            return;
        }

        // The held item must be a wanted poster that is not yet filled; otherwise a notice is
        // shown and the dialog stays open with its input.
        var active = capi.World.Player.InventoryManager.ActiveHotbarSlot;
        var holdsBlankPoster = active?.Itemstack?.Collectible is ItemWantedPoster && !WantedData.IsFilled(active.Itemstack);
        if (!holdsBlankPoster)
        {
            // Держите пустой лист в руке.
            LHNotice.Show(capi, "noposter", Lang.Get("lhcoins:wanted-error-noposter"));
            return;
        }

        // Closing after the send also disposes the portrait through OnGuiClosed.
        Sfx.Write();
        wc.Send(data);
        TryClose();
    }

    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);

        // Drawn after the base GUI so the model lies over the frame; skipped when there is no
        // portrait or the tagged widget has no screen rectangle.
        if (portrait == null || !ScreenRect(portraitKey, out double x, out double y, out double w, out double h))
            return;

        // A failure to bind the active shader is ignored and drawing goes on.
        try { capi.Render.CurrentActiveShader?.Use(); } catch { /* нет шейдера — рисуем как есть */ }

        capi.Render.GlPushMatrix();
        // The Z shift of 150 applies only while focused, and it sits between push and pop so it
        // does not carry over to later drawing.
        if (focused) capi.Render.GlTranslate(0, 0, 150);

        portrait.RenderGuiPx(x, y, w, h, data.Yaw);

        capi.Render.GlPopMatrix();
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        portrait?.Dispose();
        portrait = null;
    }

    #endregion
}
