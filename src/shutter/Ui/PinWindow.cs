/*
 * Three borderless, topmost, transparent WPF windows: a pinned picture that can be moved, zoomed,
 * faded and closed; a corner note that replaces any earlier one and closes on a timer or a click;
 * and a click-through countdown shown before a shot. Pinned windows register in a shared static
 * list that staggers new ones and lets CloseAll reach them, and each removes itself when it
 * closes. Toast keeps at most one live note in a static field. Countdown.Run ticks once a second
 * and, however it ends, closes its window and waits for the screen to settle before returning.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Shutter.Core;

namespace Shutter.Ui;

// Keep a shot (or a bit of one) on the screen, always on top, movable, and see-through when you
// want. Scroll zooms, drag moves, double-click (or Esc) closes.
public sealed class PinWindow : Window
{
    /// <summary>
    /// Each PinWindow adds itself at the end of its constructor and removes itself on Closed, so
    /// the count here excludes the window being built.
    /// </summary>
    public static readonly List<PinWindow> Open = [];
    readonly BitmapSource _image;
    readonly double _aspect;

    public PinWindow(BitmapSource image)
    {
        _image = image;
        _aspect = (double)image.PixelWidth / image.PixelHeight;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Topmost = true;
        ShowInTaskbar = false;
        Title = "Shutter pin";
        MinWidth = 60; MinHeight = 40;

        // Start no bigger than half the screen, at a known place.
        var dpi = VisualTreeHelper.GetDpi(Application.Current.MainWindow ?? this).DpiScaleX;
        double w = image.PixelWidth / dpi, h = image.PixelHeight / dpi;
        // Math.Min(1, …) means small images are never enlarged. Example at scale 1.0 on a
        // 1920×1040 work area: a 2000×1000 image gives fit = min(1, 960/2000, 520/1000) = 0.48, so
        // the window starts at 960×480.
        double fit = Math.Min(1, Math.Min(SystemParameters.WorkArea.Width * .5 / w, SystemParameters.WorkArea.Height * .5 / h));
        Width = Math.Max(MinWidth, w * fit);
        Height = Math.Max(MinHeight, h * fit);
        // Windows are staggered 24 units per pin already open, so with two pins open the third
        // starts 48 left and 48 down from the first one's spot.
        Left = SystemParameters.WorkArea.Right - Width - 40 - Open.Count * 24;
        Top = SystemParameters.WorkArea.Top + 40 + Open.Count * 24;

        // Fill stretches the picture to whatever size the window has; the aspect lock in
        // SizeChanged is what keeps it undistorted.
        var picture = new Image { Source = image, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
        var frame = new Border
        {
            BorderBrush = Kit.Accent, BorderThickness = new Thickness(1),
            Child = picture, Background = Brushes.Transparent,
        };
        Content = frame;
        ToolTip = "Drag to move  ·  wheel to resize  ·  Ctrl + wheel for see-through  ·  right-click for more  ·  Esc closes";

        MouseLeftButtonDown += (_, e) =>
        {
            // DragMove is called only while the left button is still down, since WPF throws if it
            // is called otherwise.
            if (e.ClickCount == 2) Close();
            else if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };

        MouseWheel += (_, e) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                Opacity = Math.Clamp(Opacity + (e.Delta > 0 ? .1 : -.1), .15, 1.0);
            else
                Scale(e.Delta > 0 ? 1.1 : 1 / 1.1);
        };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control) Board.Copy(_image);
        };

        // Keep the window aspect-locked whenever its size changes.
        SizeChanged += (_, e) =>
        {
            // Setting Width or Height below fires SizeChanged again; the 0.01 tolerance makes that
            // second pass return instead of looping. Example: aspect 2, width dragged to 500 at
            // height 200 gives a ratio of 2.5, so Height becomes 250.
            if (Math.Abs(ActualWidth / ActualHeight - _aspect) < .01) return;
            if (e.WidthChanged) Height = ActualWidth / _aspect;
            else Width = ActualHeight * _aspect;
        };

        var menu = new ContextMenu();
        Item("Copy", () => Board.Copy(_image));
        // App.Allowed is checked when the item is clicked, not when the menu is built.
        Item("Open in the editor", () => { if (App.Allowed) EditorWindow.OpenImage(_image, "Pinned picture"); });
        menu.Items.Add(new Separator());
        foreach (var pct in new[] { 100, 75, 50, 25 })
            Item($"{pct}% solid", () => Opacity = pct / 100.0);
        menu.Items.Add(new Separator());
        Item("Real size", () =>
        {
            // Uses this window's current DPI, so one image pixel maps to one device pixel on the
            // screen the pin is on.
            var d = VisualTreeHelper.GetDpi(this).DpiScaleX;
            Width = image.PixelWidth / d;
            Height = Width / _aspect;
        });
        Item("Close", Close);
        ContextMenu = menu;

        Open.Add(this);
        Closed += (_, _) => Open.Remove(this);
        // Local helper that captures menu; it can be called above its declaration.
        void Item(string text, Action act)
        {
            var m = new MenuItem { Header = text };
            m.Click += (_, _) => act();
            menu.Items.Add(m);
        }
    }

    void Scale(double by)
    {
        // Width is clamped between MinWidth and 6000 and height follows from the aspect. Example:
        // width 400, aspect 2, one notch up gives 440×220.
        double w = Math.Clamp(Width * by, MinWidth, 6000);
        Width = w;
        Height = w / _aspect;
    }

    // Null if pinning is not allowed.
    public static PinWindow? Pin(BitmapSource image)
    {
        // No window is created when pinning is not allowed.
        if (!App.Allowed) return null;
        var w = new PinWindow(image);
        w.Show();
        return w;
    }

    /// <summary>
    /// Each Close fires Closed, which removes that window from Open, so the loop walks a copy.
    /// </summary>
    public static void CloseAll() { foreach (var w in Open.ToList()) w.Close(); }
}

// A short note in the corner of the screen, with an optional thumbnail; clicking it closes it
// and runs its action.
public sealed class Toast : Window
{
    // The note on screen, if any; a new one replaces it.
    static Toast? _current;
    /// <summary>
    /// Started by Say after Show, not by the constructor.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _timer = new();

    Toast(string title, string detail, BitmapSource? thumb, Action? click, bool problem)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        // With the no-activate style added below, showing a note does not take focus from the
        // window in use.
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = "Shutter note";
        FontFamily = new FontFamily("Segoe UI");

        var text = Kit.Stack(3,
            Kit.T(title, 13.5, problem ? Kit.Watch : null, bold: true),
            Kit.T(detail, 12, Kit.Dim, false, true));
        text.MaxWidth = 300;
        text.VerticalAlignment = VerticalAlignment.Center;   // the title sits level with the thumbnail, not above it

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        if (thumb != null)
        {
            var img = new Image { Source = thumb, Width = 84, Height = 56, Stretch = Stretch.UniformToFill, Margin = new Thickness(0, 0, 12, 0) };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            row.Children.Add(img);
        }
        row.Children.Add(text);

        var card = new Border
        {
            Background = Kit.Panel,
            BorderBrush = problem ? Kit.Watch : Kit.Line,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 16, 12), Margin = new Thickness(10),
            Child = row,
            Cursor = click != null ? Cursors.Hand : null,
        };
        Content = card;

        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            const int WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000, GWL_EXSTYLE = -20;
            Native.SetWindowLongPtr(h, GWL_EXSTYLE,
                Native.GetWindowLongPtr(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };
        // Position is set in Loaded because ActualWidth and ActualHeight are known only after
        // SizeToContent has run layout.
        Loaded += (_, _) =>
        {
            // Bottom right of the working area, clear of the taskbar.
            Left = SystemParameters.WorkArea.Right - ActualWidth - 8;
            Top = SystemParameters.WorkArea.Bottom - ActualHeight - 8;
        };
        // The note closes before the action runs.
        MouseLeftButtonUp += (_, _) => { Close(); click?.Invoke(); };
        // Problem notes stay for 9 seconds, others for 3.5.
        _timer.Interval = TimeSpan.FromSeconds(problem ? 9 : 3.5);
        _timer.Tick += (_, _) => Close();
        // The field is cleared only if this note is still the current one, so a replaced note
        // closing cannot drop a newer note's reference.
        Closed += (_, _) => { _timer.Stop(); if (_current == this) _current = null; };
    }

    // Detail goes on a second line under the headline.
    public static void Say(string title, string detail = "", BitmapSource? thumb = null, Action? click = null, bool problem = false)
    {
        try
        {
            // Closing the old note runs its Closed handler, which clears _current before the new
            // note is assigned.
            _current?.Close();
            _current = new Toast(title, detail, thumb, click, problem);
            _current.Show();
            _current._timer.Start();
        }
        catch (Exception ex) { Log.Write("Toast: " + ex.Message); }
    }
}

// A number and a line of instruction, for a few seconds before the shot so there is time to
// open the menu or the tooltip you want in the picture. Click-through, at the top middle.
public sealed class Countdown : Window
{
    readonly TextBlock _text, _sub;

    public Countdown()
    {
        _text = new TextBlock { FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center };
        _sub = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0xD2, 0xC8, 0xCC)),
            HorizontalAlignment = HorizontalAlignment.Center };

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = "Shutter countdown";
        FontFamily = new FontFamily("Segoe UI");

        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(235, 0x14, 0x11, 0x14)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22, 12, 22, 12),
            Child = Kit.Stack(2, _text, _sub),
        };

        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            const int WS_EX_TRANSPARENT = 0x20, WS_EX_NOACTIVATE = 0x8000000, WS_EX_TOOLWINDOW = 0x80, GWL_EXSTYLE = -20;
            // WS_EX_TRANSPARENT lets clicks pass through to the windows beneath, so menus can be
            // opened under the countdown.
            Native.SetWindowLongPtr(h, GWL_EXSTYLE,
                Native.GetWindowLongPtr(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW);
        };
        Loaded += (_, _) =>
        {
            // Centred near the top of the working area.
            Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - ActualWidth) / 2;
            // Position is set in Loaded because the size comes from SizeToContent.
            Top = SystemParameters.WorkArea.Top + 30;
        };
    }

    /// <summary>
    /// Updates the two lines in place.
    /// </summary>
    public void Set(string big, string small) { _text.Text = big; _sub.Text = small; }

    // Count down and return true when done (false if cancelled).
    public static async Task<bool> Run(int seconds, CancellationToken cancel)
    {
        // Example: 3 seconds shows 3, 2, then 1, each for one second, then returns true; zero or
        // less returns true straight away. Cancelling makes Task.Delay throw, which returns false.
        var w = new Countdown();
        try
        {
            w.Show();
            int left = seconds;
            while (left > 0)
            {
                w.Set(left.ToString(), "Open the menu or tooltip you want in the picture");
                await Task.Delay(1000, cancel);
                left--;
            }
            return true;
        }
        catch (OperationCanceledException) { return false; }
        finally
        {
            // Take the countdown off the screen and let the compositor catch up before the shot.
            w.Close();
            // These steps run on both the finished and the cancelled path. The window closes, the
            // dispatcher runs until idle, DwmFlush waits for composition, and a further 60 ms
            // passes before Run returns.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            Native.DwmFlush();
            await Task.Delay(60);
        }
    }
}
