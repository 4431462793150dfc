using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Shutter.Core;

/// <summary>The tools, by the names that travel into the saved work.</summary>
public static class Kinds
{
    public const string Arrow = "arrow";
    public const string Line = "line";
    public const string Rect = "rect";
    public const string Ellipse = "ellipse";
    public const string Pen = "pen";
    public const string Marker = "marker";
    public const string Text = "text";
    public const string Callout = "callout";
    public const string Step = "step";
    public const string Spotlight = "spotlight";
    public const string Redact = "redact";
    public const string Blur = "blur";
    public const string Pixelate = "pixelate";

    /// <summary>The box tools: two dragged corners and one outline - rectangle, ellipse, spotlight and the pixel tools.</summary>
    public static bool IsBox(string k) => k is Rect or Ellipse or Spotlight or Redact or Blur or Pixelate;
    /// <summary>The line tools: a start, an end and a head at the end.</summary>
    public static bool IsLine(string k) => k is Arrow or Line;
    /// <summary>The freehand tools: a point list - the pen and the marker.</summary>
    public static bool IsStroke(string k) => k is Pen or Marker;
    /// <summary>The tools that carry typed words.</summary>
    public static bool HasText(string k) => k is Text or Callout;
    /// <summary>The tools that hide information rather than draw over it.</summary>
    public static bool Hides(string k) => k is Redact or Blur or Pixelate;
}

/// <summary>What a shape looks like. A shape holds its own copy, so a change of the current colour afterwards cannot
/// reach back and repaint a mark that has already gone down.</summary>
public sealed class ToolStyle
{
    /// <summary>A "#AARRGGBB" string, which is what travels into the saved work.</summary>
    public string Color { get; set; } = "#FFE5484D";

    public double Thickness { get; set; } = 4;

    /// <summary>Marker and spotlight opacity, 0..1.</summary>
    public double Opacity { get; set; } = 1;

    public string Font { get; set; } = "Segoe UI";

    public double FontSize { get; set; } = 20;

    /// <summary>The blur radius or the pixelate block size, in image pixels.</summary>
    public double Strength { get; set; } = 12;

    /// <summary>Whether a rectangle or an ellipse is filled instead of stroked.</summary>
    public bool Fill { get; set; }

    /// <summary>
    /// A shallow copy is whole here because every member is a value or an immutable string.
    /// </summary>
    public ToolStyle Clone() => (ToolStyle)MemberwiseClone();

    /// <summary>The look a fresh shape of each tool starts from: a marker wide and see-through, a pen a touch lighter
    /// than a rectangle, the type tools in their own sizes.</summary>
    public static ToolStyle Default(string kind) => kind switch
    {
        Kinds.Marker => new ToolStyle { Color = "#FFFFD60A", Thickness = 18, Opacity = 0.45 },
        Kinds.Pen => new ToolStyle { Thickness = 3 },
        Kinds.Text => new ToolStyle { FontSize = 22 },
        Kinds.Callout => new ToolStyle { Color = "#FF1F6FEB", FontSize = 18 },
        Kinds.Step => new ToolStyle { FontSize = 18 },
        Kinds.Redact => new ToolStyle { Color = "#FF000000" },
        Kinds.Spotlight => new ToolStyle { Opacity = 0.6 },
        Kinds.Blur => new ToolStyle { Strength = 14 },
        Kinds.Pixelate => new ToolStyle { Strength = 14 },
        _ => new ToolStyle(),
    };
}

/// <summary>One mark on the picture. The points are in image pixels, so a shape means the same thing at any zoom and
/// at the saved size. Geometry and look live together and a Clone copies all of it.</summary>
public sealed class Shape
{
    public string Kind { get; set; } = Kinds.Rect;

    public double X1 { get; set; }

    public double Y1 { get; set; }

    public double X2 { get; set; }

    public double Y2 { get; set; }

    /// <summary>The freehand points as x,y pairs.</summary>
    public List<double> Pts { get; set; }

    /// <summary>The words on a text or a callout.</summary>
    public string Text { get; set; } = "";

    /// <summary>A step's number, fixed when it was dropped.</summary>
    public int Number { get; set; }

    public ToolStyle Style { get; set; } = new();

    /// <summary>
    /// Pts gets a new list, so moving a clone's points leaves the source shape's points where they
    /// were.
    /// </summary>
    public Shape Clone() => new()
    {
        Kind = Kind,
        X1 = X1,
        Y1 = Y1,
        X2 = X2,
        Y2 = Y2,
        Pts = Pts is null ? null : new List<double>(Pts),
        Text = Text,
        Number = Number,
        Style = Style.Clone(),
    };

    /// <summary>The outline a box tool draws along.</summary>
    public Rect Box => new(new Point(X1, Y1), new Point(X2, Y2));

