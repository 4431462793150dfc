/*
 * Shows a picture cropped and scaled in a WPF window, lets the user draw, select, move and restyle
 * annotation shapes on it, and crops, resizes, copies, saves, pins or drags out the result.
 * Presses on the inner View are turned into picture pixels and passed through Down, Drag and Up,
 * which set an Act mode and hold a draft shape or crop rectangle that the View's OnRender draws
 * with the shared Renderer, along with the crop shading and selection handles. Each finished
 * change goes through Commit, which pushes a string snapshot of the whole Doc onto an undo stack,
 * so undo and redo swap whole snapshots instead of reversing single edits. A note being typed
 * lives in a TextBox laid over the canvas, and CommitText runs before tool changes, undo, resizing
 * and output so the typed text reaches the shape and the snapshot. Editors are listed in the
 * static Open list, and closing one stores its annotations through Keep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Shutter.Core;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Line = System.Windows.Shapes.Line;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Shape = Shutter.Core.Shape;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace Shutter.Ui;

/// <summary>
/// The cropping and annotation editor, for a capture or any other picture. The annotations are kept
/// apart from the picture, so they stay editable after saving.
/// </summary>
public sealed class EditorWindow : Window
{
    /// <summary>
    /// Each editor shown through Show is listed here until its Closed handler removes it;
    /// OpenCapture searches it so asking for a capture that is already open activates that window
    /// instead of making a second one.
    /// </summary>
    public static readonly List<EditorWindow> Open = new();

    /// <summary>
    /// Colours are written as #AARRGGBB strings; BuildOptions compares them case-insensitively with
    /// a style's colour to ring the chosen swatch, and the tooltip shows hex[3..], the text after
    /// "#FF".
    /// </summary>
    static readonly string[] Swatches = ["#FFE5484D", "#FFF76B15", "#FFFFD60A", "#FF30A46C", "#FF1F6FEB", "#FF8E4EC6", "#FF000000", "#FFFFFFFF"];

    /// <summary>
    /// Each preset is a display name, a colour and a thickness; clicking one applies the colour and
    /// thickness together and also sets opacity back to 1.
    /// </summary>
    static readonly (string, string, double)[] Presets =
    [
        ("Bold red", "#FFE5484D", 6),
        ("Fine blue", "#FF1F6FEB", 2.5),
        ("Green", "#FF30A46C", 4),
        ("Black", "#FF000000", 4),
        ("White", "#FFFFFFFF", 4),
    ];

    /// <summary>
    /// Font families offered in the font menu for text and step annotations; each menu item is
    /// drawn in its own font.
    /// </summary>
    static readonly string[] Fonts = ["Segoe UI", "Arial", "Calibri", "Verdana", "Georgia", "Times New Roman", "Consolas", "Courier New", "Comic Sans MS", "Impact"];

    static Settings Cfg => App.Cfg;

    public Doc Doc { get; private set; }
    public CaptureRow? Row { get; private set; }
    public Shape? Selected { get; private set; }
    public string Tool { get; private set; }
    public int UndoCount => _undo.Count;
    public int RedoCount => _redo.Count;

    readonly Renderer _renderer = new();
    /// <summary>
    /// Both stacks hold whole document snapshots from Doc.Snapshot, with the most recent step on
    /// top.
    /// </summary>
    readonly Stack<string> _undo = new(), _redo = new();
    /// <summary>
    /// _last is the snapshot of the last committed state, which Commit pushes onto _undo when
    /// something changes; _coalesce is the key of the latest commit, used to merge repeated changes
    /// of one kind.
    /// </summary>
    string _last, _coalesce;
    /// <summary>
    /// Environment.TickCount64 at the latest commit; Commit compares against it to decide whether a
    /// same-key change still merges.
    /// </summary>
    long _coalesceAt;
    /// <summary>
    /// The window title without the suffix, and the title a picture gets when Keep or Save adds it
    /// to the library.
    /// </summary>
    string _sourceName;

    readonly View _view;
    readonly ScrollViewer _scroll;
    /// <summary>
    /// Tool buttons keyed by tool kind, so SetTool can repaint the highlight on every button.
    /// </summary>
    readonly Dictionary<string, Border> _toolButtons = new();
    readonly TextBlock _status, _info;
    readonly StackPanel _options;
    double _zoom = 1;          // device pixels per picture pixel
    bool _fit = true;          // keep the whole picture on screen as the window resizes
    /// <summary>
    /// While a note is being typed, _editBox is the overlay TextBox and _editing the shape it
    /// writes into; both are null otherwise.
    /// </summary>
    TextBox? _editBox;
    Shape? _editing;
    /// <summary>
    /// True when the note being typed was created by this press, so CommitText can drop an empty
    /// one without recording an undo step.
    /// </summary>
    bool _editingIsNew;

    /// <summary>
    /// Returns null when App.Allowed is false or when the library can no longer open the capture;
    /// an editor already showing a row with the same Id is activated and returned instead.
    /// </summary>
    public static EditorWindow? OpenCapture(CaptureRow row)
    {
        if (!App.Allowed) return null;
        var existing = Open.FirstOrDefault(e => e.Row?.Id == row.Id);
        if (existing is not null) { existing.Activate(); return existing; }
        var doc = App.Lib.Open(row);
        if (doc is null) { Toast.Say("That capture can no longer be opened", "Its files are gone from this PC."); return null; }
        // An empty capture title falls back to the name of the capture mode.
        return Show(new EditorWindow(doc, row, row.Title.Length > 0 ? row.Title : Modes.Name(row.Mode)));
    }

    /// <summary>
    /// The editor starts with no CaptureRow; the picture becomes a library item only when Keep or
    /// Save later adds it.
    /// </summary>
    public static EditorWindow? OpenImage(BitmapSource image, string name)
    {
        if (!App.Allowed) return null;
        return Show(new EditorWindow(new Doc(image), null, name));
    }

    public static EditorWindow? OpenFile(string file)
    {
        if (!App.Allowed) return null;
        // Any loading error becomes a toast and a null result, so the caller never sees the
        // exception.
        try { return OpenImage(Pix.Load(file), Path.GetFileName(file)); }
        catch (Exception e) { Toast.Say("That file could not be opened", e.Message); return null; }
    }

    /// <summary>
    /// The editor is added to Open before it is shown, so the list is complete by the time the
    /// window can be closed.
    /// </summary>
    static EditorWindow Show(EditorWindow editor) { Open.Add(editor); editor.Show(); editor.Activate(); return editor; }

    /// <summary>
    /// Iterates a copy, because each Close raises Closed, which removes that window from Open
    /// during the loop.
    /// </summary>
    public static void CloseAll() { foreach (var e in Open.ToList()) e.Close(); }

    // --- construction --------------------------------------------------------

    EditorWindow(Doc doc, CaptureRow? row, string title)
    {
        Doc = doc;
        Row = row;
        _sourceName = title;
        Title = title + " – Shutter";
        Width = 1100; Height = 800; MinWidth = 760; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Kit.Dress(this, "edit");
        Background = Kit.Bg;
        Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Shutter;component/Resources/AppIcon.ico"));
        // _last starts as the opening state, so the first Commit has a snapshot to push and undo
        // can return to the untouched picture.
        _last = doc.Snapshot();
        // The tool is the one used last, except crop when there is none or when the last tool is a
        // Modifying one and the Doc is still untouched; && binds tighter than ||, so Untouched
        // only qualifies the Modifying case.
        Tool = Cfg.LastTool is null || Tools.Get(Cfg.LastTool).Modifying && Doc.Untouched ? "crop" : Cfg.LastTool;

        // The drawing surface, which owns the mouse while an annotation tool is active.
        _view = new View(this);
        _scroll = new ScrollViewer
        {
            Background = Kit.Bg,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
            Content = _view,
        };
        // Preview, at window level, so shortcuts reach OnKey before a child control consumes the
        // key.
        PreviewKeyDown += OnKey;
        // Ctrl+wheel zooms by 1.25 or 0.8 per notch, so one notch up from 100% gives 125% and one
        // notch down returns to 100%; without Ctrl the event passes on and the ScrollViewer
        // scrolls.
        PreviewMouseWheel += (_, e) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            e.Handled = true;
            SetZoom(_zoom * (e.Delta > 0 ? 1.25 : 0.8));
        };
        AllowDrop = true;
        // Only the first dropped file is used, and only when Board.IsPicture accepts it; Replace
        // stores the current annotations before swapping pictures.
        Drop += (_, e) =>
        {
            if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] { Length: > 0 } files && Board.IsPicture(files[0]))
                Replace(() => Pix.Load(files[0]), Path.GetFileName(files[0]));
        };

        var bar = new ToolBar();
        // One button per tool, in the order of Tools.All, with the tool's shortcut key in the
        // tooltip when it has one.
        foreach (var tool in Tools.All)
        {
            var grip = Tip(new Border
            {
                Width = 34, Height = 30, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 2, 0),
                Cursor = tool.Kind == "crop" ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Hand,
                Child = Tools.Icon(tool, Kit.Fg),
            }, tool.Key is null ? tool.Name : $"{tool.Name} ({tool.Key})");
            // Copied to a local so each click handler selects its own tool.
            var kind = tool.Kind;
            grip.MouseLeftButtonDown += (_, _) => SetTool(kind);
            _toolButtons[kind] = grip;
            bar.Items.Add(grip);
        }
        void Sep() => bar.Items.Add(new Separator { Background = Kit.Line, Margin = new Thickness(6, 5, 6, 5) });

        Sep();
        // Filled by BuildOptions with the controls for the tool or shape currently being styled.
        _options = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // The zoom controls live in the footer: the options row is as wide as the window, so every
        // control added to it squeezes the options off.
        var undo = Small("↶", "Undo  Ctrl+Z", Undo); var redo = Small("↷", "Redo  Ctrl+Y", Redo);
        var size = Tip(Kit.Ghost("Size…", AskResize), "Make the picture bigger or smaller");
        // Fit turns fit mode back on so later window resizes keep refitting, whereas SetZoom
        // always turns it off.
        var fit = Tip(Kit.Ghost("Fit", () => { _fit = true; FitZoom(); }), "Zoom so the whole picture is visible  Ctrl+0");

        var bottom = new DockPanel { LastChildFill = false, Margin = new Thickness(12, 8, 12, 8) };
        _status = Kit.T("", 12.5, Kit.Dim);
        bottom.Children.Add(Kit.Inline(4, undo, redo));
        _info = Kit.T("", 12, Kit.Dim);
        _info.VerticalAlignment = VerticalAlignment.Center;
        _info.Margin = new Thickness(14, 0, 12, 0);
        bottom.Children.Add(_info);
        // Both buttons scale by 1.25, the same step as Ctrl+wheel; SetZoom keeps the result
        // between 5% and 1600%.
        var shrink = Small("−", "Zoom out  Ctrl+wheel", () => SetZoom(_zoom / 1.25));
        var grow = Small("＋", "Zoom in  Ctrl+wheel", () => SetZoom(_zoom * 1.25));
        var hundred = Tip(Kit.Ghost("100%", () => SetZoom(1)), "Show one preview pixel per picture pixel  Ctrl+1");
        hundred.Margin = new Thickness(0, 0, 12, 0);
        bottom.Children.Add(Kit.Inline(4, size, fit, shrink, grow, hundred));

        // Dragging this hands the finished picture to another program as a file.
        var dragGrip = Tip(new Border
        {
            Padding = new Thickness(8, 4, 8, 4), CornerRadius = new CornerRadius(6), Background = Kit.Panel2,
            BorderBrush = Kit.Line, BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.SizeAll,
            Child = Kit.T("Drag", 12, Kit.Dim),
        }, "Drag the picture into another program");
        // Where the press landed on the drag grip, or null while no press is pending.
        Point? pressed = null;
        // Capturing the mouse keeps moves and the release coming to the grip even when the pointer
        // leaves it.
        dragGrip.MouseLeftButtonDown += (_, e) => { pressed = e.GetPosition(dragGrip); dragGrip.CaptureMouse(); };
        dragGrip.MouseLeftButtonUp += (_, _) => { pressed = null; dragGrip.ReleaseMouseCapture(); };
        dragGrip.MouseMove += (_, e) =>
        {
            // The drag starts only once the pointer is 4 DIP from the press with the button still
            // down, so a plain click does nothing; the press and capture are cleared before
            // DoDragDrop runs.
            if (pressed is not { } at || e.LeftButton != MouseButtonState.Pressed || (e.GetPosition(dragGrip) - at).Length < 4) return;
            pressed = null;
            dragGrip.ReleaseMouseCapture();
            DragOut(dragGrip);
        };
        // Pin and Copy each use Flatten, so the pinned or copied picture carries the cropping,
        // resizing and annotations.
        var actions = Kit.Inline(6, dragGrip,
            Small("Pin", "Keep the picture on top  Ctrl+P", () => PinWindow.Pin(Flatten())),
            Small("Copy", "Copy  Ctrl+C", () => Copy()),
            Small("Save as…", "Save as  Ctrl+Shift+S", SaveAs),
            Small("Save", "Save  Ctrl+S", () => Save()),
            Kit.Btn("Done", Finish));
        DockPanel.SetDock(actions, Dock.Right);
        bottom.Children.Add(actions);
        DockPanel.SetDock(_status, Dock.Left);
        bottom.Children.Add(_status);

        // Bar and options dock at the top and the footer at the bottom; the ScrollViewer is added
        // last, so it fills the space that is left.
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_options, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(_options);
        root.Children.Add(bottom);
        root.Children.Add(_scroll);

        // A window resize refits only while fit mode is on, so a zoom picked by hand is kept.
        SizeChanged += (_, _) => { if (_fit) FitZoom(); };
        Content = root;
        Loaded += (_, _) => { FitZoom(); _view.Focus(); };   // Loaded, so the ScrollViewer has its size
        // On close the window leaves Open, stores its annotations, and saves settings, which hold
        // LastTool and the tool defaults changed by Restyle; App.Idle runs once the last editor is
        // gone.
        Closed += (_, _) =>
        {
            Open.Remove(this);
            Keep();
            App.Data.SaveSettings();
            if (Open.Count == 0) App.Idle();
        };
        // Runs last because SetTool needs _view, _toolButtons and _options to exist.
        SetTool(Tool);
    }

    /// <summary>
    /// Returns the element it was given, so tooltips can be set inline while building the layout.
    /// </summary>
    static T Tip<T>(T element, string tip) where T : FrameworkElement { element.ToolTip = tip; return element; }
    /// <summary>
    /// Not focusable, so clicking one of these buttons leaves keyboard focus where it was.
    /// </summary>
    static Button Small(string text, string tip, Action click)
    { var b = Kit.Ghost(text, click); b.ToolTip = tip; b.Margin = new Thickness(0, 0, 6, 0); b.Focusable = false; return b; }

    /// <summary>
    /// problem picks the error colour, otherwise the success colour is used.
    /// </summary>
    void Say(string text, bool problem = false) { _status.Text = text; _status.Foreground = problem ? Kit.Bad : Kit.Good; }

    /// <summary>
    /// Shows the output size, the original size once the picture is cropped or resized, the zoom as
    /// a whole percentage and the number of annotations; a zoom of 0.5 shows as 50%.
    /// </summary>
    void ShowInfo()
    {
        var pos = $"{Doc.FinalW} × {Doc.FinalH}";
        if (Doc.Cropped || Doc.OutW > 0) pos += $"  (original {Doc.Width} × {Doc.Height})";
        _info.Text = $"{pos}   ·   {_zoom * 100:0}%   ·   {Fmt.Count(Doc.Shapes.Count, "annotation", "annotations")}";
    }

    // --- tools, options and style --------------------------------------------

    public void SetTool(string kind)
    {
        // A note still being typed is finished and committed before the tool changes.
        CommitText();
        Tool = kind;
        // Only the select tool keeps a selection.
        if (kind != "select") Selected = null;
        Cfg.LastTool = kind;
        foreach (var (k, b) in _toolButtons)
        {
            var on = k == kind;
            b.Background = on ? Kit.Selected : System.Windows.Media.Brushes.Transparent;
            ((System.Windows.Shapes.Shape)((Decorator)b).Child).Stroke = on ? Kit.Accent : Kit.Fg;
            if (Tools.Get(k).Filled) ((System.Windows.Shapes.Shape)((Decorator)b).Child).Fill = on ? Kit.Accent : Kit.Fg;
        }
        _view.Cursor = kind == "select" ? System.Windows.Input.Cursors.Arrow
            : kind == "text" ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.Cross;
        BuildOptions();
        _view.InvalidateVisual();
    }

    /// <summary>The style of the tool being configured: the selected shape's, else the active tool's.</summary>
    string? StyleKind => Selected?.Kind ?? (Tool is "select" or "crop" ? null : Tool);
    /// <summary>
    /// The selected shape's own style object when a shape is selected, else the settings defaults
    /// for the tool; null for select and crop with nothing selected.
    /// </summary>
    ToolStyle? ActiveStyle => Selected?.Style ?? (StyleKind is { } k ? Cfg.Tool(k) : null);

    /// <summary>
    /// Change a style. With no shape selected the change becomes the defaults for the next annotation,
    /// which is how you set a colour, thickness and font before drawing. With a shape selected it
    /// changes that shape, so yellow becomes red without deleting and redoing it.
    /// </summary>
    public void Restyle(Action<ToolStyle> change, string what)
    {
        // The change always goes into the tool defaults, and with a shape selected also into that
        // shape, committed under "style:" plus the setting name; dragging a slider from 4 to 12
        // fires many changes, and each one that follows the last within 900 ms merges into the
        // same undo step.
        var kind = StyleKind;
        if (kind is null) return;
        change(Cfg.Tool(kind));
        if (Selected is not null) { change(Selected.Style); Commit("style:" + what); }
        _view.InvalidateVisual();
    }

    /// <summary>
    /// Clears the options row and rebuilds it for StyleKind; it runs again after any change that
    /// alters which controls appear or which values they show.
    /// </summary>
    void BuildOptions()
    {
        _options.Children.Clear();
        var style = ActiveStyle;
        var kind = StyleKind;
        // With nothing to style, the row shows one hint line for either crop or select.
        if (style is null || kind is null)
        {
            _options.Children.Add(Kit.T(Tool == "crop"
                ? "Drag over the part of the picture to keep. Undo brings the rest back."
                : "Click an annotation to select it. Drag to move, drag a handle to resize, Delete removes it. Its colour and size can be changed here.", 12.5, Kit.Dim));
            return;
        }

        // Adds a control centred vertically, with gap DIP of space to its right.
        void Place(UIElement e, double gap = 14)
        {
            if (e is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Center; fe.Margin = new Thickness(0, 0, gap, 0); }
            _options.Children.Add(e);
        }

        // -- colour. Everything but blur, pixelate and spotlight has one.
        if (kind is not ("blur" or "pixelate" or "spotlight"))
        {
            // One round swatch per fixed colour; the one equal to the style's colour gets a
            // thicker accent ring.
            foreach (var hex in Swatches)
            {
                var colour = Renderer.ParseColor(hex);
                var chosen = style.Color.Equals(hex, StringComparison.OrdinalIgnoreCase);
                var dot = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Kit.B(colour),
                    BorderBrush = chosen ? Kit.Accent : Kit.Line, BorderThickness = new Thickness(chosen ? 2.5 : 1),
                    ToolTip = hex[3..], Cursor = System.Windows.Input.Cursors.Hand,
                };
                // Rebuilt after restyling so the ring moves to the new swatch.
                dot.MouseLeftButtonDown += (_, _) => { Restyle(s => s.Color = hex, "color"); BuildOptions(); };
                Place(dot, 5);
            }
            // The Windows Forms colour dialog opens on the current colour's RGB; its choice is
            // turned back into an opaque #FF hex string, and the dialog is disposed afterwards.
            Place(Small("More…", "Any colour", () =>
            {
                var col = Renderer.ParseColor(style.Color);
                var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, Color = System.Drawing.Color.FromArgb(col.R, col.G, col.B) };
                using (dialog) if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                 { var hex = $"#FF{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}"; Restyle(s => s.Color = hex, "color"); BuildOptions(); }
            }), 14);
        }

        // -- size
        if (Kinds.IsLine(kind) || Kinds.IsStroke(kind) || kind is "rect" or "ellipse")
            Slider("Thickness", 1, 40, style.Thickness, (s, v) => s.Thickness = v, "thickness");
        // Text-bearing kinds and numbered steps get a font menu and a size slider from 8 to 96.
        if (Kinds.HasText(kind) || kind == "step")
        {
            // The button's own action is empty; its Click handler below opens the font menu under
            // it.
            var font = Small(style.Font, "Font", () => { });
            var menu = new ContextMenu();
            foreach (var f in Fonts)
            {
                var item = new MenuItem { Header = f, FontFamily = new System.Windows.Media.FontFamily(f), FontSize = 14 };
                var name = f;
                // SyncEditBox applies the new font to a note being typed straight away.
                item.Click += (_, _) => { Restyle(s => s.Font = name, "font"); BuildOptions(); SyncEditBox(); };
                menu.Items.Add(item);
            }
            font.Click += (_, _) => { menu.PlacementTarget = font; menu.IsOpen = true; };
            Place(font, 8);
            Slider("Size", 8, 96, style.FontSize, (s, v) => { s.FontSize = v; SyncEditBox(); }, "fontsize");
        }
        // One strength setting, labelled Blur or Block, ranging from 2 to 40.
        if (kind is "blur" or "pixelate")
            Slider(kind == "blur" ? "Blur" : "Block", 2, 40, style.Strength, (s, v) => s.Strength = v, "strength");
        // The slider works in percent from 10 to 100 and stores a fraction, so 60 on the slider
        // stores 0.6; for spotlight it is labelled Dimming.
        if (kind is not ("redact" or "blur" or "pixelate"))
            Slider(kind == "spotlight" ? "Dimming" : "Opacity", 10, 100, style.Opacity * 100, (s, v) => s.Opacity = v / 100, "opacity", "%");
        // A fill checkbox, labelled Background for text and Filled for boxes and ellipses.
        if (kind is "rect" or "ellipse" or "text")
        {
            var fill = Kit.Check(kind == "text" ? "Background" : "Filled", style.Fill);
            fill.Focusable = false;
            fill.Click += (_, _) => Restyle(s => s.Fill = fill.IsChecked == true, "fill");
            Place(fill);
        }

        // -- presets: a colour and a thickness together, one click
        if (Kinds.IsLine(kind) || Kinds.IsStroke(kind) || kind is "rect" or "ellipse")
        {
            // A thin divider separating the presets from the sliders.
            Place(new Border { Width = 1, Height = 22, Background = Kit.Line }, 12);
            // Each preset's sample line is drawn with its thickness capped at 6, so thick presets
            // still fit the 30 by 22 swatch.
            foreach (var (name, colour, thickness) in Presets)
            {
                var swatch = new Border
                {
                    Width = 30, Height = 22, CornerRadius = new CornerRadius(5), Background = Kit.Panel2,
                    BorderBrush = Kit.Line, BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Preset: " + name, Child = new Line
                    {
                        X1 = 5, Y1 = 15, X2 = 23, Y2 = 5, Stroke = Kit.B(Renderer.ParseColor(colour)),
                        StrokeThickness = Math.Min(6, thickness), StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    },
                };
                swatch.MouseLeftButtonDown += (_, _) =>
                {
                    // Opacity is reset to full with every preset.
                    Restyle(s => { s.Color = colour; s.Thickness = thickness; s.Opacity = 1; }, "preset");
                    BuildOptions();   // rebuild, so the swatches and sliders pick up the new values
                };
                Place(swatch, 5);
            }
        }

        // Kinds that hide content get a note: green for the solid redact box, a warning colour for
        // blur and pixelate.
        if (Kinds.Hides(kind))
            Place(Kit.T(kind == "redact"
                    ? "Solid box: what is under it is gone from the saved file. The safe choice for passwords and personal data."
                    : "A light blur or coarse pixels can sometimes be reversed. For passwords and personal data use the solid Redact box (X).",
                12, kind == "redact" ? Kit.Good : Kit.Watch));

        // The initial value is clamped into range and set before the ValueChanged handler is
        // attached, so building the row restyles nothing; each move is rounded to a whole number
        // before it is applied.
        void Slider(string label, double min, double max, double value, Action<ToolStyle, double> set, string what, string unit = "")
        {
            var text = Kit.T($"{label} {value:0}{unit}", 12, Kit.Dim);
            text.MinWidth = 86;
            var slider = new System.Windows.Controls.Slider { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), Width = 96, Focusable = false, IsMoveToPointEnabled = true };
            slider.ValueChanged += (_, e) =>
            {
                var v = Math.Round(e.NewValue);
                text.Text = $"{label} {v:0}{unit}";
                Restyle(s => set(s, v), what);
            };
            Place(text, 4);
            Place(slider);
        }
    }

    // --- committing and undo/redo --------------------------------------------

    /// <summary>Record the current state for undo. Changes with the same key, made close together, merge into one step.</summary>
    public void Commit(string? coalesce = null)
    {
        // When the snapshot matches _last nothing changed, so no step is recorded and the merge
        // key and time stay as they were.
        var now = Doc.Snapshot();
        if (now == _last) return;
        var time = Environment.TickCount64;
        // _last is pushed unless the key is non-null, equal to the previous key, within 900 ms of
        // the previous commit and there is already an undo step; the time is reset on every
        // commit, so nudges 500 ms apart keep merging while a pause of a second starts a new step.
        if (!(coalesce is not null && coalesce == _coalesce && time - _coalesceAt < 900 && _undo.Count > 0))
            _undo.Push(_last);
        _last = now;
        // Any new change drops the redo history.
        _redo.Clear();
        _coalesce = coalesce;
        _coalesceAt = time;
        ShowInfo();
    }

    /// <summary>
    /// Finishes a note first so it becomes its own step, then moves the current snapshot to the
    /// redo stack and restores the one below.
    /// </summary>
    public void Undo()
    { CommitText(); if (_undo.Count == 0) return; _redo.Push(_last); Apply(_undo.Pop()); }
    /// <summary>
    /// The mirror of Undo: the current snapshot goes back on the undo stack.
    /// </summary>
    public void Redo()
    { CommitText(); if (_redo.Count == 0) return; _undo.Push(_last); Apply(_redo.Pop()); }

    /// <summary>
    /// Clearing _coalesce stops the next change from merging into a restored step; the selection is
    /// cleared and the options rebuilt for the restored document.
    /// </summary>
    void Apply(string snapshot)
    {
        _last = snapshot;
        _coalesce = null;
        Doc.Restore(snapshot);
        Selected = null;
        BuildOptions();
        Relayout();
    }

    /// <summary>
    /// The crop may have changed, so the view is refitted when in fit mode, remeasured and redrawn.
    /// </summary>
    void Relayout()
    {
        if (_fit) FitZoom();
        _view.InvalidateMeasure();
        _view.InvalidateVisual();
        ShowInfo();
    }

    // --- zoom ----------------------------------------------------------------

    /// <summary>
    /// Display units (DIP) per picture pixel. Everything on the canvas is laid out in DIP, so without
    /// dividing by the screen scaling the picture would come out 1.25 times bigger at 125% and every
    /// click would land in the wrong place.
    /// </summary>
    double K => _zoom / VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>
    /// Leaves a 60 DIP margin inside the scroll area, at least 100 DIP, turns it into device pixels
    /// and divides by the crop size, capped at 1 so small pictures are never enlarged; a 1060 by
    /// 760 DIP area at 125% scaling with a 2000 by 1000 crop gives min(1250/2000, 875/1000), a zoom
    /// of 0.625.
    /// </summary>
    void FitZoom()
    {
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var w = Math.Max(100, _scroll.ActualWidth - 60);
        var h = Math.Max(100, _scroll.ActualHeight - 60);
        _zoom = Math.Min(1, Math.Min(w * dpi / Doc.Crop.Width, h * dpi / Doc.Crop.Height));
        _view.InvalidateMeasure();
        _view.InvalidateVisual();
        PlaceEditBox();
        ShowInfo();
    }

    /// <summary>
    /// Any zoom set by hand turns fit mode off until Fit or Ctrl+0 is used.
    /// </summary>
    void SetZoom(double zoom)
    {
        _fit = false;
        _zoom = Math.Clamp(zoom, 0.05, 16);
        _view.InvalidateMeasure();
        _view.InvalidateVisual();
        PlaceEditBox();
        ShowInfo();
    }

    // --- mouse ---------------------------------------------------------------

    Point _start, _lastPoint;
    /// <summary>
    /// The gesture in progress between Down and Up.
    /// </summary>
    Act _act = Act.None;
    /// <summary>
    /// Index into Handles for the handle being dragged.
    /// </summary>
    int _handle = -1;
    /// <summary>
    /// Whether the pointer went past the small threshold in Drag; Up uses it to skip undo steps for
    /// bare clicks and to place a clicked callout.
    /// </summary>
    bool _moved;
    /// <summary>
    /// The shape being drawn; it is already in Doc.Shapes so it renders during the drag, but it is
    /// committed only on Up.
    /// </summary>
    Shape? _draft;
    /// <summary>
    /// The crop rectangle being dragged, in picture pixels, drawn by the View and applied on Up.
    /// </summary>
    Rect? _cropDraft;

    /// <summary>Shift snaps lines to 45° and squares boxes and ellipses.</summary>
    static Point Snap(Point from, Point to, bool square)
    {
        // With square set, the longer side is used on both axes and each axis keeps its own sign,
        // so dragging from (0,0) to (30,-10) ends at (30,-30).
        var v = to - from;
        if (square)
        {
            var side = Math.Max(Math.Abs(v.X), Math.Abs(v.Y));
            return new Point(from.X + Math.Sign(v.X) * side, from.Y + Math.Sign(v.Y) * side);
        }
        // Rounds the angle to the nearest 45° and keeps the length; a drag of (10,3), about 17°,
        // rounds to 0° and ends about 10.4 pixels straight along the x axis.
        var angle = Math.Round(Math.Atan2(v.Y, v.X) / (Math.PI / 4)) * (Math.PI / 4);
        var length = v.Length;
        return new Point(from.X + Math.Cos(angle) * length, from.Y + Math.Sin(angle) * length);
    }

    /// <summary>A press on the drawing surface. <paramref name="p"/> is in picture pixels.</summary>
    public void Down(Point p, int clicks = 1)
    {
        // A press while a note is open finishes it; with the text or callout tool the press ends
        // there, so clicking away closes a note instead of starting another.
        if (_editing is not null) { CommitText(); if (Tool is "text" or "callout") return; }
        _start = _lastPoint = p; _moved = false;
        // Hit slack of 6 pixels divided by the zoom, with the zoom floored at 0.2, so at 50% a
        // click within 12 picture pixels counts, and never more than 30.
        var slack = 6 / Math.Max(0.2, _zoom);

        // The selected shape's handles take precedence over every tool, so a shape just drawn can
        // be resized at once.
        if (Selected is not null)
        {
            var grab = HandleAt(Selected, p, slack);
            if (grab >= 0) { _act = Act.Handle; _handle = grab; return; }
        }

        if (Tool == "select")
        {
            // Shapes are searched from last to first, so the topmost shape wins an overlapping
            // click.
            var hit = Doc.Shapes.AsEnumerable().Reverse().FirstOrDefault(s => Renderer.Hit(s, p, slack));
            if (!ReferenceEquals(hit, Selected)) { Selected = hit; BuildOptions(); }
            if (hit is not null)
            {
                // A double click on a text-bearing shape reopens it for typing.
                if (clicks >= 2 && Kinds.HasText(hit.Kind)) { BeginText(hit); return; }
                _act = Act.Move;
            }
            _view.InvalidateVisual();
            return;
        }

        // A crop starts as an empty rectangle at the press point.
        if (Tool == "crop") { _act = Act.Crop; _cropDraft = new Rect(p, p); return; }

        // The new shape takes a copy of the tool defaults, so later default changes leave it
        // alone.
        var shape = new Shape { Kind = Tool, X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y, Style = Cfg.Tool(Tool).Clone() };
        switch (Tool)
        {
            // Text is added without a commit; CommitText records it, or drops it if it stays
            // empty.
            case "text": Add(shape, commit: false); BeginText(shape, isNew: true); return;
            // A step marker is numbered with Doc.NextStep and committed at once, since it needs no
            // drag.
            case "step": shape.Number = Doc.NextStep; Add(shape, commit: true); return;
            // Freehand kinds start their point list at the press point.
            case "pen": case "marker": shape.Pts = [p.X, p.Y]; break;
        }
        _draft = shape;
        Doc.Shapes.Add(shape);
        _act = Act.Draw;
        _view.InvalidateVisual();
    }

    /// <summary>
    /// Does nothing unless Down started a gesture.
    /// </summary>
    public void Drag(Point p, bool shift = false)
    {
        if (_act == Act.None) return;
        // Movement past 2 pixels divided by the zoom marks the gesture as moved.
        if ((p - _start).Length > 2 / Math.Max(0.2, _zoom)) _moved = true;
        switch (_act)
        {
            case Act.Draw:
                {
                    var shape = _draft;
                    if (shape is null) break;
                    if (shape.Pts is not null)
                    {
                        // With Shift, a freehand stroke is replaced by one straight segment
                        // snapped to 45° from the start; without it, a point is added only when it
                        // is at least 1.5 pixels from the previous one.
                        if (shift) shape.Pts = [_start.X, _start.Y, Snap(_start, p, false).X, Snap(_start, p, false).Y];
                        else if ((p - new Point(shape.Pts[^2], shape.Pts[^1])).Length >= 1.5) { shape.Pts.Add(p.X); shape.Pts.Add(p.Y); }
                    }
                    else if (shape.Kind == "callout") { shape.X1 = p.X; shape.Y1 = p.Y; }   // dragging sets the pointer
                    else
                    {
                        // Shift squares boxes and ellipses and snaps everything else to 45°.
                        var snapped = shift ? Snap(_start, p, Kinds.IsBox(shape.Kind)) : p;
                        (shape.X2, shape.Y2) = (snapped.X, snapped.Y);
                    }
                    break;
                }
            case Act.Move:
                // Moves by the step since the previous event, which relies on _lastPoint being
                // updated at the end of every Drag.
                Selected?.Move(p.X - _lastPoint.X, p.Y - _lastPoint.Y);
                PlaceEditBox();   // a callout's text box moves with its pointer
                break;
            case Act.Handle:
                if (Selected is { } grabbed) MoveHandle(grabbed, _handle, p, shift);
                break;
            case Act.Crop: _cropDraft = new Rect(_start, p); break;
        }
        _lastPoint = p;
        _view.InvalidateVisual();
    }

    /// <summary>
    /// Applies the final position through Drag, then clears _act before acting on the gesture it
    /// held.
    /// </summary>
    public void Up(Point p, bool shift = false)
    {
        Drag(p, shift);
        var act = _act; _act = Act.None;
        switch (act)
        {
            case Act.Draw:
                {
                    if (_draft is { } shape)
                    {
                        _draft = null;
                        if (shape.Kind == "callout")
                        {
                            // A bare click still gives a pointer, offset up and to the right, and the
                            // text box opens there for typing.
                            if (!_moved) { shape.X1 = _start.X + 30; shape.Y1 = _start.Y - 70; }
                            (shape.X2, shape.Y2) = (_start.X, _start.Y);
                            // A callout opens for typing straight away, the same as new text.
                            Selected = shape;
                            BeginText(shape, isNew: true);
                        }
                        else if (shape.Pts is null && Math.Abs(shape.X2 - shape.X1) < 3 && Math.Abs(shape.Y2 - shape.Y1) < 3)
                            Doc.Shapes.Remove(shape);   // a stray click is not a shape
                        else
                        {
                            // Boxes are reordered before they are selected and committed, since
                            // the handles assume X1 and Y1 are the top-left corner.
                            if (Kinds.IsBox(shape.Kind)) Normalise(shape);
                            Selected = shape;
                            Commit();
                            BuildOptions();
                        }
                    }
                    break;
                }
            case Act.Move:
            case Act.Handle:
                // Boxes are reordered after a move or handle drag, and a step is recorded only
                // when the pointer actually moved, so a selecting click adds no undo step.
                if (Selected is { } moved) { if (Kinds.IsBox(moved.Kind)) Normalise(moved); if (_moved) Commit(); }
                break;
            case Act.Crop:
                // The draft is cleared before ApplyCrop so the preview no longer shades the
                // picture.
                if (_cropDraft is { } cut) { _cropDraft = null; ApplyCrop(cut); }
                break;
        }
        _view.InvalidateVisual();
    }

    /// <summary>Drags leave X1..X2 where you let go; corner arithmetic is easier on an ordered box.</summary>
    static void Normalise(Shape s)
    {
        // Takes the shape's Box and writes its left, top, right and bottom back into the corners.
        var box = s.Box;
        (s.X1, s.Y1, s.X2, s.Y2) = (box.Left, box.Top, box.Right, box.Bottom);
    }

    /// <summary>
    /// Adds a shape and selects it; callers choose whether the add is recorded now or later.
    /// </summary>
    void Add(Shape shape, bool commit)
    {
        Doc.Shapes.Add(shape);
        Selected = shape;
        if (commit) Commit();
        BuildOptions();
        _view.InvalidateVisual();
    }

    // --- keeping part, changing the size --------------------------------------

    /// <summary>Keep a rectangle of the original picture (picture pixels). Annotations outside it go with it.</summary>
    public void ApplyCrop(Rect wanted)
    {
        // Clamp to what is left, so repeated crops only ever remove more.
        var inside = Doc.Crop;
        // Every edge is clamped to the current crop and rounded; with a crop at (100,100) of 400
        // by 300, a drag from (50,150) to (600,250) keeps x 100 to 500 and y 150 to 250, a 400 by
        // 100 crop.
        var x1 = (int)Math.Round(Math.Clamp(wanted.Left, inside.X, inside.X + inside.Width));
        var y1 = (int)Math.Round(Math.Clamp(wanted.Top, inside.Y, inside.Y + inside.Height));
        var x2 = (int)Math.Round(Math.Clamp(wanted.Right, inside.X, inside.X + inside.Width));
        var y2 = (int)Math.Round(Math.Clamp(wanted.Bottom, inside.Y, inside.Y + inside.Height));
        // Crops under 4 pixels in either direction are ignored.
        if (x2 - x1 < 4 || y2 - y1 < 4) return;
        Doc.Crop = new Int32Rect(x1, y1, x2 - x1, y2 - y1);
        // Any pending resize is dropped, since it was set for the previous crop size.
        Doc.OutW = Doc.OutH = 0;
        Commit();
        Relayout();
        Say($"Cropped to {x2 - x1} × {y2 - y1}. Ctrl+Z brings the rest back.");
    }

    public void Resize(int width, int height)
    {
        // Sizes outside 1 to 30000 pixels on either axis are ignored.
        if (width < 1 || height < 1 || width > 30000 || height > 30000) return;
        // Asking for the crop's own size stores zero for both, meaning no resize; with an 800 by
        // 600 crop, 800 by 600 clears it and 400 by 300 is stored.
        if (width == Doc.Crop.Width && height == Doc.Crop.Height) { Doc.OutW = 0; Doc.OutH = 0; }
        else (Doc.OutW, Doc.OutH) = (width, height);
        Commit();
        ShowInfo();
        Say($"The picture will be saved at {Doc.FinalW} × {Doc.FinalH}.");
    }

    /// <summary>
    /// Proportions follow the crop's ratio, not the current output size.
    /// </summary>
    void AskResize()
    {
        CommitText();
        var crop = Doc.Crop;
        var ratio = crop.Width / (double)crop.Height;
        var width = Kit.Input(70, Doc.FinalW.ToString());
        var height = Kit.Input(70, Doc.FinalH.ToString());
        var keep = Kit.Check("Keep proportions", true);
        var busy = false;

        // The busy flag stops the two handlers from setting each other in a loop; with a 1600 by
        // 900 crop, typing 800 as width sets height to 450.
        width.TextChanged += (_, _) =>
        {
            if (busy || keep.IsChecked != true || !int.TryParse(width.Text, out var w)) return;
            busy = true; height.Text = Math.Max(1, (int)Math.Round(w / ratio)).ToString(); busy = false;
        };
        height.TextChanged += (_, _) =>
        {
            if (busy || keep.IsChecked != true || !int.TryParse(height.Text, out var h)) return;
            busy = true; width.Text = Math.Max(1, (int)Math.Round(h * ratio)).ToString(); busy = false;
        };

        // A modal dialog centred on the editor; the 50% button sets only the width, and the height
        // follows through the handler while proportions are kept.
        var dialog = new Window
        {
            Title = "Resize", SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        Kit.Dress(dialog);
        var resize = Kit.Btn("Resize", () => dialog.DialogResult = true);
        resize.IsDefault = true;
        dialog.Content = new Border { Padding = new Thickness(22), Child = Kit.Stack(14,
            Kit.T($"Now {Doc.Crop.Width} × {Doc.Crop.Height} pixels. Annotations are redrawn sharp at the new size.", 12.5, Kit.Dim),
            Kit.Inline(8, "Width", width, "Height", height, Kit.Ghost("50%", () => width.Text = Math.Max(1, Doc.Crop.Width / 2).ToString()),
                Kit.Ghost("100%", () => { width.Text = Doc.Crop.Width.ToString(); height.Text = Doc.Crop.Height.ToString(); })),
            keep,
            Kit.Inline(8, resize, Kit.Ghost("Cancel", () => dialog.DialogResult = false))) };
        // Text that is not a whole number is ignored quietly; Resize then applies its own range
        // check.
        if (dialog.ShowDialog() == true && int.TryParse(width.Text, out var newWidth) && int.TryParse(height.Text, out var newHeight))
            Resize(newWidth, newHeight);
    }

    // --- handles -------------------------------------------------------------

    /// <summary>Grab points in picture pixels: two ends for a line, the eight of a box's edges and corners.</summary>
    public static Point[] Handles(Shape s)
    {
        // A line has its two ends and a callout one handle at X2, Y2; other non-box kinds have
        // none, so HandleAt never finds a handle on them.
        if (Kinds.IsLine(s.Kind)) return [new Point(s.X1, s.Y1), new Point(s.X2, s.Y2)];
        if (s.Kind == "callout") return [new Point(s.X2, s.Y2)];
        if (!Kinds.IsBox(s.Kind)) return [];
        // Box handles run clockwise from the top-left: corners at even indexes and edge middles at
        // odd ones, the order MoveHandle relies on.
        var box = s.Box;
        var mid = box.X + box.Width / 2;
        var middle = box.Y + box.Height / 2;
        return [box.TopLeft, new Point(mid, box.Top), box.TopRight, new Point(box.Right, middle), box.BottomRight,
                new Point(mid, box.Bottom), box.BottomLeft, new Point(box.Left, middle)];
    }

    /// <summary>
    /// The first handle within slack plus 2 pixels on both axes wins, or -1 when none is close
    /// enough.
    /// </summary>
    static int HandleAt(Shape s, Point p, double slack)
    {
        var hs = Handles(s);
        for (int i = 0; i < hs.Length; i++)
            if (Math.Abs(hs[i].X - p.X) <= slack + 2 && Math.Abs(hs[i].Y - p.Y) <= slack + 2) return i;
        return -1;
    }

    /// <summary>
    /// Line ends may be snapped to 45° around the opposite end while Shift is held.
    /// </summary>
    static void MoveHandle(Shape s, int handle, Point p, bool shift)
    {
        if (Kinds.IsLine(s.Kind))
        {
            if (handle == 0) { if (shift) p = Snap(new Point(s.X2, s.Y2), p, false); (s.X1, s.Y1) = (p.X, p.Y); }
            else { if (shift) p = Snap(new Point(s.X1, s.Y1), p, false); (s.X2, s.Y2) = (p.X, p.Y); }
            return;
        }
        if (s.Kind == "callout") { (s.X2, s.Y2) = (p.X, p.Y); return; }
        // Each box handle moves the edges it lies on, so handle 3, the right middle, changes only
        // X2; edges may cross while dragging and Up reorders them.
        if (handle is 0 or 6 or 7) s.X1 = p.X;
        if (handle is 2 or 3 or 4) s.X2 = p.X;
        if (handle is 0 or 1 or 2) s.Y1 = p.Y;
        if (handle is 4 or 5 or 6) s.Y2 = p.Y;
    }

    // --- annotating text -----------------------------------------------------

    void BeginText(Shape shape, bool isNew = false)
    {
        // Any other note is finished first, since only one edit box exists at a time.
        CommitText();
        _editing = shape;
        _editingIsNew = isNew;
        Selected = shape;
        var c = Renderer.ParseColor(shape.Style.Color);
        // A callout's text uses the contrast colour of its style colour; other notes use the style
        // colour itself.
        _editBox = new TextBox
        {
            Text = shape.Text, AcceptsReturn = true, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent, MinWidth = 30,
            Foreground = Kit.B(shape.Kind == "callout" ? Renderer.Contrast(c) : c),
            CaretBrush = Kit.B(shape.Kind == "callout" ? Renderer.Contrast(c) : c),
            FontWeight = FontWeights.SemiBold,
            Template = BareTextBox(),
        };
        // Each keystroke is copied into the shape so the canvas redraws live; nothing is committed
        // until CommitText.
        _editBox.TextChanged += (_, _) => { shape.Text = _editBox.Text; _view.InvalidateVisual(); };
        _editBox.PreviewKeyDown += (_, e) =>
        {
            // Escape or Ctrl + Enter ends the note; Enter alone starts a new line.
            if (e.Key == Key.Escape || e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            { e.Handled = true; CommitText(); _view.Focus(); }
        };
        // The box goes on the View's canvas, so it scrolls and is placed with the picture.
        _view.Host.Children.Add(_editBox);
        SyncEditBox();
        BuildOptions();
        _view.InvalidateVisual();
        // Focus waits for Loaded priority, after the new box has been laid out.
        Dispatcher.BeginInvoke(() => { _editBox?.Focus(); _editBox?.SelectAll(); }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>A text box with nothing around its text, so the typing lines up with the drawn note.</summary>
    static ControlTemplate BareTextBox()
    {
        // PART_ContentHost is the name a TextBox looks for to host its text; the scroll bars are
        // hidden so only the text shows.
        var host = new FrameworkElementFactory(typeof(ScrollViewer)) { Name = "PART_ContentHost" };
        host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        return new ControlTemplate(typeof(TextBox)) { VisualTree = host };
    }

    /// <summary>
    /// Applies the note's font family, then places the box again because the size may have changed
    /// too.
    /// </summary>
    void SyncEditBox()
    {
        if (_editBox is null || _editing is null) return;
        _editBox.FontFamily = new System.Windows.Media.FontFamily(_editing.Style.Font);
        PlaceEditBox();
    }

    /// <summary>
    /// Does nothing when no note is open.
    /// </summary>
    void PlaceEditBox()
    {
        if (_editBox is null || _editing is null) return;
        var shape = _editing;
        // The text is drawn in DIP, so the box has to be the same size as what it draws. K is how many
        // of those DIP one picture pixel is.
        _editBox.FontSize = Math.Max(6, shape.Style.FontSize) * K;
        // A callout's box holds its words, offset the way a callout's text is drawn, with the first
        // line's top where that text's is.
        var anchor = new Point(shape.X1, shape.Y1);
        if (shape.Kind == "callout")
        {
            // The inset grows with the font size: size 20 gives round(8) + 4, 12 pixels.
            var inset = Math.Round(shape.Style.FontSize * 0.4) + 4;
            anchor = new Point(shape.X1 + inset, shape.Y1 + inset);
        }
        // The host draws in the cropped picture, so subtract the crop's offset.
        Canvas.SetLeft(_editBox, (anchor.X - Doc.Crop.X) * K - 2);
        // With K 0.5 and the crop starting at x 100, a note anchored at x 300 is placed at 100
        // DIP, less the 2 DIP nudge on the left.
        Canvas.SetTop(_editBox, (anchor.Y - Doc.Crop.Y) * K);
    }

    /// <summary>Finish the note being typed. Empty notes are dropped rather than kept as invisible shapes.</summary>
    public void CommitText()
    {
        // Does nothing when no note is being typed.
        var shape = _editing;
        if (shape is null) return;
        // The final text is read from the box before it leaves the canvas.
        if (_editBox is not null) { shape.Text = _editBox.Text; _view.Host.Children.Remove(_editBox); }
        _editBox = null;
        _editing = null;
        if (string.IsNullOrWhiteSpace(shape.Text))
        {
            Doc.Shapes.Remove(shape);
            if (ReferenceEquals(Selected, shape)) Selected = null;
            if (!_editingIsNew) Commit();   // editing away a note that was there is a change; an unused click is not
        }
        else Commit();
        _view.InvalidateVisual();
    }

    /// <summary>Put a whole string into the note being typed.</summary>
    public void TypeText(string text)
    {
        // Does nothing when no note is open; otherwise the text is set and the note is finished in
        // one step.
        if (_editing is null) return;
        if (_editBox is not null) _editBox.Text = text;
        _editing.Text = text;
        CommitText();
    }

    // --- input ---------------------------------------------------------------

    void OnKey(object? sender, KeyEventArgs e)
    {
        // Typing into a note or a dialog box keeps its keys.
        if (_editBox is { IsKeyboardFocusWithin: true } || Keyboard.FocusedElement is TextBox) return;
        // Modifiers are read from Keyboard rather than the event, and the key counts as handled
        // unless the default branch finds no use for it.
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        e.Handled = true;
        switch (e.Key)
        {
            // Ctrl+Shift+Z comes before Ctrl+Z because the first matching case wins.
            case Key.Z when ctrl && shift: Redo(); break;
            case Key.Z when ctrl: Undo(); break;
            case Key.Y when ctrl: Redo(); break;
            case Key.C when ctrl: Copy(); break;
            case Key.S when ctrl && shift: SaveAs(); break;
            case Key.S when ctrl: Save(); break;
            case Key.P when ctrl: PinWindow.Pin(Flatten()); break;
            case Key.O when ctrl: AskOpen(); break;
            case Key.V when ctrl: PasteNew(); break;
            case Key.R when ctrl: AskResize(); break;
            case Key.D0 or Key.NumPad0 when ctrl: _fit = true; FitZoom(); break;
            case Key.D1 or Key.NumPad1 when ctrl: SetZoom(1); break;
            // Enter runs Finish, which saves and copies as the settings say and then closes.
            case Key.Enter: Finish(); break;
            case Key.Delete: case Key.Back: DeleteSelected(); break;
            // Escape steps back one level: first the gesture, then the selection, then the window.
            case Key.Escape:
                if (_act != Act.None) CancelAct();
                else if (Selected is not null) { Selected = null; BuildOptions(); _view.InvalidateVisual(); }
                else Close();
                break;
            // Arrows nudge the selection by 1 pixel, or 10 with Shift, and share the "nudge" key
            // so quick repeats become one undo step.
            case Key.Left or Key.Right or Key.Up or Key.Down when Selected is not null:
                {
                    int d = shift ? 10 : 1;
                    Selected.Move(e.Key == Key.Left ? -d : e.Key == Key.Right ? d : 0, e.Key == Key.Up ? -d : e.Key == Key.Down ? d : 0);
                    Commit("nudge");
                    _view.InvalidateVisual();
                }
                break;
            default:
                // Tool shortcuts work only with no modifier keys held.
                if (!ctrl && Keyboard.Modifiers == ModifierKeys.None && Tools.All.FirstOrDefault(t => t.Key == e.Key) is { } tool) SetTool(tool.Kind);
                else e.Handled = false;
                break;
        }
    }

    /// <summary>
    /// A draft shape is removed; a move or handle drag is undone by restoring _last, which is still
    /// the state from before the gesture because nothing was committed yet.
    /// </summary>
    void CancelAct()
    {
        if (_act == Act.Draw && _draft is not null) Doc.Shapes.Remove(_draft);
        else if (_act is Act.Move or Act.Handle) Doc.Restore(_last);
        _draft = null;
        _cropDraft = null;
        _act = Act.None;
        Selected = null;
        _view.InvalidateVisual();
    }

    /// <summary>
    /// Removes the selected shape and records the removal as one step.
    /// </summary>
    public void DeleteSelected()
    {
        if (Selected is null) return;
        Doc.Shapes.Remove(Selected);
        Selected = null;
        Commit();
        BuildOptions();
        _view.InvalidateVisual();
    }

    /// <summary>
    /// Selects a shape from outside the mouse path and refreshes the options and canvas.
    /// </summary>
    public void Select(Shape shape) { Selected = shape; BuildOptions(); _view.InvalidateVisual(); }

    // --- output --------------------------------------------------------------

    /// <summary>The picture as it will be saved: cropped, resized and with the annotations drawn in.</summary>
    public BitmapSource Flatten()
    {
        // A note still being typed is finished first so its text is in the output.
        CommitText();
        return _renderer.Flatten(Doc);
    }

    /// <summary>Store the annotations with the capture; a changed picture that was never a capture becomes one.</summary>
    void Keep()
    {
        // Errors are only logged, since this runs while the window closes and before Replace swaps
        // pictures.
        try
        {
            CommitText();
            if (Row is null)
            {
                // A picture outside the library is added only when it was changed and App.Allowed
                // is true.
                if (Doc.Untouched || !App.Allowed) return;
                Row = App.Lib.Add(new Shot(Doc.Base, "import", _sourceName, "", default(PixelRect), Fmt.NowMs));
            }
            App.Lib.SaveAnnotations(Row, Doc);
            // A thumbnail is written from the flattened picture when the row has no export file
            // and counts as edited.
            if (!Row.ExportExists && Row.Edited) Library.WriteThumb(Row, _renderer.Flatten(Doc));
        }
        catch (Exception e) { Log.Write("Keep annotations: " + e.Message); }
    }

    /// <summary>
    /// Reports in the status line whether the clipboard accepted the picture.
    /// </summary>
    public bool Copy()
    {
        var ok = Board.Copy(Flatten());
        Say(ok ? "Copied." : "The clipboard is busy; try again.", !ok);
        return ok;
    }

    /// <summary>
    /// A picture outside the library is added first so the annotations have a row to belong to; any
    /// error is logged and shown and gives null, which keeps Finish from closing.
    /// </summary>
    public string? Save(string? format = null, string? exactPath = null)
    {
        try
        {
            var image = Flatten();
            if (Row is null)
                Row = App.Lib.Add(new Shot(Doc.Base, "import", _sourceName, "", default(PixelRect), Fmt.NowMs));
            App.Lib.SaveAnnotations(Row, Doc);
            var file = App.Lib.Save(Row, image, format, exactPath);
            Say("Saved to " + file);
            return file;
        }
        catch (Exception e)
        {
            Log.Write("Save: " + e);
            Say("Could not save: " + e.Message, true);
            return null;
        }
    }

    /// <summary>
    /// A picture with no row gets a temporary one only to build the suggested file name; it is not
    /// added to the library.
    /// </summary>
    void SaveAs()
    {
        var cfg = Cfg;
        var row = Row ?? new CaptureRow { Created = Fmt.NowMs, Title = _sourceName, Mode = "import", Width = Doc.FinalW, Height = Doc.FinalH };
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Export.Name(cfg.NamePattern, row, cfg.Counter),
            Filter = "PNG picture (*.png)|*.png|JPEG picture (*.jpg)|*.jpg|WebP picture (*.webp)|*.webp",
            FilterIndex = Array.IndexOf(Export.Formats, cfg.Format) + 1,
            AddExtension = true,
        };
        // If the folder cannot be created the dialog opens in its default place.
        try
        {
            Directory.CreateDirectory(cfg.Folder);
            dialog.InitialDirectory = cfg.Folder;
        }
        catch (IOException) { }
        if (dialog.ShowDialog(this) != true) return;
        // The chosen extension picks the format: jpg or jpeg give jpg, webp gives webp, and
        // anything else gives png.
        var format = Path.GetExtension(dialog.FileName).TrimStart('.').ToLowerInvariant() switch
        {
            "jpg" or "jpeg" => "jpg",
            "webp" => "webp",
            _ => "png",
        };
        Save(format, dialog.FileName);
    }

    /// <summary>Save and/or copy as the settings say, and close when that worked.</summary>
    public void Finish()
    {
        // Each enabled step must succeed for the window to close; with neither enabled it simply
        // closes, and a failed save leaves it open with the error in the status line.
        var cfg = Cfg;
        var ok = true;
        if (cfg.FinishSave) ok &= Save() is not null;
        if (cfg.FinishCopy) ok &= Copy();
        if (ok) Close();
    }

    /// <summary>
    /// The file is written before DoDragDrop starts, and errors are logged and shown instead of
    /// escaping the mouse handler.
    /// </summary>
    void DragOut(FrameworkElement from)
    {
        try
        {
            var file = WriteDragFile();
            var data = new System.Windows.DataObject();
            data.SetFileDropList(new System.Collections.Specialized.StringCollection { file });
            System.Windows.DragDrop.DoDragDrop(from, data, System.Windows.DragDropEffects.Copy);
        }
        catch (Exception e)
        {
            Log.Write("Drag out: " + e.Message);
            Say("Could not start the drag: " + e.Message, true);
        }
    }

    /// <summary>Write the finished picture to a file that can be dragged into another program.</summary>
    public string WriteDragFile()
    {
        // The file goes in Paths.DragDir, named by the naming pattern with the configured format
        // as its extension, and File.WriteAllBytes replaces any file of that name.
        var image = Flatten();
        var row = Row ?? new CaptureRow { Created = Fmt.NowMs, Title = _sourceName, Mode = "import", Width = image.PixelWidth, Height = image.PixelHeight };
        Directory.CreateDirectory(Paths.DragDir);
        var file = Path.Combine(Paths.DragDir, Export.Name(Cfg.NamePattern, row, Cfg.Counter) + "." + Cfg.Format);
        File.WriteAllBytes(file, Export.Encode(image, Cfg.Format, Cfg.JpegQuality));
        return file;
    }

    /// <summary>
    /// The chosen file is loaded through Replace, so this window's annotations are stored before
    /// the picture changes.
    /// </summary>
    void AskOpen()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files|*.*" };
        if (dialog.ShowDialog(this) == true)
            Replace(() => Pix.Load(dialog.FileName), Path.GetFileName(dialog.FileName));
    }

    /// <summary>
    /// Only a picture on the clipboard replaces the current one; otherwise the status line says
    /// there is none.
    /// </summary>
    void PasteNew()
    {
        var image = Board.Paste();
        if (image is not null) { Replace(() => image, "Pasted picture"); return; }
        Say("There is no picture on the clipboard.", true);
    }

    /// <summary>Put another picture in this window, keeping the annotations of the one it replaces.</summary>
    void Replace(Func<BitmapSource> load, string name)
    {
        // The load runs before Keep, so a picture that fails to load leaves the window as it was.
        if (!App.Allowed) return;
        try
        {
            var image = load();
            Keep();
            Doc = new Doc(image);
            Row = null;
            _sourceName = name;
            Title = name + " – Shutter";
            // The history is cleared because its snapshots belong to the previous picture.
            _undo.Clear();
            _redo.Clear();
            _last = Doc.Snapshot();
            Selected = null;
            _fit = true;
            BuildOptions();
            Relayout();
            Say("Opened " + name);
        }
        catch (Exception e) { Say("That picture could not be opened: " + e.Message, true); }
    }

    /// <summary>
    /// None when idle; Draw, Move, Handle and Crop are the gestures that Down starts and Up
    /// completes.
    /// </summary>
    enum Act { None, Draw, Move, Handle, Crop }

    // --- the preview canvas --------------------------------------------------

    /// <summary>A plain element with its own scalable surfaces. Mouse positions are in picture pixels.</summary>
    sealed class View : FrameworkElement
    {
        /// <summary>
        /// The one visual child, a canvas that holds the note TextBox over the picture.
        /// </summary>
        public Canvas Host { get; } = new();
        readonly EditorWindow _e;

        /// <summary>
        /// Shared by every View and frozen once it is built.
        /// </summary>
        static readonly System.Windows.Media.Brush Checker = MakeChecker();
        /// <summary>
        /// A 16 by 16 tile of white with two grey 8 by 8 squares in opposite corners, repeated in
        /// absolute units behind the picture.
        /// </summary>
        static System.Windows.Media.Brush MakeChecker()
        {
            var group = new System.Windows.Media.DrawingGroup();
            using (var g = group.Open())
            {
                g.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, 16, 16));
                g.DrawRectangle(Kit.B(System.Windows.Media.Color.FromRgb(0xD6, 0xD6, 0xD6)), null, new Rect(0, 0, 8, 8));
                g.DrawRectangle(Kit.B(System.Windows.Media.Color.FromRgb(0xD6, 0xD6, 0xD6)), null, new Rect(8, 8, 8, 8));
            }
            var brush = new System.Windows.Media.DrawingBrush(group) { TileMode = System.Windows.Media.TileMode.Tile, Viewport = new Rect(0, 0, 16, 16), ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute };
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Clipping keeps drawing inside the view, and the canvas is added as both visual and
        /// logical child so it renders and takes part in the element tree.
        /// </summary>
        public View(EditorWindow editor)
        {
            _e = editor;
            Focusable = true;
            FocusVisualStyle = null;
            ClipToBounds = true;
            AddVisualChild(Host);
            AddLogicalChild(Host);
            // Only the left button draws; capture keeps moves and the release coming while the
            // pointer is outside the view.
            MouseDown += (_, a) =>
            {
                if (a.ChangedButton != MouseButton.Left) return;
                Focus();
                CaptureMouse();
                _e.Down(ToPicture(a.GetPosition(this)), a.ClickCount);
            };
            // Moves count only while the left button is held; Shift is read at each event.
            MouseMove += (_, a) => { if (a.LeftButton == MouseButtonState.Pressed) _e.Drag(ToPicture(a.GetPosition(this)), (Keyboard.Modifiers & ModifierKeys.Shift) != 0); };
            MouseUp += (_, a) => { if (a.ChangedButton != MouseButton.Left) return; ReleaseMouseCapture(); _e.Up(ToPicture(a.GetPosition(this)), (Keyboard.Modifiers & ModifierKeys.Shift) != 0); };
        }

        /// <summary>
        /// Divides by K and adds the crop's offset; with K 0.5 and the crop starting at x 100, a
        /// point 50 DIP from the left is picture x 200.
        /// </summary>
        Point ToPicture(Point p) => new(p.X / _e.K + _e.Doc.Crop.X, p.Y / _e.K + _e.Doc.Crop.Y);

        protected override int VisualChildrenCount => 1;
        protected override System.Windows.Media.Visual GetVisualChild(int index) => Host;

        /// <summary>
        /// The view is exactly the crop times K, so the ScrollViewer shows scroll bars when that is
        /// larger than the window.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var w = _e.Doc.Crop.Width * _e.K;
            var h = _e.Doc.Crop.Height * _e.K;
            Host.Measure(new Size(w, h));
            return new Size(w, h);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Host.Arrange(new Rect(finalSize));
            return finalSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var doc = _e.Doc;
            var scale = _e.K;
            // At 100% and above every picture pixel stays sharp; below that, smooth scaling shows how
            // the picture will come out.
            RenderOptions.SetBitmapScalingMode(this, _e._zoom >= 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
            // The checker is drawn in DIP before the transforms, so its tiles keep their size at
            // any zoom.
            var boundary = doc.Crop;
            var previewBounds = new Rect(0, 0, boundary.Width * scale, boundary.Height * scale);
            dc.DrawRectangle(Checker, null, previewBounds);
            dc.PushClip(new RectangleGeometry(previewBounds));
            // After scaling and shifting by the crop's offset, everything below is drawn in
            // picture pixels.
            dc.PushTransform(new ScaleTransform(scale, scale));
            dc.PushTransform(new TranslateTransform(-boundary.X, -boundary.Y));

            _e._renderer.Draw(dc, doc, _e._editing);

            // A crop in progress: what is outside the cut goes dark before the cut is made.
            if (_e._cropDraft is { } cut)
            {
                // A dark layer covers the current crop except the cut, and a white outline marks
                // the cut.
                var area = new Rect(boundary.X, boundary.Y, boundary.Width, boundary.Height);
                dc.DrawGeometry(Kit.B(System.Windows.Media.Color.FromArgb(0x8C, 0, 0, 0)), null,
                    new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(area), new RectangleGeometry(cut)));
                dc.DrawRectangle(null, new Pen(System.Windows.Media.Brushes.White, 1.5 / scale), cut);
            }

            // The dashed outline and handles show only when no shape is being drawn; pen widths
            // and sizes are divided by the scale so they keep their screen size at any zoom.
            var shape = _e.Selected;
            if (shape is not null && _e._draft is null)
            {
                var accent = Kit.B(Kit.Accent.Color);
                var pen = new Pen(accent, 1.2 / scale) { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) };
                dc.DrawRectangle(null, pen, Rect.Inflate(Renderer.Bounds(shape), 3 / scale, 3 / scale));
                var dot = 4.5 / scale;
                foreach (var h in Handles(shape))
                    dc.DrawEllipse(System.Windows.Media.Brushes.White, new Pen(accent, 1.5 / scale), h, dot, dot);
            }
            // The three pops match the clip and the two transforms pushed above.
            dc.Pop(); dc.Pop(); dc.Pop();
        }
    }
}
