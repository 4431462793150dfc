/*
 * Builds the start page: a grid of capture-mode tiles, a Print Screen prompt, buttons that open a
 * file or the clipboard picture in the editor, and a strip of recent captures. The constructor
 * lays out the fixed sections once. Render refills the tiles and thumbnails from current settings
 * and library data each time the page is shown, and again when the library or hotkeys change while
 * it is visible. Clicking a tile starts that capture, and clicking a thumbnail opens that capture
 * in the editor.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Shutter.Core;

namespace Shutter.Ui;

/// <summary>The start page: every capture mode is one click away and its shortcut is listed.</summary>
public sealed class CapturePage : PageBase
{
    public override string Title => "Capture";

    readonly WrapPanel _modes = new();
    readonly WrapPanel _recent = new();
    readonly TextBlock _recentNote = Kit.T("Nothing captured yet. Press a shortcut or click one of the buttons above.", 12.5, Kit.Faint, false, false);
    /// <summary>
    /// Kept as a field so Render can collapse the prompt once the user has answered it.
    /// </summary>
    readonly Border _printScreen;

    public CapturePage()
    {
        var open = Kit.Ghost("Open a picture…", () =>
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files|*.*",
            };
            if (dlg.ShowDialog() == true) EditorWindow.OpenFile(dlg.FileName);
        });
        var paste = Kit.Ghost("Edit what is on the clipboard", () =>
        {
            var picture = Board.Paste();
            if (picture is not null) EditorWindow.OpenImage(picture, "Pasted picture");
            else Toast.Say("There is no picture on the clipboard");
        });
        // Turns the key on through the settings page, then re-renders; Render hides the prompt
        // once PrintScreen is true.
        var enable = Kit.Btn("Use Print Screen for region capture", () => { SettingsPage.SetPrintScreen(true); Render(); });
        // Declining only records that the question was asked and saves settings, so the prompt
        // stays hidden on later visits.
        var skip = Kit.Ghost("No thanks", () => { App.Cfg.PrintScreenAsked = true; App.Data.SaveSettings(); Render(); });
        var setting = Kit.Ghost("Open the Windows setting", SettingsPage.OpenPrintScreenSetting);
        _printScreen = Kit.Titled("Print Screen key", Kit.Stack(10,
            Kit.T("Shutter can start a region capture when you press Print Screen. Windows has its own setting, \"Use " +
                  "the Print screen key to open screen capture\" (Settings → Accessibility → Keyboard), which hands " +
                  "that key to Snipping Tool. While it is on, Windows keeps the key and Shutter cannot have it. " +
                  "Shutter never changes that Windows setting: switch it off yourself if you want Print Screen to come " +
                  "here.", 12.5, Kit.Dim, false, true),
            Kit.Inline(8, enable, setting, skip)));

        Content = Kit.Stack(14,
            Kit.Titled("Take a capture", Kit.Stack(12, _modes,
                Kit.T("The picture is frozen the moment you press the shortcut, so menus and tooltips stay in it. Esc " +
                      "cancels.", 12, Kit.Faint, false, true))),
            _printScreen,
            Kit.Titled("Edit a picture you already have", Kit.Inline(8, open, paste)),
            Kit.Titled("Latest captures", Kit.Stack(6, _recent, _recentNote)));

        // Library changes are posted through the Dispatcher so Render runs on the page's thread.
        // Both handlers skip work while the page is hidden, because Shown renders again on the
        // next visit.
        App.Lib.Changed += () => Dispatcher.BeginInvoke(() => { if (IsVisible) Render(); });
        App.HotkeysChanged += () => { if (IsVisible) Render(); };
    }

    public override void Shown() => Render();

    void Render()
    {
        var c = App.Cfg;
        // The prompt is visible only while the user has neither answered it nor switched Print
        // Screen on.
        _printScreen.Visibility = c.PrintScreenAsked || c.PrintScreen ? Visibility.Collapsed : Visibility.Visible;

        // Tiles are rebuilt from scratch so that shortcut text, conflicts and the delay seconds
        // always reflect the current settings.
        _modes.Children.Clear();
        foreach (var (key, name, desc) in Modes.List)
        {
            var choice = c.Hotkeys.GetValueOrDefault(key);
            var refused = App.Keys?.Refused.Contains(key) == true;
            // A missing entry or Key 0 shows "No shortcut". A key in App.Keys.Refused gets a note
            // appended here, and its line is drawn in the Watch colour below.
            var text = choice is null || choice.Key == 0
                ? "No shortcut"
                : Hotkeys.Text(choice.Mods, choice.Key) + (refused ? " (taken by another program)" : "");
            // When Print Screen is enabled, the region tile also lists Print Screen, marked as
            // held if the "printscreen" key was refused.
            if (key == "region" && c.PrintScreen)
            {
                text += App.Keys?.Refused.Contains("printscreen") == true
                    ? "  ·  Print Screen (held by Windows)" : "  ·  Print Screen";
            }

            var button = new Border
            {
                Width = 232, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(14, 12, 14, 12),
                CornerRadius = new CornerRadius(9), Cursor = System.Windows.Input.Cursors.Hand,
                Background = Kit.Panel2, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
                Child = Kit.Stack(3,
                    Kit.T(name + (key == "delay" ? $" ({c.DelaySeconds} s)" : ""), 14, null, true, false),
                    Kit.T(desc, 12, Kit.Dim, false, true),
                    Kit.T(text, 11.5, refused ? Kit.Watch : Kit.Accent, false, false)),
            };
            button.MouseEnter += (_, _) => button.BorderBrush = Kit.Accent;
            button.MouseLeave += (_, _) => button.BorderBrush = Kit.Line;
            button.MouseLeftButtonUp += (_, _) => App.StartCapture(key, silent: true);
            _modes.Children.Add(button);
        }

        _recent.Children.Clear();
        // Gets library rows in "newest" order for the recent strip.
        var latest = App.Data.Find(new LibraryQuery("", "", "", false, 0, 0, "newest", 6));
        // The hint text replaces the strip only when the query returns no rows.
        _recentNote.Visibility = latest.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var row in latest)
        {
            var thumb = LibraryPage.Thumb(row, 150, 96);
            thumb.Margin = new Thickness(0, 0, 10, 4);
            thumb.Cursor = System.Windows.Input.Cursors.Hand;
            // Uses the mode's name when a capture has an empty title.
            thumb.ToolTip = (row.Title.Length > 0 ? row.Title : Modes.Name(row.Mode)) + "\n" + Fmt.When(row.Created) + "  ·  click to edit";
            thumb.MouseLeftButtonUp += (_, _) => EditorWindow.OpenCapture(row);
            _recent.Children.Add(thumb);
        }
    }
}
