using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Shutter.Core;
using Frame = Shutter.Core.Frame;
using Native = Shutter.Core.Native;
using WinPoint = Shutter.Core.Native.POINT;

namespace Shutter.Ui;

/// <summary>
/// The full-screen window a capture is selected in. It paints the frozen screenshot underneath at its
/// natural pixel size, so the rectangle you drag is already in physical pixels. It also draws the
/// selection handles, the window under the cursor and a magnifier. The task from <see cref="Choose"/>
/// completes with the selection, or with null when the pick is cancelled.
/// </summary>
public sealed class Overlay : Window
{
    public enum Pick { Region, Window }

    private enum Drag { None, New, Move, Handle }

    private readonly Image _picture = new()
        { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, SnapsToDevicePixels = true };
    private readonly Surface _surface;
    private readonly Grid _root;
    private readonly ScaleTransform _unscale = new();

    private TaskCompletionSource<Selection?>? _done;
    private Drag _drag = Drag.None;
    private int _handle;                // index into HandlePoints of the grip being dragged
    private WinPoint _anchor;           // screen coords where the current gesture started
    private PixelRect _orig;            // the geometry it started from
    private WinInfo? _hoverWindow;
    private List<WinInfo> _candidates = [];
    private int _depth;

    /// <summary>The frozen frame behind the window.</summary>
    public Frame? Frame { get; private set; }

    public Pick Mode { get; private set; }
    public bool Quick { get; private set; }             // region mode where a finished drag is captured as-is
    public string Hint { get; private set; } = "";
    public PixelRect? Sel { get; private set; }
    public WinPoint Aim { get; private set; }

    /// <summary>The active pick in window mode: the topmost window, or one of its controls once the wheel has gone in.</summary>
    public WinInfo? Target => _candidates.Count > 0 ? _candidates[Math.Min(_depth, _candidates.Count - 1)] : null;

    /// <summary>When set, losing focus does not cancel the overlay.</summary>
    public bool Testing { get; set; }

    public event Action? Drawn;

    public Overlay()
    {
        // No frame, so the picture's pixels lie exactly on the screen's; Place puts the window over the whole desktop.
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Title = "Shutter capture";
        _surface = new(this);
        _root = new Grid { Children = { _picture, _surface }, LayoutTransform = _unscale };
        Content = _root;

        MouseDown += HandleMouseDown;
        MouseMove += HandleMouseMove;
        MouseUp += HandleMouseUp;
        MouseWheel += HandleMouseWheel;
        KeyDown += HandleKeyDown;
        Deactivated += HandleDeactivated;
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Deferred so that the window has finished reacting to the DPI change before it is
        // repositioned and rescaled.
        Dispatcher.BeginInvoke(new Action(Place));
    }

    private void Place()
    {
        if (Frame is null) return;
        var b = Frame.Bounds;
        Native.SetWindowPos(new WindowInteropHelper(this).Handle, Native.HWND_TOPMOST, b.X, b.Y, b.Width, b.Height, Native.SWP_NOACTIVATE);
        var dpi = VisualTreeHelper.GetDpi(this);               // now the per-monitor answer, not the per-process one
        // The layout uses device pixels and this transform maps them back to WPF units. At 150 %
        // the content is scaled by 1/1.5, so one image pixel fills one screen pixel.
        _unscale.ScaleX = _unscale.ScaleY = 1 / dpi.DpiScaleX;
        _root.Width = b.Width; _root.Height = b.Height;        // the content is in device pixels; _unscale shows it
    }

