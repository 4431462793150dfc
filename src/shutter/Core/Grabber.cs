using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Shutter.Core;

/// <summary>Window captures. A window is taken off the screen as it is shown there, cut at its bounds and, with the
/// shadow on, at the reach of its shadow.</summary>
public static class Grabber
{
    private const int DWMWCP_DONOTROUND = 1;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int SWP_NOACTIVATE = 0x0010;

    public static bool RoundedCorners(nint hwnd)
    {
        // Windows 11 rounds top level windows unless a window opts out. Maximised windows are reported as square.
        if (Environment.OSVersion.Version.Build < 22000 || Native.IsZoomed(hwnd))
        {
            return false;
        }
        // A failed attribute read counts as rounded, so only a window that reports the opt-out
        // value is treated as square.
        return Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_WINDOW_CORNER_PREFERENCE, out int corner, 4) != 0
               || corner != DWMWCP_DONOTROUND;
    }

    /// <summary>The window captured transparent. The screen is photographed behind the window over a pure white
    /// window and then over a black one; where the two shots agree the pixel was the window's own and opaque, and
    /// where they differ the difference gives the alpha and the shot over black the colour.</summary>
    public static async Task<BitmapSource> WindowWithAlpha(nint hwnd, bool shadow, PixelRect screen, Pointer pointer)
    {
        if (!Native.IsWindow(hwnd) || Native.IsIconic(hwnd))
        {
            return null;
        }
        PixelRect frame = Native.FrameBounds(hwnd);
        // The scale of the screen under the frame's centre sizes the pad and the corner squares,
        // so both grow with the display's DPI.
        double dpi = Screens.At(Screens.All(), frame.X + frame.Width / 2, frame.Y + frame.Height / 2).Scale;
        // The pad carries the shadow's reach, so the glow fades inside the capture instead of ending in a hard edge.
        int pad = shadow ? (int)Math.Ceiling(40 * dpi) : 0;
        // The size of the corner squares that are worked out from the two shots rather than taken as opaque.
        int corner = (int)Math.Ceiling(14 * dpi);
        // Cut to the screen passed in, so the capture never reaches past it; a window wholly off
        // that screen gives null.
        PixelRect area = frame.Inflate(pad).Intersect(screen);
        if (area.IsEmpty)
        {
            return null;
        }

        // Made at a far off-screen spot and tiny, so the first Show does not flash over the
        // desktop before it is moved under the window.
        Window backing = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Background = Brushes.White,
            Left = -32000,
            Top = -32000,
            Width = 10,
            Height = 10,
            Title = "Shutter backing",
        };

        try
        {
            IntPtr skin = new WindowInteropHelper(backing).EnsureHandle();
            // A tool window that never activates, so the backing does not take the focus from the captured window.
            Native.SetWindowLongPtr(skin, Native.GWL_EXSTYLE,
                Native.GetWindowLongPtr(skin, Native.GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            // The window is raised first and the backing slid in right beneath it.
            Native.SetForegroundWindow(hwnd);
            backing.Show();
            // The backing reaches past the capture area on every side, so no edge of the area sees
            // what lies under the backing.
            PixelRect skinned = area.Inflate(8);
            // Placing the backing after hwnd in the Z order puts it directly beneath the window
            // without raising it above.
            Native.SetWindowPos(skin, hwnd, skinned.X, skinned.Y, skinned.Width, skinned.Height, SWP_NOACTIVATE);
            await Settle();

            if (!Native.IsWindow(hwnd))
            {
                return null;
            }
            // Re-read: the window may have moved since the first measure.
            frame = Native.FrameBounds(hwnd);

            // Both shots read the same area, so each byte offset names the same screen pixel in
            // both arrays.
            byte[] overWhite = Pix.Bytes(Pix.Grab(area, pointer));
            backing.Background = Brushes.Black;
            await Settle();
            byte[] overBlack = Pix.Bytes(Pix.Grab(area, pointer));

            int outW = area.Width;
            int outH = area.Height;
            byte[] shot = new byte[overWhite.Length];
            // Opaque inside the window's frame, whatever the two backgrounds said. Only the corner squares, where the
            // rounding lets the backing show, and the pad around the frame are worked out from the two shots.
            PixelRect clip = frame.Intersect(area).Offset(-area.X, -area.Y);
            long showing = 0;
            for (int y = 0; y < outH; y++)
            {
                bool yIn = y >= clip.Y && y < clip.Bottom;
                // Rows in the top or bottom corner band, measured from the clipped frame, not the
                // whole window.
                bool yCorner = y < clip.Y + corner || y >= clip.Bottom - corner;
                for (int x = 0; x < outW; x++)
                {
                    int on = (y * outW + x) * 4;
                    bool xIn = yIn && x >= clip.X && x < clip.Right;
                    bool xCorner = yCorner && (x < clip.X + corner || x >= clip.Right - corner);
                    if (xIn && !xCorner)
                    {
                        // The colour of the shot over white as it stands, fully opaque.
                        shot[on] = overWhite[on];
                        shot[on + 1] = overWhite[on + 1];
                        shot[on + 2] = overWhite[on + 2];
                        shot[on + 3] = 255;
                        continue;
                    }
                    // Over white and over black a pixel differs by (1 - alpha) * 255, so the widest channel difference
                    // gives the alpha, and the shot over black is the colour already multiplied by it.
                    int worst = Math.Max(overWhite[on] - overBlack[on],
                        Math.Max(overWhite[on + 1] - overBlack[on + 1],
                            overWhite[on + 2] - overBlack[on + 2]));
                    // Example: white 255 and black 55 on the widest channel differ by 200, so
                    // alpha is 55; equal shots give 255, a bare backing 0.
                    int alpha = 255 - Math.Clamp(worst, 0, 255);
                    // Without a shadow nothing outside the frame is kept.
                    if (!shadow && !xIn)
                    {
                        // Also covers the pad when the shadow is off, so nothing outside the frame
                        // survives the cut below.
                        alpha = 0;
                    }
                    shot[on + 3] = (byte)alpha;
                    if (alpha < 255)
                    {
                        showing++;
                    }
                    for (int c = 0; c < 3; c++)
                    {
                        // Un-premultiplies: a black-shot value of 30 at alpha 60 gives 30 * 255 /
                        // 60 = 127. Zero alpha is written as black to avoid dividing by zero.
                        shot[on + c] = alpha == 0 ? (byte)0 : (byte)Math.Min(255, (overBlack[on + c] * 255) / alpha);
                    }
                }
            }

            // Only judged when the pad actually left room beyond the frame; a frame filling the
            // whole area can be fully opaque and still be good.
            if (shadow && showing == 0 && area.Area > frame.Intersect(area).Area)
            {
                // Nothing came out translucent though there was padding left to show a shadow in: the backing did not
                // get behind the window, so the shots are not of it.
                return null;
            }

            BitmapSource result = Pix.From(shot, outW, outH);
            // With the shadow on, the fully transparent border is trimmed away; with it off, the picture is cut to
            // the window's frame.
            return shadow ? TrimTransparent(result) : clip.Width == outW && clip.Height == outH ? result
                : Pix.Crop(result, clip.X, clip.Y, clip.Width, clip.Height);
        }
        catch (Exception e)
        {
            // Any failure gives null rather than a throw, and the finally still closes the
            // backing.
            Log.Write("Window capture with transparency: " + e.Message);
            return null;
        }
        finally
        {
            // Runs on every path, including the early returns, so the backing never stays on
            // screen.
            backing.Close();
        }
    }

    /// <summary>The dispatcher left to go idle and a composition flush either side of a short wait, so the backing is
    /// on screen in its current colour before the next shot.</summary>
    private static async Task Settle()
    {
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Native.DwmFlush();
        // The wait gives the compositor time to present the new colour; the flushes before and
        // after it keep the shot from catching the previous frame.
        await Task.Delay(90);
        Native.DwmFlush();
    }

    /// <summary>The capture with any fully transparent border left by the cut around the window trimmed away, so the
    /// saved picture is the window and its shadow and nothing else.</summary>
    public static BitmapSource TrimTransparent(BitmapSource picture)
    {
        byte[] px = Pix.Bytes(picture);
        int w = picture.PixelWidth;
        int h = picture.PixelHeight;
        int left = w;
        int top = h;
        int right = -1;
        int bottom = -1;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Only the alpha byte decides; any pixel with alpha above zero widens the kept
                // box.
                if (px[(y * w + x) * 4 + 3] == 0)
                {
                    continue;
                }
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }
        // Nothing visible at all: the picture is kept as it is.
        if (right < left)
        {
            return picture;
        }
        // Already tight on all four sides, so the picture is returned without a copy.
        if (left == 0 && top == 0 && right == w - 1 && bottom == h - 1)
        {
            return picture;
        }
        // Bounds are inclusive, hence the +1: visible pixels at x 3 to 7 give a width of 5.
        return Pix.Crop(picture, left, top, right - left + 1, bottom - top + 1);
    }
}
