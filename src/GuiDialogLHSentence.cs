/*
 * Shows a dialog with three stepped sliders built from Slider descriptions and sends all three
 * values to one callback. The state object keeps the current values, snaps every drag to a
 * slider's step and bounds, and rebuilds the form through SetState. Holding the confirm plate
 * passes the three values to onOk and then closes the dialog, while Cancel only closes it.
 */
using System;
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace ElbeVan
{
    /// <summary>
    /// Диалог приговора: три ламповых ползунка на одной плите, все три значения уходят
    /// в обработчик одним нажатием. Собран из готового: <see cref="JUi.Section"/>,
    /// <see cref="W.Rule"/>, <see cref="TubeSlider"/>, <see cref="AnimatedText"/>.
    /// </summary>
    public class GuiDialogLHSentence : LhDialog
    {
        /// <summary>
        /// Describes one slider and cannot be changed. The constructor repairs bad input so the
        /// rest of the dialog can rely on Min &lt;= Start &lt;= Max and Step &gt;= 1: min 5, max 2,
        /// step 0, start 9 gives Max 5, Step 1, Start 5.
        /// </summary>
        public sealed class Slider
        {
            public readonly string Prompt, Tip;
            public readonly int Min, Max, Step, Start;
            public readonly Func<int, string> Fmt;
            public Slider(string prompt, int min, int max, int step, int start, Func<int, string> fmt, string tip = null)
            {
                Prompt = prompt;
                Min = min;
                Max = Math.Max(min, max);
                Step = Math.Max(1, step);
                Start = GameMath.Clamp(start, Min, Max);
                Fmt = fmt;
                Tip = tip;
            }
        }

        private readonly string title, okText;
        private readonly Slider a, b, c;
        /// <summary>
        /// Receives the values in slider order a, b, c. It may be null, and then confirming only
        /// closes the dialog.
        /// </summary>
        private readonly Action<int, int, int> onOk;

        public override string DialogCode => "lhsentence";

        /// <summary>Курсор остаётся свободным — иначе ползунками не пошевелить.</summary>
        public override bool PrefersUngrabbedMouse => true;

        public GuiDialogLHSentence(ICoreClientAPI capi, string title, Slider a, Slider b, Slider c,
                                   string okText, Action<int, int, int> onOk)
            : base(capi)
        {
            this.title = title;
            this.a = a;
            this.b = b;
            this.c = c;
            this.okText = okText;
            this.onOk = onOk;
        }

        protected override string Title => title;
        protected override Widget Body() => new SBody(this);

        private sealed class SBody : StatefulWidget
        {
            public readonly GuiDialogLHSentence D;
            public SBody(GuiDialogLHSentence d) { D = d; }
            public override State CreateState() => new SState();
        }

        private sealed class SState : State<SBody>
        {
            /// <summary>
            /// Current values of sliders a, b and c, which Set and Row address by the index 0, 1
            /// and 2.
            /// </summary>
            private int va, vb, vc;

            public override void InitState()
            {
                base.InitState();
                va = Widget.D.a.Start;
                vb = Widget.D.b.Start;
                vc = Widget.D.c.Start;
            }

            /// <summary>Привязать позицию ручки к шагу и границам ползунка.</summary>
            private void Set(Slider s, float v, int which)
            {
                // Snaps to Min plus a whole number of steps, then clamps. With Min 1, Step 5, Max
                // 30 and v 13.2: 12.2 / 5 = 2.44, which rounds to 2, giving 11. Math.Round rounds
                // halves to even, so 2.5 steps becomes 2.
                int nv = GameMath.Clamp(s.Min + (int)Math.Round((v - s.Min) / s.Step) * s.Step, s.Min, s.Max);
                // An unchanged snapped value returns early, so dragging within one step neither
                // rebuilds the form nor repeats the tick sound.
                if (nv == (which == 0 ? va : which == 1 ? vb : vc)) return;
                SetState(() => { if (which == 0) va = nv; else if (which == 1) vb = nv; else vc = nv; });
                // The argument runs from 0.9 at Min to 1.3 at Max. Math.Max keeps a zero range
                // from dividing by zero.
                Sfx.Tick(0.9f + 0.4f * ((nv - s.Min) / (float)Math.Max(1, s.Max - s.Min)));
            }

            private Widget Row(Slider s, int value, int which, float wd)
            {
                // Each row shows the prompt, the formatted value and the slider. The slider gets
                // (Max - Min) / Step divisions by integer division, at least 1, so 0..10 with step
                // 3 gives 3. It reports raw positions to Set.
                return W.Col(6, new Widget[]
                {
                    JUi.Section(s.Prompt, wd, s.Tip),
                    new AnimatedText(s.Fmt(value), T.Display(22, Pal.Parchment), Dur.Hover, Curves.EaseOut),
                    new TubeSlider(value, s.Min, s.Max, v => Set(s, v, which), wd,
                                   Math.Max(1, (s.Max - s.Min) / s.Step)),
                });
            }

            public override Widget Build(BuildContext ctx)
            {
                var d = Widget.D;
                const float wd = 360;
                // The confirm lambda reads va, vb and vc when it fires, so it always passes the
                // latest snapped values.
                var form = W.Col(14, new Widget[]
                {
                    Row(d.a, va, 0, wd), Row(d.b, vb, 1, wd), Row(d.c, vc, 2, wd),
                    W.Rule(wd),
                    JUi.Actions(wd,
                        new Plate(Lang.Get("lhinsignia:term-cancel"), () => d.TryClose()),
                        new HoldPlate(d.okText, () => d.Ok(va, vb, vc), true, null, Lang.Get("lhcore:ui-hold-hint")) { Danger = true }),
                });
                return new SizedBox(wd, null, form);
            }
        }

        private void Ok(int va, int vb, int vc)
        {
            // The callback runs first and the dialog closes after it; a null callback is skipped.
            onOk?.Invoke(va, vb, vc);
            TryClose();
        }
    }
}
