/*
 * Draws the sidebar by hand. Layout computes one rectangle per nav entry and a bottom panel that
 * shows either a banner image or a Discord card, based on Bounds and Config. Render paints from
 * those rectangles, and the pointer handlers hit-test against the same ones, sharing the _hover
 * and _hoverDiscord state. Layout runs on every arrange, on ReloadSkin, and from Render whenever
 * the rectangle count differs from Nav. A click raises ItemClicked with the hovered NavItem or
 * DiscordClicked.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MuLauncher.Core;

namespace MuLauncher.App.Views
{
    public class SidebarView : Control
    {
        private static readonly Color DiscordBlue = Skin.C(255, 88, 101, 242);
        private readonly Config _cfg;
        private Bitmap _logo;
        private Bitmap _banner;
        /// <summary>
        /// Holds one rectangle per Nav entry, in the same order; Layout rebuilds it.
        /// </summary>
        private readonly List<Rect> _rects = new List<Rect>();
        /// <summary>
        /// _discord covers the whole bottom panel (banner plus caption, or the Discord card);
        /// _enter is the pill button drawn inside the card.
        /// </summary>
        private Rect _discord;
        private Rect _enter;
        /// <summary>
        /// Index into _rects and Nav under the pointer, or -1 for none.
        /// </summary>
        private int _hover = -1;
        private bool _hoverDiscord;

        public event Action<NavItem> ItemClicked;
        public event Action DiscordClicked;
        /// <summary>
        /// Read only while rendering; a negative value hides the online-count line.
        /// </summary>
        public int DiscordOnline = -1;

        public SidebarView(Config cfg)
        {
            _cfg = cfg;
            _logo = Skin.Image(cfg.SkinPath(cfg.Logo));
            _banner = Skin.Image(cfg.SkinPath(cfg.BannerImage));
            Cursor = new Cursor(StandardCursorType.Arrow);
        }

        public void ReloadSkin()
        {
            // The old bitmaps are disposed only after the new ones are loaded, and only when
            // Skin.Image returned a different instance, so a bitmap still in use is never
            // disposed.
            Bitmap logo = _logo;
            Bitmap banner = _banner;
            _logo = Skin.Image(_cfg.SkinPath(_cfg.Logo));
            _banner = Skin.Image(_cfg.SkinPath(_cfg.BannerImage));
            if (logo != null && logo != _logo) logo.Dispose();
            if (banner != null && banner != _banner) banner.Dispose();
            Layout();
            InvalidateVisual();
        }

        private void Layout()
        {
            _rects.Clear();
            double w = Bounds.Width, h = Bounds.Height;
            // Before the first arrange the bounds are zero, so _rects stays empty; Render then
            // notices the count mismatch and lays out again.
            if (w <= 0 || h <= 0) return;

            // Nav items start below the logo area: at 150 when there is a logo, at 120 when there
            // is none.
            double top = _logo != null ? 150 : 120;
            double bh = 118;
            double bx = 12;
            double bw = w - 24;
            if (_banner != null)
            {
                bw = Math.Min(w - 28, 168);
                // The banner width is capped at 168 and the height follows the aspect ratio. For
                // example, a 200-wide sidebar gives bw = min(172, 168) = 168, and a 336x200 px
                // banner then gets bh = 100.
                bh = Math.Round(bw * _banner.PixelSize.Height / _banner.PixelSize.Width);
                double navArea = top + _cfg.Nav.Count * 30 + 30;
                // The banner height is limited to h/3 and to the space left below the nav list
                // (top + 30 per item + 30), but never below 70.
                double navFit = Math.Max(70, Math.Min(h / 3.0, h - navArea));
                // When clamped, the width is recomputed from the height so the banner keeps its
                // aspect ratio.
                if (bh > navFit) { bh = navFit; bw = Math.Round(bh * _banner.PixelSize.Width / _banner.PixelSize.Height); }
                // A caption adds an 18 px strip below the image, and that strip is part of the
                // clickable rectangle.
                if (!string.IsNullOrEmpty(_cfg.BannerCaption)) bh += 18;
                bx = (w - bw) / 2.0;
            }
            // The panel sits 16 px above the bottom edge; without a banner it is 118 tall with 12
            // px side margins.
            _discord = new Rect(bx, h - bh - 16, bw, bh);
            // The 84x24 pill is centred horizontally, 10 px above the bottom of the panel.
            _enter = new Rect(_discord.X + _discord.Width / 2 - 42, _discord.Bottom - 34, 84, 24);

            double avail = _discord.Y - top - 12;
            // Splits the height between the nav top and the panel among the items, clamped to
            // 30..46; for example, avail 300 with 5 items gives 60, which is clamped to 46. Max(1,
            // …) avoids dividing by zero when Nav is empty.
            double itemH = Math.Max(30, Math.Min(46, avail / Math.Max(1, _cfg.Nav.Count)));
            double y = top;
            foreach (NavItem n in _cfg.Nav)
            {
                _rects.Add(new Rect(0, y, w, itemH));
                y += itemH;
            }
        }

        protected override Size ArrangeOverride(Size size)
        {
            Size s = base.ArrangeOverride(size);
            Layout();
            return s;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            Point pt = e.GetPosition(this);
            int hover = -1;
            for (int i = 0; i < _rects.Count; i++)
                if (_rects[i].Contains(pt)) { hover = i; break; }
            bool hd = _discord.Contains(pt);
            // The cursor changes and a repaint happens only when the hovered item or the banner
            // hover actually changes.
            if (hover != _hover || hd != _hoverDiscord)
            {
                _hover = hover;
                _hoverDiscord = hd;
                Cursor = new Cursor(hover >= 0 || hd ? StandardCursorType.Hand : StandardCursorType.Arrow);
                InvalidateVisual();
            }
            base.OnPointerMoved(e);
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            _hover = -1;
            _hoverDiscord = false;
            InvalidateVisual();
            base.OnPointerExited(e);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            Point pt = e.GetPosition(this);
            // Nav clicks use the hover index recorded by the last pointer move, while the banner
            // uses the press point. Handled is set only when a subscriber exists.
            if (_hover >= 0 && _hover < _cfg.Nav.Count)
            {
                if (ItemClicked != null)
                {
                    ItemClicked(_cfg.Nav[_hover]);
                    e.Handled = true;
                }
            }
            else if (_discord.Contains(pt) && DiscordClicked != null)
            {
                DiscordClicked();
                e.Handled = true;
            }
            base.OnPointerPressed(e);
        }

        public override void Render(DrawingContext ctx)
        {
            double w = Bounds.Width, h = Bounds.Height;
            ctx.FillRectangle(Skin.B(_cfg.ColSidebar), new Rect(0, 0, w, h));

            // Also covers the case where Render runs before the first arrange, or after the Nav
            // count changed.
            if (_rects.Count != _cfg.Nav.Count) Layout();

            if (_logo != null) Skin.Fit(ctx, _logo, new Rect(20, 18, w - 40, 104));
            else Skin.Draw(ctx, _cfg.Title, Skin.Semi, 17, Colors.White, new Rect(0, 30, w, 60), Skin.Align.Center, true, false);

            // The separator sits just above the nav top that Layout uses (136 or 106, against 150
            // or 120).
            double navTop = _logo != null ? 136 : 106;
            ctx.DrawLine(new Pen(Skin.B(38, 255, 255, 255), 1), new Point(20, navTop), new Point(w - 20, navTop));

            // The loop is bounded by both counts, because Layout can return early and leave _rects
            // empty.
            for (int i = 0; i < _cfg.Nav.Count && i < _rects.Count; i++)
            {
                Rect r = _rects[i];
                NavItem n = _cfg.Nav[i];
                bool hot = i == _hover;
                if (hot)
                {
                    ctx.FillRectangle(Skin.B(_cfg.ColSidebarHover), r);
                    ctx.FillRectangle(Skin.B(_cfg.ColAccent), new Rect(0, r.Y, 3, r.Height));
                }
                Color tc = hot ? Colors.White : Skin.C(_cfg.ColText);
                Icons.Draw(ctx, n.Icon, new Rect(22, r.Y + (r.Height - 22) / 2, 22, 22), tc, 1.6);
                Skin.Draw(ctx, n.Title, Skin.Normal, 11.5, tc, new Rect(58, r.Y, w - 68, r.Height), Skin.Align.Left, true, false);
            }

            DrawBottom(ctx);
        }

        private void DrawBottom(DrawingContext ctx)
        {
            Rect d = _discord;
            // A zero width means Layout has not produced a panel yet.
            if (d.Width <= 0) return;

            if (_banner != null)
            {
                Rect target = d;
                if (!string.IsNullOrEmpty(_cfg.BannerCaption)) target = new Rect(d.X, d.Y, d.Width, d.Height - 18);
                // On hover the banner grows by 3 px on each side.
                if (_hoverDiscord) target = target.Inflate(3);
                ctx.DrawImage(_banner, target);
                if (!string.IsNullOrEmpty(_cfg.BannerCaption))
                    Skin.Draw(ctx, _cfg.BannerCaption, Skin.Normal, 8.5, _hoverDiscord ? Colors.White : Skin.C(_cfg.ColText),
                        new Rect(d.X - 6, d.Bottom - 18, d.Width + 12, 18), Skin.Align.Center, true, false);
                return;
            }

            // On hover the card is lightened by mixing in 10% white.
            Color bar = _hoverDiscord ? Skin.Mix(DiscordBlue, Colors.White, 0.1) : DiscordBlue;
            Skin.Round(ctx, d, 10, bar);

            Icons.Discord(ctx, new Rect(d.X + 14, d.Y + 12, 26, 26), Colors.White, bar);
            Skin.Draw(ctx, "DISCORD", Skin.Semi, 14, Colors.White, new Rect(d.X + 44, d.Y + 10, d.Width - 50, 28), Skin.Align.Left, true, false);

            string online = DiscordOnline >= 0 ? Lang.T("discord_online", DiscordOnline) : "";
            Skin.Draw(ctx, online, Skin.Normal, 8.5, Skin.C(255, 225, 230, 255), new Rect(d.X, d.Y + 40, d.Width, 18), Skin.Align.Center, true, false);

            int n = 5;
            double sz = 18, sp = 13;
            // The five dots are centred as one group: the total width is 18 + 13×4 = 70, and since
            // the 13 px step is smaller than the 18 px diameter they overlap. Each dot is outlined
            // in the card colour so the overlaps stay visible.
            double sx = d.X + d.Width / 2 - (sz + sp * (n - 1)) / 2;
            Color[] cols = new Color[] { Skin.C(255, 255, 128, 120), Skin.C(255, 120, 190, 255), Skin.C(255, 255, 205, 110), Skin.C(255, 160, 230, 170), Skin.C(255, 205, 160, 255) };
            for (int i = 0; i < n; i++)
            {
                Point c = new Point(sx + i * sp + sz / 2, d.Y + 58 + sz / 2);
                ctx.DrawEllipse(new SolidColorBrush(cols[i % cols.Length]), new Pen(new SolidColorBrush(bar), 2), c, sz / 2, sz / 2);
            }

            Skin.Round(ctx, _enter, _enter.Height / 2, Skin.C(_cfg.ColAccent));
            Skin.Draw(ctx, Lang.T("discord_enter"), Skin.Normal, 8.5, Skin.C(255, 60, 45, 5), _enter, Skin.Align.Center, true, false);
        }
    }
}