    /// <summary>Show the frozen frame and wait for the user to pick something out of it.</summary>
    /// <param name="frame">What the screen looked like when the hotkey was pressed.</param>
    /// <param name="mode">Drag a rectangle, or hover and click a window.</param>
    /// <param name="quick">In region mode, capture as soon as a drag is released instead of letting the rectangle be adjusted.</param>
    /// <param name="hint">A string for the explanatory panel; null = a string appropriate to the mode and <paramref name="quick"/>.</param>
    public Task<Selection?> Choose(Frame frame, Pick mode, bool quick, string? hint = null)
    {
        // A Choose that is still pending is completed with null before the state is reset, so an
        // earlier caller is never left waiting.
        _done?.TrySetResult(null);
        _done = new();
        Frame = frame;
        Mode = mode;
        Quick = quick;
        Sel = null; _drag = Drag.None; _hoverWindow = null; _candidates = []; _depth = 0;
        Hint = hint ?? (mode == Pick.Window
            ? "Click a window to capture it   ·   Scroll or Tab to pick a control inside it   ·   Esc cancels"
            : quick ? "Drag to capture   ·   Esc cancels" : "Drag a rectangle   ·   Esc cancels");

        _picture.Source = frame.Image;
        _surface.Width = frame.Bounds.Width;
        _surface.Height = frame.Bounds.Height;
        Cursor = mode == Pick.Window ? Cursors.Hand : Cursors.Cross;

        Place();
        Show();
        Place();                                   // again now that the window has a handle, so the DPI is the target monitor's
        Activate();
        Native.SetForegroundWindow(new WindowInteropHelper(this).Handle);
        Focus();

        var here = Screens.Cursor();
        Move(here.X, here.Y);
        // Raised once the dispatcher is idle after the first paint.
        Dispatcher.BeginInvoke((Action)(() => Drawn?.Invoke()), System.Windows.Threading.DispatcherPriority.ContextIdle);
        return _done.Task;
    }

    /// <summary>
    /// _done is cleared before the result is set, so any continuation that runs synchronously and
    /// calls Choose again starts a fresh task instead of seeing this one.
    /// </summary>
    private void Finish(Selection? result) { var d = _done; _done = null; Hide(); _picture.Source = null; d?.TrySetResult(result); }
    public void Cancel() => Finish(null);

    public void Confirm()
    {
        if (Mode == Pick.Window) { if (Target is { } w) Finish(new(w.Bounds, w)); return; }
        if (Sel is { IsEmpty: false } r) Finish(new(r, null));
    }

    public void Down(int x, int y, bool doubleClick)
    {
        if (Frame is null) return;
        Aim = new WinPoint { X = x, Y = y };
        if (Mode == Pick.Window) { Hover(x, y); Confirm(); return; }

        // Grips are tested before the interior, so a click on a grip that lies inside the
        // selection resizes instead of moving.
        if (Sel is { } r && HandleAt(r, x, y) is >= 0 and var h) { _drag = Drag.Handle; _handle = h; _orig = r; _anchor = Aim; }
        else if (Sel is { } s && s.Contains(x, y))
        {
            if (doubleClick) { Confirm(); return; }
            _drag = Drag.Move; _orig = s; _anchor = Aim;
        }
        else { _drag = Drag.New; _anchor = Aim; Sel = null; _surface.InvalidateVisual(); }
    }

    public void Move(int x, int y)
    {
        if (Frame is null) return;
        Aim = new WinPoint { X = x, Y = y };
        if (Mode == Pick.Window) { Hover(x, y); _surface.InvalidateVisual(); return; }

        var b = Frame.Bounds;
        // The cursor is clamped to the last pixel inside the frame, because a new rectangle's far
        // edge is inclusive. Move and Handle use the raw delta and then clamp the whole rectangle
        // instead.
        var cx = Math.Clamp(x, b.X, b.Right - 1);
        var cy = Math.Clamp(y, b.Y, b.Bottom - 1);
        switch (_drag)
        {
            case Drag.New:
                var e = PixelRect.FromEdges(_anchor.X, _anchor.Y, cx, cy);
                // FromEdges gives the span between two pixel coordinates, so a drag from 10 to 10
                // would be 0 wide. The +1 makes it 1 pixel, and a drag from 10 to 19 covers 10
                // pixels.
                Sel = new PixelRect(e.X, e.Y, e.Width + 1, e.Height + 1);     // the far edge is inclusive of the pixel under the cursor
                break;
            case Drag.Move: Sel = Keep(_orig.Offset(x - _anchor.X, y - _anchor.Y)); break;
            case Drag.Handle: Sel = Resize(_orig, _handle, x - _anchor.X, y - _anchor.Y).Intersect(b); break;
        }
        _surface.InvalidateVisual();
    }

