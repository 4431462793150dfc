using System.Runtime.InteropServices;

namespace Shutter.Core;

/// <summary>One monitor: its bounds in physical pixels and its DPI scale (1.0 at 96 dpi).</summary>
public sealed record Monitor(PixelRect Bounds, double Scale);

/// <summary>The monitors, the virtual desktop they make up, and the pointer on it, all in physical pixels.</summary>
public static class Screens
{
    public static List<Monitor> All()
    {
        var found = new List<Monitor>();
        Native.EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref Native.RECT _, nint _) =>
        {
            var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
            if (!Native.GetMonitorInfo(monitor, ref info)) return true;
            // Effective DPI (type 0) is what Windows scales the monitor's content by.
            double scale = Native.GetDpiForMonitor(monitor, 0, out uint dpi, out _) == 0 && dpi > 0 ? dpi / 96.0 : 1.0;
            found.Add(new Monitor(info.rcMonitor.ToPixelRect(), scale));
            return true;
        }, 0);
        return found;
    }

    /// <summary>The virtual desktop: the union of the monitors' bounds.</summary>
    public static PixelRect Virtual(IReadOnlyList<Monitor> monitors)
    {
        if (monitors.Count == 0) return default;
        int left = monitors.Min(m => m.Bounds.X), top = monitors.Min(m => m.Bounds.Y);
        int right = monitors.Max(m => m.Bounds.Right), bottom = monitors.Max(m => m.Bounds.Bottom);
        return PixelRect.FromEdges(left, top, right, bottom);
    }

    /// <summary>The monitor that holds the point, else the nearest one.</summary>
    public static Monitor At(IReadOnlyList<Monitor> monitors, int x, int y) =>
        monitors.FirstOrDefault(m => m.Bounds.Contains(x, y)) ?? monitors.MinBy(m => Distance(m.Bounds, x, y))!;

    private static long Distance(PixelRect r, int x, int y)
    {
        long dx = x < r.X ? r.X - x : x >= r.Right ? x - r.Right + 1 : 0;
        long dy = y < r.Y ? r.Y - y : y >= r.Bottom ? y - r.Bottom + 1 : 0;
        return dx * dx + dy * dy;
    }

    /// <summary>The pointer's position in physical pixels.</summary>
    public static Native.POINT Cursor() => Native.GetCursorPos(out var p) ? p : default;
}

/// <summary>What the overlay hands back: the picked rectangle and, in window mode, the window.</summary>
public sealed record Selection(PixelRect Rect, WinInfo? Window);
