/*
 * Draws named glyphs into a square carved from the given box, with every coordinate a fraction of
 * that square's side so the glyph scales. A switch on the lower-cased name picks the shapes;
 * several names share a glyph, and unknown names draw nothing. Small helpers turn point lists,
 * top-left boxes and degree arcs into DrawingContext calls. Discord draws a filled mark and can
 * also be called directly with a background colour for the eye cut-outs.
 */
using Avalonia;
using Avalonia.Media;

namespace MuLauncher.App.Views;

/// <summary>
/// The shell's little vector glyphs — nav tabs, window buttons, the chevron — drawn as
/// round-capped strokes.
/// </summary>
public static class Icons
{
    /// <param name="name">The glyph to draw (see <see cref="Draw"/> for the vocabulary).</param>
    /// <param name="box">Where to draw it; squared off and centred if it isn't already square.</param>
    /// <param name="color">The stroke colour.</param>
    /// <param name="weight">The stroke width.</param>
    public static void Draw(DrawingContext ctx, string name, Rect box, Color color, double weight = 1.6)
    {
        // Uses the smaller dimension and centres it. For example, a 20×14 box gives a 14 px square
        // shifted 3 px right. A zero or negative side draws nothing.
        double side = Math.Min(box.Width, box.Height);
        if (side <= 0) return;
        var b = new Rect(box.X + (box.Width - side) / 2, box.Y + (box.Height - side) / 2, side, side);
        // Round joins and caps soften the polyline corners; br is used for filled shapes.
        var pen = new Pen(new SolidColorBrush(color), weight) { LineJoin = PenLineJoin.Round, LineCap = PenLineCap.Round };
        var br = new SolidColorBrush(color);

        double x = b.X, y = b.Y, w = b.Width, h = b.Height;

        // A null name becomes "" and matches no case; lower-casing makes the names
        // case-insensitive.
        switch ((name ?? "").ToLowerInvariant())
        {
            case "home":
                // A roof polyline, then the walls and floor as an open U beneath it.
                Lines(ctx, pen, P(x + w * .10, y + h * .48), P(x + w * .5, y + h * .14), P(x + w * .9, y + h * .48));
                Lines(ctx, pen, P(x + w * .2, y + h * .44), P(x + w * .2, y + h * .86), P(x + w * .8, y + h * .86), P(x + w * .8, y + h * .44));
                break;

            case "user":
            case "register":
                Ellipse(ctx, null, pen, x + w * .26, y + h * .16, w * .34, h * .34);
                // The arc runs clockwise from 200° through the top at 270° to 340°, forming the
                // shoulders. The two lines after it make a plus sign in the top-right corner.
                Arc(ctx, pen, x + w * .10, y + h * .56, w * .66, h * .56, 200, 140);
                ctx.DrawLine(pen, P(x + w * .74, y + h * .30), P(x + w * .98, y + h * .30));
                ctx.DrawLine(pen, P(x + w * .86, y + h * .18), P(x + w * .86, y + h * .42));
                break;

            case "server":
                ctx.DrawRectangle(null, pen, new Rect(x + w * .12, y + h * .18, w * .76, h * .26));
                ctx.DrawRectangle(null, pen, new Rect(x + w * .12, y + h * .56, w * .76, h * .26));
                Ellipse(ctx, br, null, x + w * .22, y + h * .27, w * .09, h * .09);
                Ellipse(ctx, br, null, x + w * .22, y + h * .65, w * .09, h * .09);
                break;

            case "cart":
            case "donate":
                Lines(ctx, pen, P(x + w * .08, y + h * .20), P(x + w * .26, y + h * .20), P(x + w * .38, y + h * .62),
                      P(x + w * .84, y + h * .62), P(x + w * .92, y + h * .30), P(x + w * .30, y + h * .30));
                Ellipse(ctx, null, pen, x + w * .42, y + h * .72, w * .14, h * .14);
                Ellipse(ctx, null, pen, x + w * .70, y + h * .72, w * .14, h * .14);
                break;

            case "rank":
            case "star":
                var star = new Point[10];
                // The centre sits 3% of the height low. The points alternate between an outer
                // radius of 0.42w and an inner radius of 0.18w.
                double cx = x + w / 2, cy = y + h / 2 + h * .03, ro = w * .42, ri = w * .18;
                for (int i = 0; i < 10; i++)
                {
                    // Starts straight up at -90° (y grows downward) and steps 36°, with even
                    // indices on the outer radius, giving five tips.
                    double a = -Math.PI / 2 + i * Math.PI / 5, r = i % 2 == 0 ? ro : ri;
                    star[i] = new Point(cx + Math.Cos(a) * r, cy + Math.Sin(a) * r);
                }
                Polygon(ctx, pen, star);
                break;

            case "gear":
            case "settings":
                double gx = x + w / 2, gy = y + h / 2;
                // An inner ring of radius 0.14 and an outer ring of radius 0.32.
                Ellipse(ctx, null, pen, gx - w * .14, gy - h * .14, w * .28, h * .28);
                Ellipse(ctx, null, pen, gx - w * .32, gy - h * .32, w * .64, h * .64);
                // The teeth use a pen 1.9 times thicker and reach from radius 0.30 to 0.44. They
                // are offset 22.5° so none sits on an axis.
                var teeth = new Pen(new SolidColorBrush(color), weight * 1.9) { LineCap = PenLineCap.Round };
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4 + Math.PI / 8;
                    ctx.DrawLine(teeth, P(gx + Math.Cos(a) * w * .30, gy + Math.Sin(a) * h * .30),
                                       P(gx + Math.Cos(a) * w * .44, gy + Math.Sin(a) * h * .44));
                }
                break;

            case "lifebuoy":
            case "support":
                double lx = x + w / 2, ly = y + h / 2;
                Ellipse(ctx, null, pen, lx - w * .40, ly - h * .40, w * .8, h * .8);
                Ellipse(ctx, null, pen, lx - w * .16, ly - h * .16, w * .32, h * .32);
                for (int i = 0; i < 4; i++)
                {
                    // Four spokes at 45°, 135°, 225° and 315° join the inner ring (0.16) to the
                    // outer ring (0.40).
                    double a = Math.PI / 4 + i * Math.PI / 2;
                    ctx.DrawLine(pen, P(lx + Math.Cos(a) * w * .16, ly + Math.Sin(a) * h * .16),
                                      P(lx + Math.Cos(a) * w * .40, ly + Math.Sin(a) * h * .40));
                }
                break;

            case "close":
                // A cross spanning the middle half of the square.
                ctx.DrawLine(pen, P(x + w * .25, y + h * .25), P(x + w * .75, y + h * .75));
                ctx.DrawLine(pen, P(x + w * .75, y + h * .25), P(x + w * .25, y + h * .75));
                break;

            case "min":
                ctx.DrawLine(pen, P(x + w * .22, y + h * .62), P(x + w * .78, y + h * .62));
                break;

            case "chevron":
                // A right-pointing chevron with its apex at 66% of the width.
                Lines(ctx, pen, P(x + w * .38, y + h * .25), P(x + w * .66, y + h * .50), P(x + w * .38, y + h * .75));
                break;

            case "discord":
                // default(Color) has alpha 0, so no eye holes are cut; the squared box is passed
                // on.
                Discord(ctx, b, color, default);
                break;
        }
    }

    /// <summary>Discord's logo mark as filled ellipses; <paramref name="bg"/> cuts the eye holes when not fully transparent.</summary>
    public static void Discord(DrawingContext ctx, Rect box, Color fill, Color bg)
    {
        // Uses the box as given, without squaring it: one wide body ellipse plus two lower lobes.
        double x = box.X, y = box.Y, w = box.Width, h = box.Height;
        var body = new SolidColorBrush(fill);
        Ellipse(ctx, body, null, x + w * .06, y + h * .18, w * .88, h * .56);
        Ellipse(ctx, body, null, x + w * .14, y + h * .52, w * .26, h * .30);
        Ellipse(ctx, body, null, x + w * .60, y + h * .52, w * .26, h * .30);
        if (bg.A > 0)
        {
            var cut = new SolidColorBrush(bg);
            Ellipse(ctx, cut, null, x + w * .28, y + h * .36, w * .13, h * .20);
            Ellipse(ctx, cut, null, x + w * .59, y + h * .36, w * .13, h * .20);
        }
    }

    private static Point P(double x, double y) => new(x, y);
    /// <summary>
    /// Draws an open polyline; fewer than two points draws nothing.
    /// </summary>
    private static void Lines(DrawingContext ctx, IPen pen, params Point[] pts)
    {
        for (int i = 1; i < pts.Length; i++) ctx.DrawLine(pen, pts[i - 1], pts[i]);
    }
    private static void Polygon(DrawingContext ctx, IPen pen, Point[] pts)
    {
        // The modulo adds the closing edge from the last point back to the first.
        for (int i = 0; i < pts.Length; i++) ctx.DrawLine(pen, pts[i], pts[(i + 1) % pts.Length]);
    }
    /// <summary>
    /// Converts a top-left corner and size into the centre and radii that DrawEllipse expects.
    /// </summary>
    private static void Ellipse(DrawingContext ctx, IBrush fill, IPen pen, double x, double y, double w, double h)
        => ctx.DrawEllipse(fill, pen, new Point(x + w / 2, y + h / 2), w / 2, h / 2);

    /// <summary>An arc as a geometry path (degrees, 0 = east, clockwise).</summary>
    private static void Arc(DrawingContext ctx, IPen pen, double x, double y, double w, double h, double start, double sweep)
    {
        // Maps degrees to a point on the ellipse's edge. Since screen y points down, increasing
        // degrees move clockwise.
        Point At(double deg) => new(
            x + w / 2 + Math.Cos(deg * Math.PI / 180) * w / 2,
            y + h / 2 + Math.Sin(deg * Math.PI / 180) * h / 2);
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            c.BeginFigure(At(start), false);
            // The large-arc flag is set only when the sweep exceeds 180°, so the 140° shoulder arc
            // takes the short way.
            c.ArcTo(At(start + sweep), new Size(w / 2, h / 2), 0, Math.Abs(sweep) > 180, SweepDirection.Clockwise);
            // The figure is left open and unfilled, and is drawn with the pen only.
            c.EndFigure(false);
        }
        ctx.DrawGeometry(null, pen, geo);
    }
}