    public void Up(int x, int y)
    {
        if (Frame is null) return;
        // Up only applies to region mode; window mode stops here.
        if (Mode == Pick.Window) return;                                       // window mode is a single click chain: Down already confirmed
        var was = _drag;
        Move(x, y);
        _drag = Drag.None;
        // A click without a real drag leaves nothing selected.
        if (was == Drag.New && Sel is { } r && (r.Width < 3 || r.Height < 3)) Sel = null;
        if (Quick && was == Drag.New && Sel is not null) { Confirm(); return; }
        // The adjustment hint only appears after a drag finishes and while a pick is active. Quick
        // mode has already returned above.
        if (Sel is not null && _done is not null) Hint = "Enter or double-click captures   ·   Drag the handles or use the arrow keys to adjust (Shift resizes, Ctrl moves by 10)   ·   Esc cancels";
        _surface.InvalidateVisual();
    }

    private void RightClick()
    {
        // Right-click clears the selection; with nothing selected it cancels.
        if (Mode == Pick.Region && Sel is not null) { Sel = null; _surface.InvalidateVisual(); }
        else Cancel();
    }

    public void Wheel(int delta)
    {
        if (Mode != Pick.Window || _candidates.Count < 2) return;
        // _depth is clamped to the list first because the list may have shrunk since the last
        // wheel step. The result stays within 0..Count-1, so the outermost window is index 0 and
        // each step goes one level deeper or shallower.
        _depth = Math.Clamp(Math.Min(_depth, _candidates.Count - 1) + (delta > 0 ? 1 : -1), 0, _candidates.Count - 1);
        _surface.InvalidateVisual();
    }

    public void Press(Key key, ModifierKeys mods)
    {
        if (Frame is null) return;
        if (key is Key.Escape) { Cancel(); return; }
        if (key is Key.Enter or Key.Space) { Confirm(); return; }

        if (Mode == Pick.Window)
        {
            // Shift+Tab steps outward, mirroring a negative wheel delta.
            if (key == Key.Tab) Wheel((mods & ModifierKeys.Shift) != 0 ? -1 : 1);
            return;
        }

        var dx = key == Key.Left ? -1 : key == Key.Right ? 1 : 0;
        var dy = key == Key.Up ? -1 : key == Key.Down ? 1 : 0;
        if (dx == 0 && dy == 0)
        {
            if (key == Key.A && (mods & ModifierKeys.Control) != 0)
            { Sel = Screens.At(Frame.Monitors, Aim.X, Aim.Y).Bounds; _surface.InvalidateVisual(); }
            return;
        }
        var step = (mods & ModifierKeys.Control) != 0 ? 10 : 1;

        if (Sel is { } r)
        {
            // Shift grows or shrinks from the top-left corner, keeping at least 1 px, and clips to
            // the frame. Without Shift the rectangle moves and keeps its size.
            Sel = (mods & ModifierKeys.Shift) != 0
                ? new PixelRect(r.X, r.Y, Math.Max(1, r.Width + dx * step), Math.Max(1, r.Height + dy * step)).Intersect(Frame.Bounds)
                : Keep(r.Offset(dx * step, dy * step));
            _surface.InvalidateVisual();
            return;
        }

        // No selection yet: the arrows steer the cursor, which is what a keyboard user means by "nudge".
        var p = Screens.Cursor();
        // Moving the real cursor raises a mouse move event, which updates Aim and the magnifier.
        Native.SetCursorPos(p.X + dx * step, p.Y + dy * step);
    }

    private void Hover(int x, int y)
    {
        var top = Shutter.Core.Windows.At(Frame!.Windows, x, y);
        if (top is null)
        {
            var m = Screens.At(Frame.Monitors, x, y);
            // Over bare desktop, the monitor acts as the only candidate, with handle 0 so the
            // label reads "Desktop".
            _hoverWindow = null; _candidates = [new(0, m.Bounds, "Desktop", "", false)]; _depth = 0;
            return;
        }
        // Depth only resets when the pointer reaches a different top-level window. Moving within
        // the same window keeps the control the user stepped into.
        if (_hoverWindow?.Handle != top.Handle) _depth = 0;
        _hoverWindow = top;
        _candidates = [top, .. top.ControlsAt(x, y)];
    }

    private PixelRect Keep(PixelRect r)
    {
        var b = Frame!.Bounds;
        // Slides the rectangle back inside the frame without resizing it. If it is wider than the
        // frame, Math.Max pins it to the left or top edge rather than producing an inverted clamp
        // range.
        return new PixelRect(Math.Clamp(r.X, b.X, Math.Max(b.X, b.Right - r.Width)), Math.Clamp(r.Y, b.Y, Math.Max(b.Y, b.Bottom - r.Height)), r.Width, r.Height);
    }

