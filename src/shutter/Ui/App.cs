using System.Runtime;
using System.Windows;
using System.Windows.Threading;
using Shutter.Core;
using Forms = System.Windows.Forms;

namespace Shutter.Ui;

/// <summary>
/// The program. It starts the library, the theme, the global shortcuts and the notification-area icon, and then
/// waits there; the main window opens unless it was started with --tray.
/// </summary>
public sealed class App : Application
{
    const int VkSnapshot = 0x2C;
    public const string IconUri = "pack://application:,,,/Shutter;component/Resources/AppIcon.ico";

    public static Db Data { get; private set; } = null!;
    public static Settings Cfg => Data.Settings;
    public static Library Lib { get; private set; } = null!;

    /// <summary>The global shortcuts; null until they are made.</summary>
    public static Hotkeys? Keys { get; private set; }

    /// <summary>Raised on the UI thread after the shortcuts were registered again.</summary>
    public static event Action? HotkeysChanged;

    /// <summary>The theme is not Shutter's to choose, as with Windows' High Contrast.</summary>
    public static bool ThemeForced => SystemParameters.HighContrast;

    /// <summary>Capturing, the editor and the library need a valid licence.</summary>
    public static bool Allowed => Licensing.Status == Licensing.State.Valid;

    /// <summary>Set while Shutter quits, so that closing the main window really closes it.</summary>
    public static bool Quitting { get; private set; }

    static MainWindow? _main;
    static Forms.NotifyIcon? _tray;

    [STAThread]
    public static void Main() => new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Data = new Db();
        Lib = new Library(Data);
        if (!ThemeForced) Kit.ApplyTheme(Cfg.Theme);

        Keys = new Hotkeys();
        Keys.Pressed += Pressed;
        ApplyHotkeys();

        // Made first, so that it and not the overlay is the application's main window.
        MainWindow = _main = new MainWindow();
        _tray = Tray();
        Capturer.Warm();
        SettingsPage.AutostartFirstRun();
        Lib.ApplyRetention();
        if (!e.Args.Contains("--tray")) ShowMain();
    }

    /// <summary>A shortcut: while a capture runs it stops it; Print Screen captures a region; any other is a mode.</summary>
    static void Pressed(string id)
    {
        if (Capturer.Busy) { Capturer.CancelRunning(); return; }
        _ = Capturer.Run(id == "printscreen" ? Modes.Region : id);
    }

    /// <summary>Registers the saved shortcut of each mode, and Print Screen while it is on.</summary>
    public static void ApplyHotkeys()
    {
        if (Keys is null) return;
        var wanted = Modes.List
            .Select(m => Cfg.Hotkeys.GetValueOrDefault(m.Key) is { } h ? (m.Key, h.Mods, h.Key) : (m.Key, 0, 0))
            .ToList();
        if (Cfg.PrintScreen) wanted.Add(("printscreen", 0, VkSnapshot));
        Keys.Apply(wanted);
        HotkeysChanged?.Invoke();
    }

    /// <summary>A capture started from Shutter's own windows. Silent: from the main window, which steps out of the
    /// way first, so that it is not in the frozen picture, and comes back when the capture is over.</summary>
    public static async void StartCapture(string mode, bool silent = false)
    {
        var hidden = silent && _main is { IsVisible: true };
        if (hidden) _main!.Hide();
        // The window or the menu that was clicked has to be off the screen before it is frozen.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        Native.DwmFlush();
        await Task.Delay(150);
        try { await Capturer.Run(mode); }
        finally
        {
            // Back again, without taking the focus from what the capture opened, such as the editor.
            if (hidden)
            {
                _main!.ShowActivated = false;
                _main.Show();
                _main.ShowActivated = true;
            }
        }
    }

    /// <summary>The last editor closed: the memory its pictures took is handed back, so that Shutter uses next to
    /// nothing while it waits for a shortcut.</summary>
    public static void Idle()
    {
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    static void ShowMain()
    {
        if (_main is null) return;
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    static Forms.NotifyIcon Tray()
    {
        var menu = new Forms.ContextMenuStrip();
        foreach (var (key, title, _) in Modes.List) menu.Items.Add(title, null, (_, _) => StartCapture(key));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Open Shutter", null, (_, _) => ShowMain());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        using var icon = GetResourceStream(new Uri(IconUri)).Stream;
        var tray = new Forms.NotifyIcon { Icon = new System.Drawing.Icon(icon), Text = "Shutter", ContextMenuStrip = menu, Visible = true };
        tray.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) ShowMain(); };
        return tray;
    }

    /// <summary>Closes the editors (which store their work) and the pins, lets go of the shortcuts and the icon,
    /// and closes the database.</summary>
    static void Quit()
    {
        Quitting = true;
        EditorWindow.CloseAll();
        PinWindow.CloseAll();
        Keys?.Dispose();
        Keys = null;
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        _main?.Close();
        Data.Dispose();
        Current.Shutdown();
    }
}
