using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace Shutter.Core;

public sealed record WinInfo(nint Handle, PixelRect Bounds, string Title, string App, bool TopLevel)
{
    // Windows stacked on top of each other (a button over its bar, a tab title
    // over a toolbar), with the biggest first.
    public List<WinInfo> ControlsAt(int x, int y)
    {
        var found = new List<WinInfo>();
        Native.EnumChildWindows(Handle, (child, _) =>
        {
            if (!Native.IsWindowVisible(child) || !Native.GetWindowRect(child, out var r)) return true;
            PixelRect b = r.ToPixelRect().Intersect(Bounds);
            // Bigger than a glyph, and not the size of the whole thing.
            if (b.Width >= 8 && b.Height >= 8 && b.Contains(x, y) && b.Area < Bounds.Area * 0.97)
                found.Add(new WinInfo(child, b, Title, App, false));
            return true;
        }, 0);
        // Controls sharing the same rectangle count once.
        var order = new List<WinInfo>();
        // DistinctBy keeps the first control found for each rectangle.
        order.AddRange(found.DistinctBy(f => f.Bounds).OrderByDescending(f => f.Bounds.Area));
        return order;
    }
}

public static class Windows
{
    // Whether our own windows are listed too.
    public static bool IncludeOwn { get; set; }

    static readonly int OurPid = Environment.ProcessId;

    /// <summary>
    /// Keyed by pid, with the TickCount64 time the name was read.
    /// </summary>
    static readonly Dictionary<uint, (string Name, long At)> Names = new();

    // Top-most first. What the pointer is over, what "Window" grabs.
    public static List<WinInfo> Visible(PixelRect screen, bool includeOurs = false)
    {
        var found = new List<WinInfo>();
        var names = new Dictionary<uint, string>();
        Native.EnumWindows((hwnd, _) =>
        {
            if (!Native.IsWindowVisible(hwnd) || Native.IsIconic(hwnd)) return true;
            // Cloaked windows count as visible but are not on the screen.
            if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            Native.GetWindowThreadProcessId(hwnd, out uint pid);
            // Either the argument or the property lets our own windows through.
            if (pid == OurPid && !includeOurs && !IncludeOwn) return true;
            // Only the on-desktop part of the frame counts; slivers under 4 pixels are skipped.
            PixelRect bounds = Native.FrameBounds(hwnd).Intersect(screen);
            if (bounds.Width < 4 || bounds.Height < 4) return true;
            var cls = Native.ClassName(hwnd);
            // The desktop is a window, but not one we can grab.
            if (cls is "Progman" or "WorkerW") return true;
            // Click-through overlays (layered and transparent) lie over everything
            // without being what the pointer is over.
            long ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE);
            if ((ex & Native.WS_EX_TRANSPARENT) != 0 && (ex & Native.WS_EX_LAYERED) != 0) return true;
            // Each pid is asked once per enumeration, even when it owns many windows.
            if (!names.TryGetValue(pid, out var app)) names[pid] = app = AppName(pid);
            found.Add(new WinInfo(hwnd, bounds, Native.WindowText(hwnd), app, true));
            return true;
        }, 0);
        return found;
    }

    // The uppermost window under a point.
    public static WinInfo? At(IReadOnlyList<WinInfo> windows, int x, int y)
        => windows.FirstOrDefault(w => w.Bounds.Contains(x, y));

    public static (string Title, string App) Foreground()
    {
        nint h = Native.GetForegroundWindow();
        if (h == 0) return ("", "");
        Native.GetWindowThreadProcessId(h, out uint pid);
        // Don't put our own name on every screenshot taken while the dialog is up.
        if (pid == OurPid) return ("", "");
        return (Native.WindowText(h), AppName(pid));
    }

    // What someone would call the program behind a process, kept for five
    // minutes instead of opening the executable's properties every capture.
    public static string AppName(uint pid)
    {
        long now = Environment.TickCount64;
        // The lock is not held while ReadAppName runs, so a slow process query blocks no one. Two
        // threads may read the same pid, and the last write wins.
        lock (Names)
            if (Names.TryGetValue(pid, out var hit) && now - hit.At < 5 * 60_000) return hit.Name;

        string name = ReadAppName(pid);
        lock (Names)
        {
            // Pids wrap in a long session; don't let the memory of every pid
            // it has ever handed out pile up.
            if (Names.Count > 400)
                Names.Clear();
            Names[pid] = (name, now);
        }
        return name;
    }

    static string ReadAppName(uint pid)
    {
        try
        {
            using Process p = Process.GetProcessById((int)pid);
            try
            {
                // FileDescription is the program's own name for itself, which is
                // what a filename wants.
                string? desc = p.MainModule?.FileVersionInfo.FileDescription;
                if (!string.IsNullOrEmpty(desc)) return desc.Trim();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
            // Falls back to the process name when the module can't be read or has no description.
            return p.ProcessName;
        }
        catch { return ""; }      // Gone
    }
}
