/*
 * Holds the single list of markup tools and builds their toolbar icons. Each Tool record pairs a
 * kind string with a display name, a shortcut key, path markup for its icon and a tip. Get finds a
 * tool by kind, and Icon turns a tool's path markup into a 20 × 20 WPF shape.
 */
using System.Windows.Media;
using System.Windows.Shapes;
using static System.Windows.Input.Key;

namespace Shutter.Ui;

/// <summary>The one list of markup tools, with their shortcut keys, icons and tips.</summary>
public static class Tools
{
    /// <summary>Tool kinds that other code checks for, spelled once.</summary>
    public const string Select = "select", Crop = "crop";

    /// <summary>
    /// Filled paints the icon's inside with the stroke brush, as Redact does. Weight is the icon's
    /// stroke thickness: 1.6 unless set, 6 for the Highlighter and 2.6 for Blur.
    /// </summary>
    public sealed record Tool(string Kind, string Name, System.Windows.Input.Key? Key, string Icon, string Tip,
                              bool Filled = false, double Weight = 1.6)
    {
        /// <summary>Whether the tool changes the picture: every tool but Select and Crop draws on it.</summary>
        public bool Modifying => Kind is not (Select or Crop);
    }

    /// <summary>
    /// Every kind and every shortcut key in this list appears once, and the "select" and "crop"
    /// entries match the Select and Crop constants.
    /// </summary>
    public static readonly Tool[] All =
    {
        new("select", "Select", V, "M5,3 L5,16 L8.5,12.5 L11,17.5 L13,16.5 L10.5,11.8 L15,11.5 Z", "Select, move, resize, restyle or delete an annotation"),
        new("arrow", "Arrow", A, "M4,16 L16,4 M9,4 L16,4 L16,11", "Arrow. Hold Shift for straight angles"),
        new("line", "Line", L, "M4,16 L16,4", "Line. Hold Shift for straight angles"),
        new("rect", "Rectangle", R, "M3.5,5.5 H16.5 V14.5 H3.5 Z", "Rectangle. Hold Shift for a square"),
        new("ellipse", "Ellipse", E, "M10,4.5 A6.5,5.5 0 1 1 9.99,4.5 Z", "Ellipse. Hold Shift for a circle"),
        new("pen", "Pen", P, "M3,15 C5,8 8,17 10,10 S14,6 17,5", "Freehand pen"),
        new("marker", "Highlighter", H, "M3.5,11 H16.5", "Highlighter", false, 6),
        new("text", "Text", T, "M5,5 H15 M10,5 V16", "Text. Tick Background for a panel behind it. Ctrl+Enter or a click outside finishes"),
        new("callout", "Callout", B, "M3.5,4.5 H16.5 V12.5 H9 L5.5,16 V12.5 H3.5 Z", "Speech bubble. Press where it should point, drag to where the bubble goes"),
        new("step", "Step", N, "M10,3.5 A6.5,6.5 0 1 1 9.99,3.5 Z M8.8,8 L10.5,6.8 V13.4", "Numbered step. Each click places the next number"),
        new("crop", "Crop", C, "M6,2.5 V14 H17.5 M2.5,6 H14 V17.5", "Crop. Drag over the part to keep. It can be undone"),
        new("spotlight", "Spotlight", S, "M3,3 H17 V17 H3 Z M7,7 H13 V13 H7 Z", "Spotlight. Dims everything outside the area you drag"),
        new("redact", "Redact", X, "M3,7 H17 V13 H3 Z",
            "Redact with a solid box (recommended). The pixels under it are gone from the saved file for good. The safe choice for passwords and personal data", true),
        new("blur", "Blur", U, "M5,6 h0.1 M10,6 h0.1 M15,6 h0.1 M5,10 h0.1 M10,10 h0.1 M15,10 h0.1 M5,14 h0.1 M10,14 h0.1 M15,14 h0.1",
            "Blur. Careful: a light blur can sometimes be reversed. For passwords and personal data use the solid Redact box instead", Weight: 2.6),
        new("pixelate", "Pixelate", I, "M3,3 H17 V17 H3 Z M3,10 H17 M10,3 V17",
            "Pixelate. Careful: like blur, pixelated text can sometimes be worked out. For passwords and personal data use the solid Redact box instead"),
    };

    /// <summary>
    /// Returns the first tool whose kind matches. Enumerable.First throws InvalidOperationException
    /// when no kind matches, so callers must pass one of the kinds listed above.
    /// </summary>
    public static Tool Get(string kind) => All.First(t => t.Kind == kind);

    /// <summary>
    /// The round caps turn very short segments into dots. For example, each "h0.1" segment in the
    /// Blur icon, drawn 2.6 wide, shows as a round dot about 2.6 across.
    /// </summary>
    public static System.Windows.FrameworkElement Icon(Tool t, Brush brush) => new Path
    {
        Data = System.Windows.Media.Geometry.Parse(t.Icon), Stroke = brush, Fill = t.Filled ? brush : null,
        StrokeThickness = t.Weight, Width = 20, Height = 20,
        StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
        StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
    };
}
