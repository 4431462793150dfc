/*
 * Builds the settings page as a stack of titled sections whose controls write straight into the
 * shared App.Cfg object and call SaveSettings on every change, with no separate apply step. Parts
 * whose display depends on outside state are refilled by the Show methods each time Shown runs:
 * the shortcut rows, the file-name example, storage usage, the Print Screen status and the
 * start-up box. A shortcut is changed through HotkeyDialog, which clears the registered shortcuts
 * while it listens and re-applies them through App.ApplyHotkeys afterwards. Start-up at sign-in
 * lives as a value named Shutter in the per-user Run registry key. The Windows Print Screen
 * setting is only read from the registry, never written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Shutter.Core;
using UserControl = System.Windows.Controls.UserControl;
using MessageBox = System.Windows.MessageBox;
using CheckBox = System.Windows.Controls.CheckBox;

namespace Shutter.Ui;

/// <summary>
/// Everything else. Nothing here is uploaded anywhere: captures are saved to a
/// folder on this computer, and the shortcuts work while the app is running.
/// Every change is saved as soon as it is made.
/// </summary>
public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// Per-user Run key: a string value named Shutter under it makes Windows start the app at
    /// sign-in, and Shown ticks the start-up box by checking for that value.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// What "Use Print Screen" means.
    /// </summary>
    public const string PrintScreenExplanation =
        "Windows has its own setting, \"Use the Print screen key to open " +
        "screen capture\" (Settings → Accessibility → Keyboard), which hands " +
        "that key to Snipping Tool. While it is on, Windows keeps the key and " +
        "Shutter cannot have it. Shutter never changes that Windows setting: " +
        "switch it off yourself if you want Print Screen to come here.";

    /// <summary>
    /// Rebuilt from scratch by ShowHotkeys, one row per capture mode.
    /// </summary>
    readonly StackPanel _hotkeys = new();
    /// <summary>
    /// Created empty in the constructor and filled by the Show methods, so their text is only right
    /// after Shown or after a change that calls one of them.
    /// </summary>
    readonly TextBlock _usage, _nameSample, _folderText, _psState;
    readonly CheckBox _ps;
    readonly CheckBox _autostart;

    public override string Title => "Settings";

    /// <summary>
    /// Each handler edits this shared object and then calls Save at once.
    /// </summary>
    static Settings Cfg => App.Cfg;
    static void Save() => App.Data.SaveSettings();

    public SettingsPage()
    {
        // The text blocks start empty because Shown fills them before the page is seen.
        _usage = Kit.T("", 12.5, Kit.Dim, italic: true);
        _nameSample = Kit.T("", 12, Kit.Faint);
        _folderText = Kit.T("", 12.5);
        _psState = Kit.T("", 12.5, Kit.Dim, italic: true);
        _ps = Kit.Check("Use Print Screen for region capture", false);
        _autostart = Kit.Check("Start Shutter in the notification area when I sign in", false);

        var pattern = Kit.Input(330, Cfg.NamePattern);
        pattern.TextChanged += (_, _) =>
        {
            // A blank or whitespace-only pattern falls back to "Shutter {date} {time}" rather than
            // saving an empty name. Any other text is stored trimmed.
            Cfg.NamePattern = pattern.Text.Trim().Length == 0
                ? "Shutter {date} {time}" : pattern.Text.Trim();
            Save();
            ShowSample();
        };

        var change = Kit.Ghost("Change…", () =>
        {
            // The dialog only starts in the current folder when that folder still exists;
            // otherwise the start directory is left empty.
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Where screenshots are saved",
                InitialDirectory = Directory.Exists(Cfg.Folder) ? Cfg.Folder : "",
            };
            // Cancelling leaves the setting and the example untouched.
            if (dialog.ShowDialog() != true) return;
            Cfg.SaveFolder = dialog.FolderName;
            Save();
            ShowSample();
        });

        var quality = Kit.Input(48, Cfg.JpegQuality.ToString());
        quality.TextChanged += (_, _) =>
        {
            // Text that does not parse is ignored, and the last good value stays saved. A number
            // outside 30 to 100 is clamped, so typing 5 stores 30 and 150 stores 100, while the
            // box keeps showing what was typed.
            if (int.TryParse(quality.Text, out int q))
            {
                Cfg.JpegQuality = Math.Clamp(q, 30, 100);
                Save();
            }
        };

        // SetPrintScreen applies the change, and ShowPrintScreen then re-reads the result so the
        // status line reflects any refusal.
        _ps.Click += (_, _) => { SetPrintScreen(_ps.IsChecked == true); ShowPrintScreen(); };
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);

        Content = Kit.Stack(14,
            Kit.Titled("After a capture", Kit.Stack(6,
                Bound("Open it in the editor", () => Cfg.ThenEdit, v => Cfg.ThenEdit = v),
                Bound("Copy it to the clipboard", () => Cfg.ThenCopy, v => Cfg.ThenCopy = v),
                Bound("Save it straight to the folder", () => Cfg.ThenSave, v => Cfg.ThenSave = v),
                Kit.T("Any combination. Whatever you choose, every capture is " +
                      "also kept in the library.", 12, Kit.Faint, italic: true))),

            Kit.Titled("Enter in the editor", Kit.Stack(6,
                Bound("Save to the folder", () => Cfg.FinishSave, v => Cfg.FinishSave = v),
                Bound("Copy to the clipboard", () => Cfg.FinishCopy, v => Cfg.FinishCopy = v),
                Kit.T("What pressing Enter (or Done) does before the editor " +
                      "closes.", 12, Kit.Faint, italic: true))),

            Kit.Titled("Saving", Kit.Stack(10,
                Kit.Inline(10, "Folder", _folderText, change,
                    Kit.Ghost("Open", () => Kit.OpenFolder(Cfg.Folder))),
                Kit.Inline(10, "File name", pattern),
                _nameSample,
                Kit.T("{date}  {time}  {title}  {app}  {counter}  {mode}  {width}  " +
                      "{height} are filled in. {date:yyyyMMdd} and {time:HHmm} set " +
                      "their own format; {counter:3} sets the number of digits.",
                      12, Kit.Faint, italic: true),
                Kit.Inline(10, "Format",
                    Kit.Pills(new[] { ("PNG", "png"), ("JPG", "jpg"), ("WebP", "webp") },
                        Cfg.Format, v => { Cfg.Format = v; Save(); ShowSample(); }),
                    "JPG quality", quality),
                Kit.T("PNG and WebP are exact, pixel for pixel. JPG is smaller " +
                      "but softens text and cannot be see-through. Nothing is ever " +
                      "uploaded: pictures stay on this PC.",
                      12, Kit.Faint, italic: true))),

            Kit.Titled("Capturing", Kit.Stack(6,
                Bound("Include the mouse pointer", () => Cfg.IncludePointer, v => Cfg.IncludePointer = v),
                Bound("Window captures include the window's shadow", () => Cfg.WindowShadow, v => Cfg.WindowShadow = v,
                    "The shadow is kept see-through. Rounded corners are always see-through."),
                Bound("Region capture finishes as soon as the mouse is released", () => Cfg.QuickRegion, v => Cfg.QuickRegion = v,
                    "Faster, but without the chance to adjust the rectangle first."),
                Kit.Inline(10, "Delayed capture waits",
                    Kit.Pills(new[] { ("3 s", 3), ("5 s", 5), ("10 s", 10) },
                        Cfg.DelaySeconds, v => { Cfg.DelaySeconds = v; Save(); })),
                Kit.T("With a shadow, or on Windows 11 where corners are rounded, a " +
                      "window is photographed live against two backgrounds to find " +
                      "what is see-through; anything else comes from the frozen " +
                      "picture.", 12, Kit.Faint, italic: true))),

            Kit.Titled("Shortcuts", Kit.Stack(8,
                _hotkeys,
                Kit.T("These work in every program while Shutter is in the notification " +
                      "area. Pressing a shortcut again while a delayed or scrolling " +
                      "capture is running stops it.",
                    12, Kit.Faint, italic: true))),

            Kit.Titled("Print Screen key", Kit.Stack(8,
                _ps,
                Kit.T(PrintScreenExplanation, 12, Kit.Faint, italic: true),
                _psState,
                Kit.Inline(8, Kit.Ghost("Open the Windows setting", OpenPrintScreenSetting)))),

            Kit.Titled("Storage", Kit.Stack(10,
                Kit.Inline(10, "Keep captures that are not favourites",
                    Kit.Pills(new[] { ("For ever", 0), ("1 year", 365), ("90 days", 90), ("30 days", 30), ("7 days", 7) },
                        Cfg.RetentionDays, v => { Cfg.RetentionDays = v; Save(); App.Lib.ApplyRetention(); ShowUsage(); })),
                Kit.T("Older captures go to the Recycle Bin, never straight to nothing. " +
                      "Favourites are always kept.", 12, Kit.Faint, italic: true),
                _usage)),

            Kit.Titled("Appearance",
                Kit.Pills(new[] { ("Match Windows", "system"), ("Light", "light"), ("Dark", "dark") },
                    Cfg.Theme, v => { Cfg.Theme = v; Save(); if (!App.ThemeForced) Kit.ApplyTheme(v); })),

            Kit.Titled("Start-up", Kit.Stack(8,
                _autostart,
                Kit.T("The shortcuts only work while Shutter is running. It waits in the " +
                      "notification area and uses next to nothing until you press one.",
                    12, Kit.Faint, italic: true))));

        // The page stays subscribed for as long as it exists. It only rebuilds while visible,
        // because Shown rebuilds the rows anyway when the page next appears.
        App.HotkeysChanged += () => { if (IsVisible) ShowHotkeys(); };
    }

    /// <summary>
    /// The box that sets a true/false setting, already ticked from what is saved.
    /// </summary>
    static CheckBox Bound(string text, Func<bool> get, Action<bool> set, string? tip = null)
    {
        // The box is ticked from the saved value once, when built. Later changes made elsewhere do
        // not re-tick it.
        var box = Kit.Check(text, get());
        box.ToolTip = tip;
        // Any click stores the new state and saves straight away; there is no undo.
        box.Click += (_, _) => { set(box.IsChecked == true); Save(); };
        return box;
    }

    public override void Shown()
    {
        ShowHotkeys();
        ShowSample();
        ShowUsage();
        ShowPrintScreen();
        // The box reflects the registry, not a config flag, so a value removed outside the app
        // shows up as unticked. The box only counts as ticked when the value exists and is a
        // string.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        _autostart.IsChecked = key?.GetValue("Shutter") is string;
    }

    void ShowSample()
    {
        _folderText.Text = Cfg.Folder;
        // A fixed, made-up capture lets the example show how {title}, {app}, {mode}, {width} and
        // {height} expand. Time and counter come from the real clock and the saved counter.
        var sample = new CaptureRow
        {
            Created = Fmt.NowMs, Title = "Quarterly report - Excel", App = "Microsoft Excel",
            Mode = "window", Width = 1280, Height = 720,
        };
        // The extension follows the chosen format, so picking JPG changes the example to end in
        // .jpg.
        _nameSample.Text = "For example:  " + Export.Name(Cfg.NamePattern, sample, Cfg.Counter)
            + "." + Cfg.Format;
    }

    void ShowUsage()
    {
        // Files and originals are summed for the total, and each is then shown separately.
        var (files, originals, count) = App.Lib.Usage();
        _usage.Text = $"{Fmt.Count(count, "capture", "captures")}, " +
                      $"{Fmt.Size(files + originals)} in all: {Fmt.Size(files)} of " +
                      $"finished pictures in your folder, and {Fmt.Size(originals)} of " +
                      "originals and annotations that Shutter keeps so captures can be " +
                      "edited again. " +
                      "The originals are kept as captured, before any redaction; " +
                      "delete a capture from the library to remove its original too.";
    }

    void ShowHotkeys()
    {
        // Clearing first keeps repeated calls from stacking duplicate rows.
        _hotkeys.Children.Clear();
        foreach (var (mode, name, _) in Modes.List)
        {
            // A mode with no saved entry is shown as an empty choice.
            var choice = Cfg.Hotkeys.GetValueOrDefault(mode) ?? new HotkeyChoice();
            // With no hotkey manager, or a manager that did not refuse this mode, the row shows in
            // the accent colour with no warning.
            var refused = App.Keys?.Refused.Contains(mode) == true;
            var label = Kit.T(name, 13);
            label.Width = 190;
            var key = Kit.T(Hotkeys.Text(choice.Mods, choice.Key), 13,
                refused ? Kit.Watch : Kit.Accent, mono: true);
            key.Width = 150;
            var note = Kit.T(refused ? "Taken by Windows or another program. Choose a different one." : "",
                12, Kit.Watch);
            var change = Kit.Ghost("Change…", () =>
            {
                var picked = HotkeyDialog.Ask(System.Windows.Window.GetWindow(this), name);
                // A cancelled dialog returns null and leaves the saved shortcut as it was.
                if (picked == null) return;
                Cfg.Hotkeys[mode] = picked;
                Save();
                // Re-registering triggers the manager again, which can refresh these rows through
                // HotkeysChanged.
                App.ApplyHotkeys();
            });
            var none = Kit.Ghost("None", () =>
            {
                // "None" stores an empty choice instead of removing the entry.
                Cfg.Hotkeys[mode] = new HotkeyChoice();
                Save();
                App.ApplyHotkeys();
            });
            var row = Kit.Inline(8, label, key, change, none, note);
            row.Margin = new Thickness(0, 0, 0, 6);
            _hotkeys.Children.Add(row);
        }
    }

    void ShowPrintScreen()
    {
        _ps.IsChecked = Cfg.PrintScreen;
        // An unreadable Windows setting (null) is treated like off, so no warning is shown.
        bool? windows = WindowsHoldsPrintScreen();
        bool refused = App.Keys?.Refused.Contains("printscreen") == true;
        // Four cases. Unticked with the Windows setting on gives a warning. Unticked otherwise
        // gives empty text. Ticked but refused gives instructions. Ticked and registered confirms
        // the key.
        _psState.Text = !Cfg.PrintScreen
            ? (windows == true
                ? "The Windows setting is on at the moment, so Print Screen opens Snipping Tool."
                : "")
            : refused
                ? "Windows (or another program) is holding Print Screen, so it does not reach Shutter yet. " +
                  "Switch the Windows setting off, then untick and tick the box above."
                : "Print Screen starts a region capture.";
        // Only the refused case is drawn in the warning colour.
        _psState.Foreground = Cfg.PrintScreen && refused ? Kit.Watch : Kit.Dim;
        // An empty message collapses the line so it takes no space.
        _psState.Visibility = _psState.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Whether the Windows setting that hands Print Screen to Snipping Tool is
    /// on, or null when it cannot be read.
    /// </summary>
    public static bool? WindowsHoldsPrintScreen()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Keyboard");
            // The value must exist and be stored as an int; any other type, a missing value or a
            // missing key returns null. For example, 1 gives true and 0 gives false.
            if (key?.GetValue("PrintScreenKeyForSnippingEnabled") is int on)
                return on != 0;
        }
        catch { }
        return null;
    }

    /// <summary>Opens the Windows setting by which it can be turned off.</summary>
    public static void OpenPrintScreenSetting()
    {
        Kit.Open("ms-settings:easeofaccess-keyboard");
    }

    /// <summary>
    /// Applies a change of the Print Screen key and remembers that the choice
    /// was made. Says so plainly when Windows is still holding the key.
    /// </summary>
    public static void SetPrintScreen(bool on)
    {
        Cfg.PrintScreen = on;
        // Recorded even when switching off, so the choice counts as made either way.
        Cfg.PrintScreenAsked = true;
        Save();
        App.ApplyHotkeys();
        // This check comes after ApplyHotkeys, so it reads the refused list as it stands after
        // that call.
        if (on && App.Keys?.Refused.Contains("printscreen") == true)
            Toast.Say("Windows is holding Print Screen",
                      "Switch off \"Use the Print screen key to open screen capture\" in Windows Settings, then tick the box again.");
    }

    /// <summary>
    /// Starts Shutter in the notification area at sign-in, or stops doing so.
    /// </summary>
    static void SetAutostart(bool on)
    {
        try
        {
            // CreateSubKey opens the key, or creates it if absent, with write access.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on)
                key!.SetValue("Shutter", "\"" + Environment.ProcessPath + "\" --tray");
            else
                key!.DeleteValue("Shutter", throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.Write("Start-up setting: " + ex.Message); }
    }

    /// <summary>
    /// Turns on starting with Windows the first time Shutter runs, unless its
    /// paths were overridden. Done only once, so switching it off later sticks.
    /// </summary>
    public static void AutostartFirstRun()
    {
        // When paths are overridden, nothing is set, and the flag stays false.
        if (Cfg.AutostartSet || Paths.Overridden) return;
        // The flag is saved before the registry write, so a failed write is not retried on a later
        // run, and turning start-up off later is never undone.
        Cfg.AutostartSet = true;
        Save();
        SetAutostart(true);
    }
}

/// <summary>
/// Shows a dialog that records a key combination, to replace one of the shortcuts.
/// </summary>
public static class HotkeyDialog
{
    /// <summary>
    /// Returns the recorded combination, or null when Esc is pressed or the window is closed any
    /// other way.
    /// </summary>
    public static HotkeyChoice? Ask(Window? owner, string what)
    {
        HotkeyChoice? chosen = null;
        var shown = Kit.T("Press the keys…", 20, Kit.Accent, mono: true);
        var hint = Kit.T("Use Ctrl, Alt, Shift or the Windows key together with a letter, " +
                         "number or function key. Esc cancels.", 12.5, Kit.Dim, italic: true);
        hint.MaxWidth = 380;
        // The dialog is centred on the settings window and kept out of the taskbar.
        var dialog = new Window
        {
            Title = "Shortcut for " + what,
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        Kit.Dress(dialog);
        dialog.Content = new Border
        {
            Padding = new Thickness(26),
            Child = Kit.Stack(12, shown, hint),
        };

        dialog.PreviewKeyDown += (_, e) =>
        {
            // Marking every key handled keeps presses from reaching controls or default window
            // handling while recording.
            e.Handled = true;
            // WPF reports keys pressed with Alt as Key.System and puts the real key in SystemKey,
            // so Alt+S is read as S.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape) { dialog.DialogResult = false; return; }
            // Modifiers on their own say nothing yet
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;

            // Modifiers are read from the keyboard state at the moment the main key goes down. For
            // Ctrl+Shift+S, mods is non-zero and vk is the code for S.
            var mods = Hotkeys.Mods(Keyboard.Modifiers);
            int vk = KeyInterop.VirtualKeyFromKey(key);
            // F1 to F24 may be used alone. Any other key, such as plain A, needs a modifier, and
            // the dialog stays open with a prompt.
            bool oneKey = key is >= Key.F1 and <= Key.F24;
            if (mods == 0 && !oneKey) { shown.Text = "Add Ctrl, Alt or Shift"; return; }

            chosen = new HotkeyChoice(mods, vk);
            dialog.DialogResult = true;
        };

        // Shortcuts are unregistered while the dialog is open and restored in finally, whether it
        // is confirmed, cancelled or throws.
        App.Keys?.Clear();
        // ShowDialog is true only when a combination set DialogResult to true. Closing the window
        // by other means gives null.
        try { return dialog.ShowDialog() == true ? chosen : null; }
        finally { App.ApplyHotkeys(); }
    }
}
