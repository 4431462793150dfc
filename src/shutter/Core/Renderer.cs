/*
 * Turns a document's base image and its shapes into drawing calls. Blur and pixelate patches are
 * painted first, then every other shape in list order. Shape bounds and hit testing share the same
 * text layout and geometry as drawing, so what is clicked matches what is shown. Flatten renders
 * through Draw into a bitmap the size of the crop, then optionally rescales it. The only state
 * kept per instance is a cache of effect patches.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Shutter.Core;

/// <summary>The one place shapes become pixels. Used by the editor, the
/// flatten-on-copy path, and the tests.</summary>
public sealed class Renderer
{
    /// <summary>
    /// Any string ColorConverter rejects comes back as red rather than throwing.
    /// </summary>
    public static Color ParseColor(string hex)
    {
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Colors.Red; }
    }

    /// <summary>
    /// Writes alpha first, for example opaque red as #FFFF0000, the #AARRGGBB form ParseColor reads
    /// back.
    /// </summary>
    public static string Hex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>White or near-black, whichever reads better on the colour.</summary>
    public static Color Contrast(Color c) =>
        (c.R * 299 + c.G * 587 + c.B * 114) / 1000 > 150
            ? Color.FromRgb(20, 20, 28) : Colors.White;

    /// <summary>
    /// Scales the colour's own alpha by the clamped opacity, for example A 255 at opacity 0.5 gives
    /// 128. Freezing makes the brush immutable before it goes to the drawing context.
    /// </summary>
    private static SolidColorBrush Brush(Color c, double opacity = 1)
    {
        var b = new SolidColorBrush(Color.FromArgb(
            (byte)Math.Round(c.A * Math.Clamp(opacity, 0, 1)), c.R, c.G, c.B));
        b.Freeze();
        return b;
    }

    private static Pen Stroke(Color c, double thickness, double opacity, bool round = true)
    {
        // Thickness is floored at 1 pixel. Joins are always round, while caps are round only when
        // asked for.
        var p = new Pen(Brush(c, opacity), Math.Max(1, thickness)) { LineJoin = PenLineJoin.Round };
        if (round) { p.StartLineCap = p.EndLineCap = PenLineCap.Round; }
        p.Freeze();
        return p;
    }

    /// <summary>The text's layout. The editor renders with the same object
    /// it hit-tests against, so what you placed is what is there.</summary>
    public static FormattedText Layout(Shape s, Color color)
    {
        // Step bubbles show their number in bold, and other text is semibold. Empty text is laid
        // out as one space, so the layout still has a line to measure. The font size is floored at
        // 6.
        var typeface = new Typeface(new FontFamily(s.Style.Font), FontStyles.Normal,
            s.Kind == Kinds.Step ? FontWeights.Bold : FontWeights.SemiBold, FontStretches.Normal);
        return new FormattedText(
            s.Kind == Kinds.Step ? s.Number.ToString(CultureInfo.InvariantCulture)
                : s.Text.Length == 0 ? " " : s.Text,
            CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface,
            Math.Max(6, s.Style.FontSize), Brush(color), 1.0);
    }

    /// <summary>
    /// Padding grows with the font, for example size 20 gives 8.
    /// </summary>
    private static double Pad(Shape s) => Math.Round(s.Style.FontSize * 0.4);

    /// <summary>What the shape looks like occupies. For lines and strokes
    /// that is the geometry; for boxes and text the stored rectangle.</summary>
    public static Rect Bounds(Shape s)
    {
        switch (s.Kind)
        {
            case Kinds.Text:
            {
                // Only the size matters here, so the colour passed is arbitrary.
                var ft = Layout(s, Colors.Black);
                double pad = s.Style.Fill ? Pad(s) : 0;
                return new Rect(s.X1 - pad, s.Y1 - pad, ft.WidthIncludingTrailingWhitespace + 2 * pad, ft.Height + 2 * pad);
            }
            case Kinds.Callout:
            {
                var ft = Layout(s, Colors.Black);
                // Callouts always pad, with 4 more than text does. The rectangle starts at X1,Y1
                // and is at least 40 wide.
                double pad = Pad(s) + 4;
                return new Rect(s.X1, s.Y1, Math.Max(40, ft.WidthIncludingTrailingWhitespace + 2 * pad), ft.Height + 2 * pad);
            }
            // Steps are centred on X1,Y1 rather than anchored at a corner.
            case Kinds.Step:
                double r = StepRadius(s);
                return new Rect(s.X1 - r, s.Y1 - r, 2 * r, 2 * r);
            // Pts is a flat x,y list, so one point is two entries. The bounds grow by half the
            // thickness so the stroke's edges are inside them.
            case Kinds.Pen or Kinds.Marker when s.Pts is { Count: >= 2 } pts:
            {
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                for (int i = 0; i < pts.Count; i += 2)
                {
                    x0 = Math.Min(x0, pts[i]); x1 = Math.Max(x1, pts[i]);
                    y0 = Math.Min(y0, pts[i + 1]); y1 = Math.Max(y1, pts[i + 1]);
                }
                double pad = s.Style.Thickness / 2;
                return new Rect(x0 - pad, y0 - pad, x1 - x0 + 2 * pad, y1 - y0 + 2 * pad);
            }
            default:
                // Lines, arrows, rectangles, ellipses, effect shapes and strokes with too few
                // points fall back to the stored box.
                return s.Box;
        }
    }

    /// <summary>The numbered bubble's radius, following the font size.</summary>
    public static double StepRadius(Shape s) =>
        Math.Max(10, s.Style.FontSize * 0.95);

    /// <summary>Whether a point is on a shape, with forgiveness for precision.
    /// Lines and strokes are tested by their distance from the point; an
    /// unfilled rectangle or ellipse is only taken on its edge.</summary>
    public static bool Hit(Shape s, Point p, double slack)
    {
        // Tolerance from the centre line, for example thickness 4 and slack 3 give 5.
        double half = s.Style.Thickness / 2 + slack;
        if (Kinds.IsLine(s.Kind))
        {
            return Distance(p, new Point(s.X1, s.Y1), new Point(s.X2, s.Y2)) <= half;
        }

        if (Kinds.IsStroke(s.Kind) && s.Pts is { } pts)
        {
            // A single-point stroke is drawn as a dot, so it is tested by distance from that
            // point.
            if (pts.Count == 2) { return (p - new Point(pts[0], pts[1])).Length <= half; }
            // Tests each consecutive pair of points as one segment, and the first segment within
            // reach wins.
            for (int i = 0; i + 3 < pts.Count; i += 2)
            {
                if (Distance(p, new Point(pts[i], pts[i + 1]), new Point(pts[i + 2], pts[i + 3])) <= half) { return true; }
            }
            return false;
        }

        var b = Bounds(s);
        // Callouts: take the pointer anywhere near the bubble or its tail.
        if (s.Kind == Kinds.Callout && Distance(p, new Point(s.X2, s.Y2), Centre(b)) <= slack + 4)
        {
            return true;
        }
        // Anything outside the bounds, grown by slack, is a miss for every remaining kind.
        if (!Rect.Inflate(b, slack, slack).Contains(p)) { return false; }

        // An unfilled outline is clicked on its edge, not inside.
        if (s.Kind is Kinds.Rect or Kinds.Ellipse && !s.Style.Fill
            && b.Width > 4 * half && b.Height > 4 * half)
        {
            // Only a ring of width half inside the bounds counts. A box no more than 4*half wide
            // or tall, for example 20 when half is 5, stays clickable throughout.
            return !Rect.Inflate(b, -half, -half).Contains(p);
        }
        return true;
    }

    private static Point Centre(Rect r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>
    /// Distance to a segment, not the infinite line: the projection t is clamped to 0..1. For
    /// a(0,0), b(10,0) and p(15,3), t clamps to 1 and the result is the distance to (10,0), about
    /// 5.83. A near-zero-length segment is measured from a.
    /// </summary>
    private static double Distance(Point p, Point a, Point b)
    {
        var ab = b - a;
        double lenSq = ab.LengthSquared;
        if (lenSq < 0.0001) { return (p - a).Length; }
        double t = Math.Clamp(Vector.Multiply(p - a, ab) / lenSq, 0, 1);
        return (p - (a + ab * t)).Length;
    }

    /// <summary>
    /// Rendered blur and pixelate bitmaps, keyed in Patch, living as long as this renderer.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _patches = new();

    /// <summary>Paint the whole document. <paramref name="skipText"/> is the
    /// shape the editor's inline box currently stands in for, so it cannot
    /// appear twice.</summary>
    public void Draw(DrawingContext dc, Doc doc, Shape? skipText = null)
    {
        // Draws the base image at the document's size, so shape coordinates are image pixels.
        dc.DrawImage(doc.Base, new Rect(0, 0, doc.Width, doc.Height));

        // Full-image effects first: a redaction must never let what is under it back out.
        foreach (var shape in doc.Shapes)
        {
            if (shape.Kind is Kinds.Blur or Kinds.Pixelate)
            {
                var box = shape.PixelBox(doc.Width, doc.Height);
                // Skips empty effect rectangles, which could not be rendered into a bitmap.
                if (box.Width < 1 || box.Height < 1) { continue; }
                dc.DrawImage(Patch(doc, shape, box), new Rect(box.X, box.Y, box.Width, box.Height));
            }
        }

        // Spotlights share one dim layer, so only the first spotlight reached draws it.
        bool spotlightDone = false;
        foreach (var s in doc.Shapes)
        {
            var color = ParseColor(s.Style.Color);
            double opacity = s.Style.Opacity;

            switch (s.Kind)
            {
                case Kinds.Redact:
                {
                    var box = s.PixelBox(doc.Width, doc.Height);
                    // Redaction drops the colour's alpha and ignores opacity, so it is always
                    // fully opaque.
                    dc.DrawRectangle(Brush(Color.FromRgb(color.R, color.G, color.B)), null,
                        new Rect(box.X, box.Y, box.Width, box.Height));
                    break;
                }

                case Kinds.Spotlight:
                    if (spotlightDone) { break; } // One dim is drawn for all of them.
                    spotlightDone = true;
                    // Unions every spotlight box, with corners rounded by 6, into one hole and
                    // cuts it from a full-image rectangle. The first spotlight's opacity sets the
                    // dim, clamped to 0.1..0.95.
                    Geometry hole = Geometry.Empty;
                    foreach (var other in doc.Shapes.Where(o => o.Kind == Kinds.Spotlight))
                    {
                        hole = new CombinedGeometry(GeometryCombineMode.Union, hole,
                            new RectangleGeometry(other.Box, 6, 6));
                    }
                    var dim = new CombinedGeometry(GeometryCombineMode.Exclude,
                        new RectangleGeometry(new Rect(0, 0, doc.Width, doc.Height)), hole);
                    dc.DrawGeometry(Brush(Colors.Black, Math.Clamp(opacity, 0.1, 0.95)), null, dim);
                    break;

                case Kinds.Line:
                    dc.DrawLine(Stroke(color, s.Style.Thickness, opacity),
                        new Point(s.X1, s.Y1), new Point(s.X2, s.Y2));
                    break;

                case Kinds.Arrow:
                    DrawArrow(dc, s, color, opacity);
                    break;

                case Kinds.Rect:
                {
                    // A filled rectangle gets a tint at 28% of the shape's opacity under a
                    // full-opacity outline. Ellipses do the same below.
                    double radius = 2;
                    dc.DrawRoundedRectangle(
                        s.Style.Fill ? Brush(color, opacity * 0.28) : null,
                        Stroke(color, s.Style.Thickness, opacity), s.Box, radius, radius);
                    break;
                }

                case Kinds.Ellipse:
                {
                    var box = s.Box;
                    dc.DrawEllipse(s.Style.Fill ? Brush(color, opacity * 0.28) : null,
                        Stroke(color, s.Style.Thickness, opacity), Centre(box), box.Width / 2, box.Height / 2);
                    break;
                }

                case Kinds.Marker or Kinds.Pen when s.Pts is { Count: >= 2 } pts:
                {
                    // Pens get round caps, while markers keep the default flat caps.
                    var pen = Stroke(color, s.Style.Thickness, opacity, round: s.Kind == Kinds.Pen);
                    if (pts.Count == 2)
                    {
                        dc.DrawEllipse(pen.Brush, null, new Point(pts[0], pts[1]),
                            s.Style.Thickness / 2, s.Style.Thickness / 2);
                        break;
                    }
                    // One open, unfilled polyline through every point, so overlaps within a stroke
                    // are not darkened twice.
                    var geo = new StreamGeometry();
                    using (var g = geo.Open())
                    {
                        g.BeginFigure(new Point(pts[0], pts[1]), false, false);
                        for (int i = 2; i < pts.Count; i += 2)
                        {
                            g.LineTo(new Point(pts[i], pts[i + 1]), true, true);
                        }
                    }
                    geo.Freeze();
                    dc.DrawGeometry(null, pen, geo);
                    break;
                }

                // The shape being edited inline matches no case here and is skipped.
                case Kinds.Text when !ReferenceEquals(s, skipText):
                    var tb = Bounds(s);
                    if (s.Style.Fill)
                    {
                        // The background uses the contrast colour, so the text colour stays
                        // readable on it.
                        dc.DrawRoundedRectangle(Brush(Contrast(color), opacity), null, tb, 4, 4);
                    }
                    // Layout's brush is fully opaque, so the text's opacity is applied as a layer.
                    dc.PushOpacity(Math.Clamp(opacity, 0, 1));
                    dc.DrawText(Layout(s, color), new Point(s.X1, s.Y1));
                    dc.Pop();
                    break;

                case Kinds.Callout:
                {
                    var rect = Bounds(s);
                    var from = Centre(rect);
                    var to = new Point(s.X2, s.Y2);
                    // The tail joins the bubble where the centre-to-target
                    // line meets it, so a long tail still tapers at the end
                    // rather than from the middle.
                    Geometry shape = new RectangleGeometry(rect, 8, 8);
                    // A tail is added only when the target lies outside the bubble. Its base
                    // half-width is at most 14 or a third of the shorter side, so a 60x30 bubble
                    // gets 10.
                    if (!rect.Contains(to))
                    {
                        var dir = to - from;
                        dir.Normalize();
                        var across = new Vector(-dir.Y, dir.X)
                            * Math.Min(14, Math.Min(rect.Width, rect.Height) / 3);
                        var tail = new StreamGeometry();
                        using (var g = tail.Open())
                        {
                            g.BeginFigure(from + across, true, true);
                            g.LineTo(to, true, true);
                            g.LineTo(from - across, true, true);
                        }
                        shape = new CombinedGeometry(GeometryCombineMode.Union, shape, tail);
                    }
                    dc.DrawGeometry(Brush(color, opacity), null, shape);
                    // The bubble is still drawn while its text is being edited inline; only the
                    // text is left to the inline box.
                    if (!ReferenceEquals(s, skipText))
                    {
                        double pad = Pad(s) + 4;
                        dc.DrawText(Layout(s, Contrast(color)),
                            new Point(rect.X + pad, rect.Y + pad));
                    }
                    break;
                }

                case Kinds.Step:
                {
                    double radius = StepRadius(s);
                    var centre = new Point(s.X1, s.Y1);
                    // The outline uses the contrast colour, with a width of radius/9 but at least
                    // 1.5.
                    dc.DrawEllipse(Brush(color, opacity), new Pen(Brush(Contrast(color), opacity * 0.9), Math.Max(1.5, radius / 9)),
                        centre, radius, radius);
                    var ft = Layout(s, Contrast(color));
                    dc.DrawText(ft, new Point(centre.X - ft.Width / 2, centre.Y - ft.Height / 2));
                    break;
                }

                case Kinds.Blur or Kinds.Pixelate:
                    break; // Drawn with the full-image pass.
            }
        }
    }

    /// <summary>An arrow whose shaft stops where the head begins, with the
    /// head's length and width scaled to the thickness and clamped so a
    /// short arrow still looks like one.</summary>
    private static void DrawArrow(DrawingContext dc, Shape s, Color color, double opacity)
    {
        // Arrows shorter than 1 pixel draw nothing, which also avoids dividing by zero.
        var from = new Point(s.X1, s.Y1);
        var to = new Point(s.X2, s.Y2);
        var dir = to - from;
        double length = dir.Length;
        if (length < 1) { return; }
        dir /= length;

        // At thickness 5 the head is 21 long and 8.82 half-wide. The head never exceeds the whole
        // arrow.
        double head = Math.Min(length, Math.Max(12, s.Style.Thickness * 4.2));
        double half = head * 0.42;
        var back = to - dir * head;
        var across = new Vector(-dir.Y, dir.X) * half;

        if (length > head)
        {
            // The shaft runs 1.5 past the head's base so no seam shows between them.
            dc.DrawLine(Stroke(color, s.Style.Thickness, opacity), from, back + dir * 1.5);
        }

        var arrow = new StreamGeometry();
        using (var g = arrow.Open())
        {
            g.BeginFigure(to, true, true);
            g.LineTo(back + across, true, true);
            g.LineTo(back - across, true, true);
        }
        arrow.Freeze();
        dc.DrawGeometry(Brush(color, opacity), null, arrow);
    }

    private BitmapSource Patch(Doc doc, Shape s, Int32Rect box)
    {
        // Strength rounded into 2..80 is the tile size for pixelate and the radius for blur.
        int block = (int)Math.Clamp(Math.Round(s.Style.Strength), 2, 80);
        // Same shape, same rectangle, same amount: the painted bytes cannot
        // have changed, so there is nothing to recompute. Moving the shape
        // misses, because the rectangle moved.
        string key = $"{s.Kind}|{box.X}|{box.Y}|{box.Width}|{box.Height}|{block}";
        if (_patches.TryGetValue(key, out var cached)) { return cached; }

        // Keep the cache bounded.
        if (_patches.Count > 60) { _patches.Clear(); }
        // Works from the document's full pixel bytes, with doc.Width as the row length.
        byte[] px = s.Kind == Kinds.Blur
            ? Effects.Blur(doc.Bytes, doc.Width, box, block)
            : Effects.Pixelate(doc.Bytes, doc.Width, box, block);
        return _patches[key] = Pix.From(px, box.Width, box.Height);
    }

    /// <summary>The cropped, scaled image a copy and a save are made of.</summary>
    public BitmapSource Flatten(Doc doc)
    {
        var crop = doc.Crop;
        var visual = new DrawingVisual();
        // Nearest-neighbour keeps edges crisp at 1:1.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var dc = visual.RenderOpen())
        {
            // Clips to the crop size and shifts the crop's corner to the origin. The two Pops undo
            // these in reverse order.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, crop.Width, crop.Height)));
            dc.PushTransform(new TranslateTransform(-crop.X, -crop.Y));
            Draw(dc, doc);
            dc.Pop();
            dc.Pop();
        }
        // At 96 DPI one drawing unit is one pixel, so the bitmap is exactly the crop size.
        var target = new RenderTargetBitmap(crop.Width, crop.Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var image = Pix.Normalise(target);

        // Scale with the interpolated path, not a block-doubled picture.
        if (doc.OutW > 0 && doc.OutH > 0 && (doc.OutW != crop.Width || doc.OutH != crop.Height))
        {
            var scaled = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(scaled, BitmapScalingMode.HighQuality);
            using (var dc = scaled.RenderOpen())
            {
                dc.DrawImage(image, new Rect(0, 0, doc.OutW, doc.OutH));
            }
            var out2 = new RenderTargetBitmap(doc.OutW, doc.OutH, 96, 96, PixelFormats.Pbgra32);
            out2.Render(scaled);
            image = Pix.Normalise(out2);
        }
        return image;
    }
}