    /// <summary>The scale factor of the monitor under (<paramref name="x"/>, <paramref name="y"/>): the in-app sizes anchor to it rather than to the capture area.</summary>
    public double ScaleAt(int x, int y) => Frame is null ? 1 : Screens.At(Frame.Monitors, x, y).Scale;

    // --- Hit testing -----------------------------------------------------------------------------

    /// <summary>The eight grip points of a rectangle, in the order <see cref="HandleAt"/> and <see cref="Resize"/> index them.</summary>
    public static (int X, int Y)[] HandlePoints(PixelRect r) =>
    [
        (r.X, r.Y), (r.X + r.Width / 2, r.Y), (r.Right - 1, r.Y),
        (r.Right - 1, r.Y + r.Height / 2), (r.Right - 1, r.Bottom - 1), (r.X + r.Width / 2, r.Bottom - 1),
        (r.X, r.Bottom - 1), (r.X, r.Y + r.Height / 2),
    ];

    private int HandleAt(PixelRect r, int x, int y)
    {
        // The grab tolerance is 7 logical pixels converted to physical ones, so at 150 % scale it
        // is ceil(10.5) = 11 px in each direction. The first grip within range wins, which favours
        // corners on tiny rectangles.
        var slop = (int)Math.Ceiling(7 * ScaleAt(x, y));
        var pts = HandlePoints(r);
        for (var i = 0; i < pts.Length; i++)
            if (Math.Abs(pts[i].X - x) <= slop && Math.Abs(pts[i].Y - y) <= slop) return i;
        return -1;
    }

    private static PixelRect Resize(PixelRect r, int handle, int dx, int dy)
    {
        var left = r.X;
        var top = r.Y;
        var right = r.Right;
        var bottom = r.Bottom;
        // Grip indices follow HandlePoints: 0 top-left, 1 top, 2 top-right, 3 right, 4
        // bottom-right, 5 bottom, 6 bottom-left, 7 left. Middle grips move only one axis.
        if (handle is 0 or 6 or 7) left += dx;
        if (handle is 2 or 3 or 4) right += dx;
        if (handle is >= 0 and <= 2) top += dy;
        if (handle is 4 or 5 or 6) bottom += dy;
        // The edges are swapped into order, so dragging the left grip 30 px past the right edge
        // yields a rectangle on the other side. The Max(1, …) stops a zero-size result when the
        // edges meet.
        var fixed_ = PixelRect.FromEdges(left, top, right, bottom);            // dragging a corner past its opposite flips it instead of collapsing
        return new PixelRect(fixed_.X, fixed_.Y, Math.Max(1, fixed_.Width), Math.Max(1, fixed_.Height));
    }

    // --- Input -----------------------------------------------------------------------------------

