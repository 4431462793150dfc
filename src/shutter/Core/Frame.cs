using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace Shutter.Core;

// The whole desktop, frozen at a moment, before the user has chosen anything.
public sealed class Frame : IDisposable
{
    public required List<Monitor> Monitors { get; init; }
    public required PixelRect Bounds { get; init; }      // The virtual desktop
    public required BitmapSource Image { get; init; }    // Pixels at (0,0) are Bounds.x/y

    public required List<WinInfo> Windows { get; init; }

    public Pointer? Pointer { get; init; }
    public string ForegroundTitle { get; init; } = "";
    public string ForegroundApp { get; init; } = "";
    public long TakenMs { get; init; } = Fmt.NowMs;

    // The screen is grabbed without the pointer; it is kept aside and drawn in
    // only where a cut asks for it. The window list can be skipped.
    public static Frame Freeze(bool withWindows = true)
    {
        List<Monitor> monitors = Screens.All();
        PixelRect bounds = Screens.Virtual(monitors);
        // The pointer is captured apart from the screen, and Grab gets null, so the stored picture
        // never contains it.
        Pointer? pointer = Shutter.Core.Pointer.Capture();
        BitmapSource image = Pix.Grab(bounds, null);
        var (title, app) = Shutter.Core.Windows.Foreground();
        return new Frame
        {
            Monitors = monitors,
            Bounds = bounds,
            Image = image,
            Pointer = pointer,
            ForegroundTitle = title,
            ForegroundApp = app,
            Windows = withWindows ? Shutter.Core.Windows.Visible(bounds) : new List<WinInfo>(),
        };
    }

    // A piece of the frame, with the pointer drawn in if asked for.
    public BitmapSource Cut(PixelRect r, bool withPointer)
    {
        // The cut is clipped to the desktop first; only a rectangle with no overlap throws.
        r = r.Intersect(Bounds);
        if (r.IsEmpty) throw new ArgumentException("That rectangle is not on any monitor.");
        // Screen coordinates become picture coordinates. With Bounds.X = -1920, screen x 0 is
        // picture column 1920.
        BitmapSource pic = Pix.Crop(Image, r.X - Bounds.X, r.Y - Bounds.Y, r.Width, r.Height);
        // The cut's (0,0) is the screen's (r.X, r.Y), which is the origin DrawOn needs.
        return withPointer && Pointer != null ? Pointer.DrawOn(pic, r.X, r.Y) : pic;
    }

    /// <summary>
    /// The frame owns the pointer's icon copy.
    /// </summary>
    public void Dispose() => Pointer?.Dispose();
}

// One capture, after all corrections, ready to show and to write.
public sealed record Shot(BitmapSource Image, string Mode, string Title, string App, PixelRect Area, long TakenMs);
