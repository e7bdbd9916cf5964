/*
 * Keeps a bottom bar in which one non-interactive Painter child draws everything behind the real
 * controls: two combo boxes and a start button. The Total, File and OnlineState setters and
 * SetStatus only store values and invalidate the Painter. The Painter's Render then calls back
 * into Paint, which draws the status text, the hint with an optional dot, the two progress bars
 * and their percentages. ArrangeOverride computes the bar rectangles that Paint reads, so the bars
 * only appear after a layout pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MuLauncher.Core;

namespace MuLauncher.App.Views;

/// <summary>Server / language pickers, the TOTAL / FILE bars, the status line, and the play button.</summary>
public class BottomView : Panel
{
    /// <summary>
    /// Public so outside code can reach these controls; this view only styles and places them.
    /// </summary>
    public readonly ComboBox CmbServer = new();
    public readonly ComboBox CmbLang = new();
    public readonly Button BtnStart = new();

    private readonly Config _cfg;
    private readonly Painter _paint;
    private TextBlock _startText;

    private double _total, _file;
    private string _status = "", _hint = "";
    private int _online;             // connection dot: 0 none, 1 green, 2 red
    /// <summary>
    /// Set by ArrangeOverride and read by Paint; they stay empty Rects until the first arrange, and
    /// Bar skips zero-width rects.
    /// </summary>
    private Rect _barTotal, _barFile;

    /// <summary>Indicator next to the status hint (0 = none, 1 = green dot, 2 = red dot).</summary>
    public int OnlineState { set { if (_online != value) { _online = value; Repaint(); } } }

    /// <summary>Whole-install progress bar, 0..1.</summary>
    public double Total { set { _total = value; Repaint(); } }
    /// <summary>Current-file progress bar, 0..1.</summary>
    public double File { set { _file = value; Repaint(); } }

    /// <summary>
    /// Invalidating the Painter rather than this panel is what re-runs Paint; the null-conditional
    /// skips the call while _paint is unset.
    /// </summary>
    private void Repaint() { _paint?.InvalidateVisual(); }

    public BottomView(Config cfg)
    {
        _cfg = cfg;
        Background = Skin.B(cfg.ColBottom);
        // Added before the other children so it renders underneath them.
        _paint = new Painter(this);
        Children.Add(_paint);

        CmbServer.Classes.Add("flat");
        CmbLang.Classes.Add("flat");
        BtnStart.Classes.Add("play");
        BtnStart.HorizontalContentAlignment = HorizontalAlignment.Center;
        BtnStart.VerticalContentAlignment = VerticalAlignment.Center;
        _startText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BtnStart.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
            Children = { _startText, new ChevronGlyph() },
        };
        // Must come after _startText is created, because SetStartText silently ignores a null text
        // block.
        SetStartText(Lang.T("start"));

        Children.Add(CmbServer);
        Children.Add(CmbLang);
        Children.Add(BtnStart);
    }

    public void SetStartText(string text)
    {
        if (_startText != null)
            _startText.Text = text ?? "";
    }

    public void SetStatus(string text, string hint = "")
    {
        // The comparison runs before null is normalised, so SetStatus(null) while the status is ""
        // still stores "" and repaints.
        if (_status == text && _hint == hint) return;
        _status = text ?? "";
        _hint = hint ?? "";
        Repaint();
    }

    protected override Size ArrangeOverride(Size size)
    {
        double w = size.Width, h = size.Height;
        _paint.Arrange(new Rect(0, 0, w, h));
        // Bars take 42% of the width but never less than 140. With w = 800: barLen 336, pickerX
        // 422, pickerW min(140, max(96, 178)) = 140, startW min(168, max(120, 198)) = 168, and the
        // button starts at 608.
        double barLen = Math.Max(140, w * 0.42);
        _barTotal = new Rect(24, 46, barLen, 6);
        _barFile = new Rect(24, 72, barLen, 6);

        // The 62 px gap holds the percentage labels, which Paint draws 10 px past each bar in a 46
        // px box.
        double pickerX = 24 + barLen + 62;
        double pickerW = Math.Min(140, Math.Max(96, w - pickerX - 200));
        CmbServer.Arrange(new Rect(pickerX, 38, pickerW, 26));
        CmbLang.Arrange(new Rect(pickerX, 68, pickerW, 26));

        // The button's width is whatever is left right of the pickers, minus a 24 px edge margin
        // and a 16 px gap, clamped to 120–168.
        double startW = Math.Min(168, Math.Max(120, (w - (pickerX + pickerW)) - 24 - 16));
        BtnStart.Arrange(new Rect(w - 24 - startW, 34, startW, 52));
        return size;
    }

    /// <summary>The trailing "›" on the play button (drawn as a glyph, not text).</summary>
    private sealed class ChevronGlyph : Control
    {
        /// <summary>
        /// Not hit-testable, so clicks on the glyph reach the button.
        /// </summary>
        public ChevronGlyph() { Width = 12; Height = 14; VerticalAlignment = VerticalAlignment.Center; IsHitTestVisible = false; }
        public override void Render(DrawingContext ctx) => Icons.Draw(ctx, "chevron", new Rect(0, 0, Width, Height), Skin.C(255, 48, 38, 6), 1.8);
    }

    /// <summary>
    /// Runs inside Painter.Render. The status and the hint share one 24 px band, with the status
    /// left-aligned and the hint right-aligned.
    /// </summary>
    private void Paint(DrawingContext ctx)
    {
        double w = Bounds.Width;
        ctx.FillRectangle(Skin.B(_cfg.ColBottom), new Rect(0, 0, w, Bounds.Height));

        Skin.Draw(ctx, _status, Skin.Normal, 10.5, Skin.C(_cfg.ColTextDark),
                  new Rect(24, 8, w - 48, 24), Skin.Align.Left);
        if (!string.IsNullOrEmpty(_hint))
        {
            // A dot shows for state 1 or 2; the hint then uses the semibold font at 9.5 and takes
            // green or red, otherwise it is grey at 8.5.
            bool live = _online != 0;
            var f = live ? Skin.Semi : Skin.Normal;
            double size = live ? 9.5 : 8.5;
            Color col = _online == 1 ? Skin.C(255, 28, 170, 84) : _online == 2 ? Skin.C(255, 206, 62, 62) : Skin.C(255, 140, 146, 160);
            var hb = new Rect(24, 8, w - 48, 24);
            Skin.Draw(ctx, _hint, f, size, col, hb, Skin.Align.Right);
            if (live)
            {
                double tw = Skin.Measure(_hint, f, size);
                // Measures the right-aligned hint and steps 14 px further left. The dot's 7 px
                // diameter leaves a 7 px gap before the text, and its centre sits 12.5 px down the
                // band.
                double dotX = hb.Right - tw - 14;
                ctx.DrawEllipse(new SolidColorBrush(col), null, new Point(dotX + 3.5, hb.Y + 0.5 + 12), 3.5, 3.5);
            }
        }

        Bar(ctx, _barTotal, _total, _cfg.ColBarTotal);
        Bar(ctx, _barFile, _file, _cfg.ColBarFile);

        Color dim = Skin.C(255, 128, 134, 148);
        // The labels start 10 px right of each bar and 8 px above it with a 22 px height, so the
        // text straddles the 6 px bar.
        Skin.Draw(ctx, Pct(_total), Skin.Normal, 8.5, dim, new Rect(_barTotal.Right + 10, _barTotal.Y - 8, 46, 22), Skin.Align.Left);
        Skin.Draw(ctx, Pct(_file), Skin.Normal, 8.5, dim, new Rect(_barFile.Right + 10, _barFile.Y - 8, 46, 22), Skin.Align.Left);
    }

    private void Bar(DrawingContext ctx, Rect r, double v, System.Drawing.Color colour)
    {
        if (r.Width <= 0) return;
        Skin.Round(ctx, r, r.Height / 2, Skin.C(255, 228, 232, 240));
        // Clamps v to 0..1 before scaling. For example, 0.5 on a 336 px bar fills 168 px, 1.3
        // fills all 336 px, and a negative value draws no fill. A radius of half the height makes
        // a pill shape.
        double fill = Math.Max(0, Math.Min(1, v)) * r.Width;
        if (fill > 0)
            Skin.Round(ctx, new Rect(r.X, r.Y, fill, r.Height), r.Height / 2, Skin.C(colour));
    }

    /// <summary>
    /// Math.Round defaults to round-half-to-even, so 0.456 gives "46%" but 0.125 gives "12%".
    /// </summary>
    private static string Pct(double v) => ((int)Math.Round(v * 100)) + "%";

    /// <summary>Draws the bar's background, status line and progress bars behind the controls.</summary>
    private sealed class Painter : Control
    {
        private readonly BottomView _bar;
        public Painter(BottomView bar) { _bar = bar; IsHitTestVisible = false; }
        public override void Render(DrawingContext ctx) => _bar.Paint(ctx);
    }
}
