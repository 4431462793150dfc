using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Shutter.Core;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Shutter.Ui;

/// <summary>
/// What the capture buttons do. One at a time. Freeze the screen, let the user choose, crop from the frozen
/// picture, close it, hand the result on. The freeze happens before anything on screen moves, which is the whole
/// point: a screenshot of a dialog that is about to close is not a screenshot.
/// </summary>
public static class Capturer
{
    /// <summary>
    /// Set and cleared only on the path through Run, so a second shortcut press while a capture is
    /// open is ignored rather than queued.
    /// </summary>
    private static bool _busy;
    private static Overlay? _overlay;
    private static CancellationTokenSource? _cancel;

    public static event Action<Shot>? Captured;
    public static long LastOverlayMs { get; private set; } = -1;

    /// <summary>
    /// Created on first use and then reused for every capture, so its window and bitmaps are built
    /// once.
    /// </summary>
    public static Overlay Overlay => _overlay ??= new Overlay();

    /// <summary>Builds the overlay's window and bitmaps ahead of time so the first capture is as fast as every other.</summary>
    public static void Warm()
    {
        _ = Overlay;
        // The result is thrown away; the call is made only so its first, slower run happens before
        // a real capture. A failure here is logged and never stops start-up.
        try { Shutter.Core.Windows.Visible(Screens.Virtual(Screens.All()), false); }
        catch (Exception ex) { Log.Write("Warm-up: " + ex.Message); }
    }

    public static bool Busy => _busy;

    public static void CancelRunning()
    {
        // Both are null-conditional because nothing may be running; cancelling stops a countdown
        // or scroll through the token and closes an open overlay.
        _cancel?.Cancel();
        _overlay?.Cancel();
    }

    public static async Task Run(string mode, int? delaySeconds = null)
    {
        if (!App.Allowed)
        {
            Log.Write($"Capture ({mode}) refused: {Licensing.ShortLabel(Licensing.Status)}.");
            return;
        }
        // The flag is checked and set with no lock, which holds because Run starts from the UI
        // thread.
        if (_busy) return;
        _busy = true;
        _cancel = new CancellationTokenSource();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var s = App.Cfg;
        Frame? frame = null;
        try
        {
            if (mode == "delay")
            {
                // A false result means the countdown was cancelled, and the finally block still
                // clears the busy flag.
                if (!await Countdown.Run(delaySeconds ?? s.DelaySeconds, _cancel.Token)) return;
                // The overlay timing should measure from the end of the countdown, not from the
                // shortcut, or LastOverlayMs would include the delay.
                clock.Restart();
                mode = "region";   // and then it behaves exactly like Region
            }

            // Any unknown mode, and "last" with no saved four-number region, falls through to a
            // fresh region pick.
            Shot? shot = mode switch
            {
                "screen" or "all" => Whole(mode == "all"),
                "last" when s.LastRegion is { Length: 4 } b => Resume(new PixelRect(b[0], b[1], b[2], b[3])),
                "window" => await Window(),
                "scroll" => await Scrolling(),
                _ => await Region(),
            };
            if (shot != null) Deliver(shot);

            Shot Whole(bool virtualDesk)
            {
                // The virtual desk is every monitor together; "whole screen" is only the monitor the pointer is on.
                frame = Frame.Freeze(false);
                var p = Screens.Cursor();
                // Only the pointer position at cut time decides the monitor; the frozen frame
                // still holds every monitor.
                var area = virtualDesk ? frame.Bounds : Screens.At(frame.Monitors, p.X, p.Y).Bounds;
                return new Shot(frame.Cut(area, s.IncludePointer), mode, frame.ForegroundTitle, frame.ForegroundApp,
                                area, frame.TakenMs);
            }
            Shot? Resume(PixelRect area)
            {
                frame = Frame.Freeze(true);
                // The saved region may span a monitor that has since been unplugged; only the part
                // still on the desktop is kept, and nothing at all means a toast instead of an
                // empty image.
                var a = area.Intersect(frame.Bounds);
                if (a.IsEmpty)
                {
                    Toast.Say("That region is no longer on a monitor", "Choose a region again and it will be remembered.", null, null, true);
                    return null;
                }
                return Label(frame, a, "last", s.IncludePointer);
            }
            async Task<Shot?> Window()
            {
                frame = Frame.Freeze(true);
                var chosen = await Choose(frame, Overlay.Pick.Window, false, clock);
                var w = chosen?.Window;
                if (w is null) return null;
                // A top-level window with a shadow or rounded corners is taken on its own, with transparency.
                BitmapSource? withAlpha = null;
                if (w.TopLevel && (s.WindowShadow || Grabber.RoundedCorners(w.Handle)))
                    withAlpha = await Grabber.WindowWithAlpha(w.Handle, s.WindowShadow, frame.Bounds, s.IncludePointer ? frame.Pointer : null);
                // The last resort is the frozen picture, which by now is everything that was on screen at the moment
                // of the capture: never the live desktop, which may not be this window any more.
                withAlpha ??= frame.Cut(w.Bounds, s.IncludePointer);
                // The window's own title and app are used, not the foreground window's, since the
                // chosen window need not be the active one.
                return new Shot(withAlpha, "window", w.Title, w.App, w.Bounds, frame.TakenMs);
            }
            async Task<Shot?> Scrolling()
            {
                frame = Frame.Freeze(true);
                var chosen = await Choose(frame, Overlay.Pick.Region, false, clock,
                                          "Drag over the part of the page that scrolls, then press Enter   ·   Scrolling capture is best effort   ·   Esc cancels");
                if (chosen is null) return null;
                // The token is non-null here because Run created it before this local function
                // could be called, and only the finally block clears it.
                return await Scroll(frame, chosen.Rect, _cancel!.Token);
            }
            async Task<Shot?> Region()
            {
                frame = Frame.Freeze(true);
                var chosen = await Choose(frame, Overlay.Pick.Region, s.QuickRegion, clock);
                if (chosen is null) return null;
                // Stored as X, Y, Width, Height, the same order the "last" mode reads back; a
                // region is remembered only when the pick was not cancelled.
                s.LastRegion = new[] { chosen.Rect.X, chosen.Rect.Y, chosen.Rect.Width, chosen.Rect.Height };
                App.Data.SaveSettings();
                return Label(frame, chosen.Rect, "region", s.IncludePointer);
            }
        }
        catch (Exception ex)
        {
            Log.Write($"Capture ({mode}): {ex}");
            Toast.Say("The capture did not work", ex.Message, null, null, true);
        }
        finally
        {
            // The frame is disposed whatever path is taken, including an early return after a
            // cancelled countdown, when it is still null.
            frame?.Dispose();
            _cancel?.Dispose();
            _cancel = null;
            _busy = false;
        }
    }

