/*
 * Draws the launcher's artwork panel. It paints the configured background scaled to cover the
 * control, or a dark gradient when none loads. Over that come two shading gradients, the title and
 * subtitle with a one-pixel shadow, a short divider and optional body text. It also draws minimize
 * and close buttons at the top right, tracks which one the pointer hovers, and turns presses into
 * MinimizeClicked, CloseClicked or DragStart events for the host. Button rects are recomputed from
 * the current width on each arrange and render, so hit tests follow resizes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MuLauncher.Core;

namespace MuLauncher.App.Views
{
    /// <summary>Background and campaign text.</summary>
    public class ArtView : Control
    {
        readonly Config _cfg;
        Bitmap _bg;
        /// <summary>
        /// These are copied from the config at construction; Render reads them on each pass, so a
        /// change shows on the next redraw.
        /// </summary>
        public string ArtTitle, ArtSubtitle, ArtText;
        public event Action MinimizeClicked, CloseClicked, DragStart;

        public ArtView(Config cfg)
        {
            _cfg = cfg;
            ArtTitle = cfg.ArtTitle;
            ArtSubtitle = cfg.ArtSubtitle;
            ArtText = cfg.ArtText;
            LoadBackground();
        }

        public void ReloadSkin()
        {
            // The old bitmap is kept until the new one has loaded, and it is disposed only when a
            // different instance comes back, so a reload that returns the same object leaves it
            // alive.
            Bitmap old = _bg;
            _bg = null;
            LoadBackground();
            if (old != null && old != _bg) old.Dispose();
            InvalidateVisual();
        }

        void LoadBackground()
        {
            string name = _cfg.PickBackground();
            _bg = Skin.Image(name);
            if (_bg != null) Log.Info("background: " + name);
        }

        // ---------------- window buttons ----------------
        int _hoverBtn = -1;           // -1 none, 0 min, 1 close
        Rect _min, _close;

        /// <summary>
        /// Both buttons are 26 square at y 12; on an 800-wide view, minimize spans x 728 to 754 and
        /// close spans 760 to 786, leaving 14 pixels at the right edge.
        /// </summary>
        void Layout()
        {
            double w = Bounds.Width;
            _min = new Rect(w - 72, 12, 26, 26);
            _close = new Rect(w - 40, 12, 26, 26);
        }
        protected override Size ArrangeOverride(Size size)
        {
            var r = base.ArrangeOverride(size);
            Layout();
            return r;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            Point p = e.GetPosition(this);
            int h = _min.Contains(p) ? 0 : _close.Contains(p) ? 1 : -1;
            // Redraws only when the hovered button changes, not on every move.
            if (h != _hoverBtn) { _hoverBtn = h; InvalidateVisual(); }
            base.OnPointerMoved(e);
        }
        protected override void OnPointerExited(PointerEventArgs e)
        {
            _hoverBtn = -1;
            InvalidateVisual();
            base.OnPointerExited(e);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            Point p = e.GetPosition(this);
            if (_min.Contains(p)) { Raise(MinimizeClicked); e.Handled = true; return; }
            if (_close.Contains(p)) { Raise(CloseClicked); e.Handled = true; return; }
            // Outside the buttons, only a left-button press raises DragStart; the press stays
            // unhandled and still reaches the base handler.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) Raise(DragStart);
            base.OnPointerPressed(e);
        }
        static void Raise(Action a) { if (a != null) a(); }

        // ---------------- drawing ----------------
        public override void Render(DrawingContext ctx)
        {
            double w = Bounds.Width, h = Bounds.Height;
            Rect all = new Rect(0, 0, w, h);
            Layout();

            if (_bg != null) Skin.Cover(ctx, _bg, all);
            else Skin.Gradient(ctx, all, Skin.C(255, 44, 48, 74), Skin.C(255, 22, 24, 34), true);

            // The width is kept at least 1 so that a collapsed control still gets a non-empty
            // rect.
            Skin.Gradient(ctx, new Rect(0, 0, Math.Max(1, w * 0.66), h), Skin.C(232, 16, 18, 28), Skin.C(0, 16, 18, 28), false);
            Skin.Gradient(ctx, new Rect(0, 0, w, 64), Skin.C(130, 12, 14, 22), Skin.C(0, 12, 14, 22), true);

            // Text starts at 14% of the height but never above y 46; at h 600 the title sits at
            // 84, the subtitle at 116, the divider at 158 and the body text at 170.
            double x = 38, bottom = Math.Max(46, h * 0.14);
            Color shade = Skin.C(150, 0, 0, 0);
            Skin.Draw(ctx, ArtTitle, Skin.Light, 19, shade, new Rect(x + 1, bottom + 1, w - x - 60, 34), Skin.Align.Left);
            Skin.Draw(ctx, ArtTitle, Skin.Light, 19, Skin.C(255, 236, 240, 250), new Rect(x, bottom, w - x - 60, 34), Skin.Align.Left);
            Skin.Draw(ctx, ArtSubtitle, Skin.Semi, 17, shade, new Rect(x + 1, bottom + 33, w - x - 60, 34), Skin.Align.Left);
            Skin.Draw(ctx, ArtSubtitle, Skin.Semi, 17, Colors.White, new Rect(x, bottom + 32, w - x - 60, 34), Skin.Align.Left);
            ctx.DrawLine(new Pen(Skin.B(70, 255, 255, 255)), new Point(x, bottom + 74), new Point(x + 150, bottom + 74));
            // Body text is capped at 300 wide and at the height left below it, clamped at zero.
            if (!string.IsNullOrEmpty(ArtText))
                Skin.Draw(ctx, ArtText, Skin.Normal, 10.5, Skin.C(255, 205, 212, 228),
                    new Rect(x, bottom + 86, Math.Min(300, w - x - 60), Math.Max(0, h - bottom - 100)), Skin.Align.Left, false, true);

            Button(ctx, _min, "min", _hoverBtn == 0);
            Button(ctx, _close, "close", _hoverBtn == 1);
        }

        void Button(DrawingContext ctx, Rect r, string icon, bool hover)
        {
            if (hover) Skin.Round(ctx, r, 4, Skin.C(60, 255, 255, 255));
            Icons.Draw(ctx, icon, r, hover ? Colors.White : Skin.C(255, 225, 230, 240), 1.7);
        }
    }
}
