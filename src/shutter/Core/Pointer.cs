using System;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace Shutter.Core;

// The mouse pointer at the moment the screen was frozen, kept apart from the
// picture so that it can be drawn in or left out later.
public sealed class Pointer : IDisposable
{
    const int CURSOR_SHOWING = 1;
    const int DI_NORMAL = 3;

    nint _icon;
    readonly int _x;
    readonly int _y;

    Pointer(nint icon, int x, int y)
    {
        _icon = icon;
        _x = x;
        _y = y;
    }

    // Screen position of the icon's top-left corner (not of its hotspot).
    public int Left => _x;
    public int Top => _y;

    // Null when there is no pointer showing.
    public static Pointer? Capture()
    {
        var info = new Native.CURSORINFO { cbSize = Marshal.SizeOf<Native.CURSORINFO>() };
        // cbSize must be set before the call or GetCursorInfo fails. A hidden pointer, a failed
        // call or a zero handle all give null.
        if (!Native.GetCursorInfo(ref info) || (info.flags & CURSOR_SHOWING) == 0 || info.hCursor == 0) return null;

        // Our own copy: the system's cursor handle can change under us.
        nint icon = Native.CopyIcon(info.hCursor);
        if (icon == 0) return null;

        int hotX = 0, hotY = 0;
        // GetIconInfo hands back two new bitmaps that the caller owns, so they are deleted here or
        // they leak on every capture. The hotspot is subtracted to turn the tip position into the
        // icon's corner: tip (500,300) with hotspot (10,10) puts the corner at (490,290).
        if (Native.GetIconInfo(icon, out Native.ICONINFO ii))
        {
            hotX = ii.xHotspot;
            hotY = ii.yHotspot;
            if (ii.hbmMask != 0) Native.DeleteObject(ii.hbmMask);
            if (ii.hbmColor != 0) Native.DeleteObject(ii.hbmColor);
        }
        return new Pointer(icon, info.ptScreenPos.X - hotX, info.ptScreenPos.Y - hotY);
    }

    // Onto a device context whose (0,0) is the screen's (originX, originY).
    public void DrawOn(nint dc, int originX, int originY)
    {
        if (_icon != 0)
            Native.DrawIconEx(dc, _x - originX, _y - originY, _icon, 0, 0, 0, 0, DI_NORMAL);
    }

    // A copy of the picture with the pointer drawn in.
    public BitmapSource DrawOn(BitmapSource picture, int originX, int originY)
    {
        int width = picture.PixelWidth;
        int height = picture.PixelHeight;

        var bi = new Native.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = -height,     // Top-down
            biPlanes = 1,
            biBitCount = 32,
        };

        nint screen = Native.GetDC(0);
        nint dc = Native.CreateCompatibleDC(screen);
        nint bmp = Native.CreateDIBSection(screen, ref bi, 0, out nint bits, 0, 0);
        nint old = Native.SelectObject(dc, bmp);
        try
        {
            // The alpha bytes are saved before GDI draws, because DrawIconEx can overwrite the
            // alpha channel.
            byte[] before = Pix.Bytes(picture);
            var alpha = new byte[width * height];
            for (int i = 0; i < alpha.Length; i++) alpha[i] = before[i * 4 + 3];

            Marshal.Copy(before, 0, bits, before.Length);
            DrawOn(dc, originX, originY);
            Native.GdiFlush();

            var after = new byte[before.Length];
            Marshal.Copy(bits, after, 0, after.Length);

            // The pointer changes only what it covers; everywhere else the
            // picture keeps its own transparency.
            for (int i = 0; i < alpha.Length; i++)
            {
                int p = i * 4;
                // Only blue, green and red are compared, since alpha is reset below anyway.
                bool changed = after[p] != before[p] || after[p + 1] != before[p + 1] || after[p + 2] != before[p + 2];
                after[p + 3] = changed ? (byte)255 : alpha[i];
            }
            return Pix.From(after, width, height);
        }
        finally
        {
            Native.SelectObject(dc, old);
            Native.DeleteObject(bmp);
            Native.DeleteDC(dc);
            Native.ReleaseDC(0, screen);
        }
    }

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose, or a later DrawOn, do nothing.
        if (_icon != 0) Native.DestroyIcon(_icon);
        _icon = 0;
    }
}