    private void HandleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            var p = Screens.Cursor();
            Down(p.X, p.Y, e.ClickCount >= 2);
            return;
        }
        if (e.ChangedButton == MouseButton.Right) RightClick();
    }

    private void HandleMouseMove(object sender, MouseEventArgs e)
    {
        var p = Screens.Cursor();
        Move(p.X, p.Y);
    }

    private void HandleMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            var p = Screens.Cursor();
            Up(p.X, p.Y);
        }
    }

    private void HandleMouseWheel(object sender, MouseWheelEventArgs e) => Wheel(e.Delta);

    private void HandleKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        // Alt combinations arrive as Key.System, so the real key is taken from SystemKey. Every
        // key is marked handled so that the window's default handling, such as Alt menu
        // activation, does not see it.
        Press(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers);
    }

    private void HandleDeactivated(object? sender, EventArgs e)
    {
        // Losing focus cancels a pending pick, unless Testing is set.
        if (IsVisible && _done is not null && !Testing) Finish(null);
    }

    // =================================================================================================
    //  All painting happens in one element.
    // =================================================================================================
    private sealed class Surface : FrameworkElement
    {
        private static readonly Brush Dimmer = Frozen(Color.FromArgb(0x73, 0, 0, 0));
        private static readonly Brush Plate = Frozen(Color.FromArgb(0xE1, 0x14, 0x11, 0x14));
        private static readonly Brush White = Brushes.White;
        private static readonly Typeface Face = new("Segoe UI");

        private readonly Overlay _o;
        public Surface(Overlay o) => _o = o;

        private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        protected override void OnRender(DrawingContext dc)
        {
            var frame = _o.Frame;
            if (frame is null) return;
            var b = frame.Bounds;
            var full = new Rect(0, 0, b.Width, b.Height);
            var target = _o.Mode == Pick.Window ? _o.Target?.Bounds : _o.Sel;
            var scale = _o.ScaleAt(_o.Aim.X, _o.Aim.Y);
            // Read per paint, so a theme change shows up on the next capture.
            var accent = new SolidColorBrush(Kit.Accent.Color);

            if (target is { IsEmpty: false } t)
            {
                // Screen coordinates are shifted into surface coordinates, whose origin is the
                // frame's top-left corner.
                var hole = new Rect(t.X - b.X, t.Y - b.Y, t.Width, t.Height);
                dc.DrawGeometry(Dimmer, null, new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(hole)));

                var th = Math.Max(1, Math.Round(scale));
                // Inflated by half the pen width, so the border sits just outside the selection.
                dc.DrawRectangle(null, new Pen(accent, th), Rect.Inflate(hole, th / 2, th / 2));

                // Handles are hidden while a new rectangle is being drawn.
                if (_o.Mode == Pick.Region && _o._drag != Drag.New)
                {
                    var g = Math.Round(4 * scale);
                    foreach (var (px, py) in HandlePoints(t))
                        dc.DrawRectangle(White, new Pen(accent, th), new Rect(px - b.X - g + 0.5, py - b.Y - g + 0.5, g * 2, g * 2));
                }

                var label = _o.Mode == Pick.Window && _o.Target is { } w
                    ? $"{(w.TopLevel ? (w.Title.Length > 0 ? Trim(w.Title, 60) : w.App) : (w.Handle == 0 ? "Desktop" : $"Control in {Trim(w.Title.Length > 0 ? w.Title : w.App, 40)}"))}   {t.Width} × {t.Height}"
                    : $"{t.Width} × {t.Height}";
                var text = Text(label, 12.5 * scale, White);
                var pad = 5 * scale;
                var tw = text.Width + pad * 2;
                var th2 = text.Height + pad * 2;
                var screen = Screens.At(frame.Monitors, t.X, t.Y).Bounds;
                // The label goes above the target when it fits on that monitor, otherwise just
                // inside its top edge. Horizontally it is kept from running past the monitor's
                // right edge.
                var ty = t.Y - th2 - 4 * scale >= screen.Y ? hole.Y - th2 - 4 * scale : hole.Y + 4 * scale;
                var tx = Math.Min(hole.X, screen.Right - b.X - tw);
                dc.DrawRoundedRectangle(Plate, null, new Rect(tx, ty, tw, th2), 3 * scale, 3 * scale);
                dc.DrawText(text, new(tx + pad, ty + pad));
            }
            else dc.DrawRectangle(Dimmer, null, full);

            // The magnifier helps with aiming: it shows until something is selected, and again while it is dragged.
            if (_o.Mode == Pick.Region && (_o.Sel is null || _o._drag != Drag.None))
                Magnifier(dc, frame, scale, accent);

            DrawHint(dc, frame, scale);
        }

        private static string Trim(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

        private static FormattedText Text(string s, double size, Brush brush) =>
            new(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush, 1);

        private void Magnifier(DrawingContext dc, Frame frame, double scale, Brush accent)
        {
            var b = frame.Bounds;
            var px = _o.Aim.X - b.X;
            var py = _o.Aim.Y - b.Y;
            if (px < 0 || py < 0 || px >= b.Width || py >= b.Height) return;

            const int N = 15;
            var half = N / 2;
            var buf = new byte[N * N * 4];
            // The sample window is clipped to the frame, so near an edge it is smaller than N×N.
            // x1 and y1 are exclusive, so at px = 100 the columns are 93..107.
            var x0 = Math.Max(0, px - half); var y0 = Math.Max(0, py - half);
            var x1 = Math.Min(b.Width, px + half + 1); var y1 = Math.Min(b.Height, py + half + 1);
            var row = new byte[(x1 - x0) * (y1 - y0) * 4];
            frame.Image.CopyPixels(new Int32Rect(x0, y0, x1 - x0, y1 - y0), row, (x1 - x0) * 4, 0);
            for (var yy = y0; yy < y1; yy++)
                Buffer.BlockCopy(row, (yy - y0) * (x1 - x0) * 4, buf, ((yy - py + half) * N + (x0 - px + half)) * 4, (x1 - x0) * 4);
            var zoom = BitmapSource.Create(N, N, 96, 96, PixelFormats.Bgra32, null, buf, N * 4);

            var cell = Math.Round(8 * scale);
            var cells = cell * N;
            var chip = 18 * scale;
            var label = Text($"{_o.Aim.X}, {_o.Aim.Y}", 12 * scale, White);
            // Byte offset of the cursor pixel in the Bgra32 buffer: row 7, column 7, four bytes
            // each. The hex readout below reads it as R = +2, G = +1, B = +0.
            var center = (half * N + half) * 4;
            var color = Text($"#{buf[center + 2]:X2}{buf[center + 1]:X2}{buf[center]:X2}", 11 * scale, Kit.B(Color.FromRgb(0xBE, 0xB4, 0xB9)));
            var plateH = label.Height + 8 * scale;
            var h = cells + plateH;

            var screen = Screens.At(frame.Monitors, _o.Aim.X, _o.Aim.Y).Bounds;
            var gx = px + chip;
            var gy = py + chip;
            // The magnifier flips to the left of or above the cursor when it would overrun the
            // monitor's right or bottom edge.
            if (_o.Aim.X + chip + cells > screen.Right) gx = px - chip - cells;
            if (_o.Aim.Y + chip + h > screen.Bottom) gy = py - chip - h;

            dc.DrawRectangle(Plate, null, new Rect(gx - 1, gy - 1, cells + 2, h + 2));
            dc.DrawImage(zoom, new Rect(gx, gy, cells, cells));
            var guide = new Pen(Kit.B(Color.FromArgb(0x6E, 0xFF, 0xFF, 0xFF)), Math.Max(1, Math.Round(scale)));
            // Centre of the middle cell, where the crosshair lines cross.
            var mid = (half * cell) + cell / 2;
            dc.DrawLine(guide, new(gx, gy + mid), new(gx + cells, gy + mid));
            dc.DrawLine(guide, new(gx + mid, gy), new(gx + mid, gy + cells));
            dc.DrawRectangle(null, new Pen(accent, Math.Max(1, Math.Round(scale))), new Rect(gx + half * cell, gy + half * cell, cell, cell));
            dc.DrawRectangle(null, new Pen(White, 1), new Rect(gx - 0.5, gy - 0.5, cells + 1, cells + 1));
            dc.DrawText(label, new(gx + 5 * scale, gy + cells + 4 * scale));
            dc.DrawText(color, new(gx + cells - color.Width - 5 * scale, gy + cells + 5 * scale));
        }

        private void DrawHint(DrawingContext dc, Frame frame, double scale)
        {
            if (_o.Hint.Length == 0) return;
            var screen = Screens.At(frame.Monitors, _o.Aim.X, _o.Aim.Y).Bounds;
            var text = Text(_o.Hint, 12.5 * scale, White);
            text.MaxTextWidth = Math.Max(100, screen.Width - 80 * scale);       // long hints wrap within the screen
            text.TextAlignment = TextAlignment.Center;
            var pad = 9 * scale;
            var w = Math.Min(text.Width, text.MaxTextWidth) + pad * 2;
            var h = text.Height + pad * 2;
            var x = screen.X - frame.Bounds.X + (screen.Width - w) / 2;
            var y = screen.Bottom - frame.Bounds.Y - h - 26 * scale;
            // Move it to the top of the screen when the pointer comes near it.
            if (_o.Aim.Y - frame.Bounds.Y > y - 60 * scale) y = screen.Y - frame.Bounds.Y + 26 * scale;
            dc.DrawRoundedRectangle(Plate, null, new Rect(x, y, w, h), 6 * scale, 6 * scale);
            // With centred alignment the text is laid out across MaxTextWidth, so this shifts it
            // back to sit centred in the narrower plate.
            dc.DrawText(text, new(x + pad + (w - pad * 2 - text.MaxTextWidth) / 2, y + pad));
        }
    }
}
