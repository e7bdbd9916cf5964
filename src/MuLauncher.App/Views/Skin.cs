/*
 * Converts configured colours to Avalonia colours and brushes and draws with them: text fitted
 * into a rectangle, filled rounded boxes, two-stop gradients, and bitmaps scaled to cover or fit a
 * rectangle. Everything is static and holds no state besides the three shared typefaces, so views
 * can call it in any order while rendering. Image loads the bitmaps that Cover and Fit draw and
 * returns null instead of throwing.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MuLauncher.Core;

namespace MuLauncher.App.Views
{
    /// <summary>The drawing helpers the views share: colours, fonts, text in a box, rounded boxes, gradients, images.</summary>
    public static class Skin
    {
        public enum Align { Left, Center, Right }

        public static readonly Typeface Light = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Light);
        public static readonly Typeface Normal = new Typeface(FontFamily.Default);
        public static readonly Typeface Semi = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold);

        public static Color C(int a, int r, int g, int b)
        {
            return Color.FromArgb((byte)a, (byte)r, (byte)g, (byte)b);
        }

        /// <summary>
        /// Bridges the System.Drawing colours that Config parses to Avalonia, channel for channel.
        /// </summary>
        public static Color C(System.Drawing.Color c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public static IBrush B(int a, int r, int g, int b)
        {
            return new SolidColorBrush(C(a, r, g, b));
        }

        public static IBrush B(System.Drawing.Color c)
        {
            return new SolidColorBrush(C(c));
        }

        public static Color Mix(Color a, Color b, double t)
        {
            // t is clamped in Lerp, so t = 2 gives b; red 0 to 200 at t = 0.5 gives 100.
            return Color.FromArgb(Lerp(a.A, b.A, t), Lerp(a.R, b.R, t), Lerp(a.G, b.G, t), Lerp(a.B, b.B, t));
        }

        private static byte Lerp(byte a, byte b, double t)
        {
            return (byte)Math.Round(a + (b - a) * Math.Max(0, Math.Min(1, t)));
        }

        private static FormattedText Text(string text, Typeface font, double size, Color colour)
        {
            return new FormattedText(text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, font, size, new SolidColorBrush(colour));
        }

        /// <summary>Text in the rect: one trimmed line, centred in the rect's height when middle; wrapped lines from the top when wrap.</summary>
        public static void Draw(DrawingContext ctx, string text, Typeface font, double size, Color colour, Rect rect, Align align, bool middle = true, bool wrap = false)
        {
            if (string.IsNullOrEmpty(text) || rect.Width <= 0) return;
            FormattedText ft = Text(text, font, size, colour);
            ft.MaxTextWidth = rect.Width;
            ft.TextAlignment = align == Align.Left ? TextAlignment.Left : align == Align.Center ? TextAlignment.Center : TextAlignment.Right;
            // Wrapped text may use the rect's height, at least 1; otherwise the text is held to
            // one line and cut with an ellipsis at the width.
            if (wrap) ft.MaxTextHeight = Math.Max(1, rect.Height);
            else
            {
                ft.MaxLineCount = 1;
                ft.Trimming = TextTrimming.CharacterEllipsis;
            }
            // Only single lines are centred: rect Y 10, height 40 and text height 16 give y = 10 +
            // (40 - 16) / 2 = 22.
            double y = middle && !wrap ? rect.Y + (rect.Height - ft.Height) / 2 : rect.Y;
            ctx.DrawText(ft, new Point(rect.X, y));
        }

        public static double Measure(string text, Typeface font, double size)
        {
            // Trailing spaces are counted, so "ab " measures wider than "ab"; the colour does not
            // affect the width.
            return Text(text, font, size, Colors.White).WidthIncludingTrailingWhitespace;
        }

        public static void Round(DrawingContext ctx, Rect rect, double radius, Color colour)
        {
            ctx.DrawRectangle(new SolidColorBrush(colour), null, rect, radius, radius);
        }

        public static void Gradient(DrawingContext ctx, Rect rect, Color from, Color to, bool vertical)
        {
            // Relative points stretch the gradient over any rect: top to bottom when vertical,
            // else left to right.
            LinearGradientBrush brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(vertical ? 0 : 1, vertical ? 1 : 0, RelativeUnit.Relative)
            };
            brush.GradientStops.Add(new GradientStop(from, 0));
            brush.GradientStops.Add(new GradientStop(to, 1));
            ctx.FillRectangle(brush, rect);
        }

        /// <summary>The bitmap filling the rect, cropped to keep its proportions.</summary>
        public static void Cover(DrawingContext ctx, Bitmap bmp, Rect rect)
        {
            Size s = bmp.Size;
            // The larger scale lets both sides reach the rect and crops the overflow: a 1000x500
            // bitmap in a 200x200 rect gives k = 0.4 and the centred 500x500 source window at
            // (250, 0).
            double k = Math.Max(rect.Width / s.Width, rect.Height / s.Height);
            double w = rect.Width / k, h = rect.Height / k;
            ctx.DrawImage(bmp, new Rect((s.Width - w) / 2, (s.Height - h) / 2, w, h), rect);
        }

        /// <summary>The whole bitmap inside the rect, centred, keeping its proportions.</summary>
        public static void Fit(DrawingContext ctx, Bitmap bmp, Rect rect)
        {
            Size s = bmp.Size;
            // The smaller scale keeps the whole image inside: 1000x500 in 200x200 gives k = 0.2, a
            // 200x100 image placed 50 below the rect's top.
            double k = Math.Min(rect.Width / s.Width, rect.Height / s.Height);
            double w = s.Width * k, h = s.Height * k;
            ctx.DrawImage(bmp, new Rect(rect.X + (rect.Width - w) / 2, rect.Y + (rect.Height - h) / 2, w, h));
        }

        public static Bitmap Image(string path)
        {
            // A missing path or file, or a load failure (logged), returns null, so callers must
            // check the result.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                return new Bitmap(path);
            }
            catch (Exception e)
            {
                Log.Warn("image " + path + ": " + e.Message);
                return null;
            }
        }
    }
}