    private static async Task<Selection?> Choose(Shutter.Core.Frame frame, Overlay.Pick pick, bool quick, System.Diagnostics.Stopwatch clock, string? hint = null)
    {
        var overlay = Overlay;
        // The handler removes itself on the first draw, so each capture logs one timing and
        // handlers do not pile up on the shared overlay.
        overlay.Drawn += Measure;
        return await overlay.Choose(frame, pick, quick, hint);

        void Measure()
        {
            overlay.Drawn -= Measure;
            LastOverlayMs = clock.ElapsedMilliseconds;
            Log.Write($"Overlay on screen {LastOverlayMs} ms after the shortcut ({frame.Bounds.Width} x {frame.Bounds.Height}, {frame.Monitors.Count} monitor(s)).");
        }
    }

    private static Shot Label(Frame frame, PixelRect area, string mode, bool pointer)
    {
        // The window under the centre of the area names the shot; with no window there, the
        // foreground window at freeze time is used.
        var win = Shutter.Core.Windows.At(frame.Windows, area.X + area.Width / 2, area.Y + area.Height / 2);
        return new Shot(frame.Cut(area, pointer), mode, win?.Title ?? frame.ForegroundTitle,
                        win?.App ?? frame.ForegroundApp, area, frame.TakenMs);
    }

    private static async Task<Shot?> Scroll(Shutter.Core.Frame fr, PixelRect area, CancellationToken cancel)
    {
        var note = new Countdown();
        try
        {
            note.Set("Scrolling…", "Keep the mouse still. Press the shortcut again to stop.");
            note.Show();
            var win = Shutter.Core.Windows.At(fr.Windows, area.X + area.Width / 2, area.Y + area.Height / 2);
            var progress = new Progress<string>(text => note.Set("Scrolling…", text));
            // Give the overlay a moment to be gone before pictures of the screen are taken.
            await Task.Delay(150, cancel);
            // Only hide the counter when doing so can actually help: its position was chosen to keep it out of the capture, so the part of the page that
            // sits at the top of the screen is where it goes. A capture that is somewhere else must keep the progress they were promised.
            if (area.Y < fr.Bounds.Y + 140) note.Hide();
            var result = await Scroller.Run(area, null, progress, cancel);
            if (result.Image is null)
            {
                // A user cancel is reported only in the log; any other problem also gets a toast.
                if (result.Problem != "cancelled")
                    Toast.Say("The scrolling capture could not be joined cleanly",
                              "Nothing was saved: " + result.Problem + ". A region capture of what is on screen always works.", null, null, true);
                Log.Write("Scrolling capture gave up: " + result.Problem);
                return null;
            }
            Log.Write($"Scrolling capture: {result.Frames} pictures joined into {result.Image.PixelWidth} x {result.Image.PixelHeight}.");
            return new Shot(result.Image, "scroll", win?.Title ?? fr.ForegroundTitle, win?.App ?? fr.ForegroundApp, area, fr.TakenMs);
        }
        catch (OperationCanceledException) { return null; }
        finally { note.Close(); }
    }

    /// <summary>Saves, copies and announces a shot that did not come from the overlay. Returns the row, or null
    /// when capturing is not allowed.</summary>
    public static CaptureRow? Deliver(Shot shot)
    {
        if (!App.Allowed) return null;
        var cfg = App.Cfg;
        // The library row is added before saving, so a failed save still leaves the shot in the
        // library and in the toast's edit action.
        var row = App.Lib.Add(shot);
        var done = new List<string>();
        string? file = null;
        if (cfg.ThenSave)
        {
            try { file = App.Lib.Save(row, shot.Image); done.Add("saved"); }
            catch (Exception ex)
            {
                Log.Write("Save after capture: " + ex.Message);
                Toast.Say("The screenshot could not be saved", cfg.Folder + ": " + ex.Message, null, null, true);
            }
        }
        if (cfg.ThenCopy && Board.Copy(shot.Image)) done.Add("copied");
        Captured?.Invoke(shot);

        if (cfg.ThenEdit) EditorWindow.OpenCapture(row);
        else Toast.Say(done.Count > 0
                           ? char.ToUpper(done[0][0]) + done[0][1..] + (done.Count > 1 ? " and " + done[1] : "")
                           : "Kept in the library",
                       file != null ? Path.GetFileName(file) + "  ·  click to edit"
                                    : $"{shot.Image.PixelWidth} × {shot.Image.PixelHeight}  ·  click to edit",
                       Pix.Thumbnail(shot.Image, 168), () => EditorWindow.OpenCapture(row));
        return row;
    }
}