    /// <summary>
    /// The covered pixels, clamped to the picture: floor and ceiling round outward, so X from 2.4
    /// to 5.1 gives columns 2 to 5, width 4. A shape wholly off the picture gives a zero width or
    /// height.
    /// </summary>
    public Int32Rect PixelBox(int width, int height)
    {
        int x0 = Math.Clamp((int)Math.Floor(Math.Min(X1, X2)), 0, width);
        int y0 = Math.Clamp((int)Math.Floor(Math.Min(Y1, Y2)), 0, height);
        int x1 = Math.Clamp((int)Math.Ceiling(Math.Max(X1, X2)), 0, width);
        int y1 = Math.Clamp((int)Math.Ceiling(Math.Max(Y1, Y2)), 0, height);
        return new Int32Rect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }

    /// <summary>Carries the shape along unchanged - no clamp at the edges of the picture, so a mark moved off it
    /// keeps its points.</summary>
    public void Move(double dx, double dy)
    {
        X1 += dx;
        Y1 += dy;
        X2 += dx;
        Y2 += dy;
        if (Pts is not null)
        {
            // Pts holds x,y pairs, so it is walked two at a time; an odd count would overrun.
            for (int i = 0; i < Pts.Count; i += 2)
            {
                Pts[i] += dx;
                Pts[i + 1] += dy;
            }
        }
    }
}

/// <summary>The editable picture. The capture stays as it was taken: the crop and the final size are kept beside it,
/// not applied to its pixels.</summary>
public sealed class Doc
{
    private byte[] _bytes;

    /// <summary>The whole capture.</summary>
    public BitmapSource Base { get; }

    /// <summary>The capture's own pixels, kept for the tools that read them.</summary>
    public byte[] Bytes => _bytes ??= Pix.Bytes(Base);

    public int Width => Base.PixelWidth;

    public int Height => Base.PixelHeight;

    /// <summary>What is kept of the capture, in its own pixels.</summary>
    public Int32Rect Crop { get; set; }

    /// <summary>The size of the saved picture, 0 or less for the crop as it is.</summary>
    public int OutW { get; set; }

    public int OutH { get; set; }

    /// <summary>The marks, in creation order.</summary>
    public List<Shape> Shapes { get; private set; } = new();

    public Doc(BitmapSource original, string annotations = null)
    {
        Base = original;
        // A new document keeps the whole capture until a crop is set or restored.
        Crop = new Int32Rect(0, 0, Width, Height);
        if (annotations is not null)
        {
            Restore(annotations);
        }
    }

    /// <summary>Whether the crop is anything other than the whole capture.</summary>
    public bool Cropped => Crop.Width != Width || Crop.Height != Height;

    /// <summary>
    /// A non-positive OutW or OutH falls back to the crop's own size.
    /// </summary>
    public int FinalW => OutW > 0 ? OutW : Crop.Width;

    public int FinalH => OutH > 0 ? OutH : Crop.Height;

    /// <summary>Nothing painted, nothing cropped, no size forced.</summary>
    public bool Untouched => Shapes.Count == 0 && !Cropped && OutW == 0;

    /// <summary>The annotations, the crop and the output size, as JSON.</summary>
    public string Snapshot()
    {
        Saved saved = new()
        {
            CropX = Crop.X,
            CropY = Crop.Y,
            CropW = Crop.Width,
            CropH = Crop.Height,
            OutW = OutW,
            OutH = OutH,
            Shapes = Shapes,
        };
        return System.Text.Json.JsonSerializer.Serialize(saved, Json);
    }

    public void Restore(string snapshot)
    {
        // A JSON null gives an empty Saved, so nothing is kept beyond defaults.
        Saved saved = System.Text.Json.JsonSerializer.Deserialize<Saved>(snapshot, Json) ?? new Saved();
        Shapes = saved.Shapes;
        // The corner is pulled inside the picture first, so the width and height clamps below
        // always have at least one pixel to work with.
        Int32Rect crop = new(Math.Clamp(saved.CropX, 0, Width - 1),
            Math.Clamp(saved.CropY, 0, Height - 1), saved.CropW, saved.CropH);
        // A zero or negative saved width means the whole width; any width is then held to at least
        // 1 and no further than the right edge. Example: width 100, X 90, saved 50 gives 10.
        crop.Width = Math.Clamp(crop.Width <= 0 ? Width : crop.Width, 1, Width - crop.X);
        crop.Height = Math.Clamp(crop.Height <= 0 ? Height : crop.Height, 1, Height - crop.Y);
        Crop = crop;
        // Negative sizes are kept as 0, which means the crop's own size.
        OutW = Math.Max(0, saved.OutW);
        OutH = Math.Max(0, saved.OutH);
    }

    /// <summary>The number a fresh step gets.</summary>
    public int NextStep => Shapes.Where(s => s.Kind == Kinds.Step).Select(s => s.Number).DefaultIfEmpty().Max() + 1;

    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = false };

    private sealed class Saved
    {
        public int CropX { get; set; }

        public int CropY { get; set; }

        public int CropW { get; set; }

        public int CropH { get; set; }

        public int OutW { get; set; }

        public int OutH { get; set; }

        public List<Shape> Shapes { get; set; } = new();
    }
}
