using System;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;
using System.Windows.Media.Imaging;

namespace Shutter.Core;
// BitBlt the screen into our own bitmap, and hand that to WPF as a
// BitmapSource.
public static class Pix
{
    // One picture of the screen; the pointer is drawn in only when one is given.
    public static BitmapSource Grab(PixelRect r, Pointer? pointer = null)
    {
        if (r.IsEmpty) throw new ArgumentException("Nothing to capture: the rectangle is empty.");

        var bi = new Native.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
            biWidth = r.Width,
            biHeight = -r.Height,     // Top-down: row 0 is the top of the screen
            biPlanes = 1,
            biBitCount = 32,
        };

        nint screen = Native.GetDC(0);
        nint dc = Native.CreateCompatibleDC(screen);
        nint bmp = Native.CreateDIBSection(screen, ref bi, 0, out nint bits, 0, 0);
        // When creation fails, only the two DCs exist to free, and this throw happens before the
        // try.
        if (bmp == 0)
        {
            Native.DeleteDC(dc);
            Native.ReleaseDC(0, screen);
            throw new InvalidOperationException("Windows could not make a bitmap of that size.");
        }
        nint old = Native.SelectObject(dc, bmp);
        try
        {
            // CAPTUREBLT brings in layered windows too.
            if (!Native.BitBlt(dc, 0, 0, r.Width, r.Height, screen, r.X, r.Y,
                               Native.SRCCOPY | Native.CAPTUREBLT))
                throw new InvalidOperationException("Windows refused to copy the screen (it may be locked or showing a protected window).");

            pointer?.DrawOn(dc, r.X, r.Y);

            // GDI may batch drawing, so it is flushed before the DIB memory is read.
            Native.GdiFlush();
            // Rows of a 32-bit DIB are width*4 bytes with no padding, so the bits are one
            // contiguous block.
            var raw = new byte[r.Width * 4 * r.Height];
            Marshal.Copy(bits, raw, 0, raw.Length);
            for (int i = 3; i < raw.Length; i += 4) raw[i] = 255;     // GDI leaves alpha undefined; the screen is opaque
            return From(raw, r.Width, r.Height);
        }
        finally
        {
            // The old bitmap is put back first, because a bitmap still selected into a DC can't be
            // deleted.
            Native.SelectObject(dc, old);
            Native.DeleteObject(bmp);
            Native.DeleteDC(dc);
            Native.ReleaseDC(0, screen);
        }
    }

    public static BitmapSource From(byte[] bgra, int width, int height)
    {
        var bmp = BitmapSource.Create(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, bgra, width * 4);
        bmp.Freeze();     // which lets other threads touch it to write the file
        return bmp;
    }

    public static byte[] Bytes(BitmapSource source)
    {
        if (source.Format != System.Windows.Media.PixelFormats.Bgra32)
            source = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var buf = new byte[source.PixelWidth * 4 * source.PixelHeight];
        source.CopyPixels(buf, source.PixelWidth * 4, 0);
        return buf;
    }

    public static BitmapSource Crop(BitmapSource source, int x, int y, int w, int h)
    {
        var buf = new byte[w * 4 * h];
        if (source.Format != System.Windows.Media.PixelFormats.Bgra32)
            source = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // The rectangle must lie inside the source, or CopyPixels throws; Frame.Cut clips it
        // beforehand.
        source.CopyPixels(new System.Windows.Int32Rect(x, y, w, h), buf, w * 4, 0);
        return From(buf, w, h);
    }

    // Redraw into a fresh 32-bit surface, so an indexed-colour file
    // reads as a picture rather than as a palette lookup.
    public static BitmapSource Normalise(BitmapSource source)
        => From(Bytes(source), source.PixelWidth, source.PixelHeight);

    // Any picture Windows can decode, as a 32-bit bitmap; what it can't,
    // SkiaSharp tries.
    public static BitmapSource Load(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            // OnLoad decodes every pixel before the stream is disposed at the end of this block.
            return Normalise(BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0]);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or COMException)
        {
            // Formats without an installed Windows decoder.
            using var sk = SKBitmap.Decode(file) ?? throw new NotSupportedException("That file is not a picture Shutter can read.", ex);
            // Bgra8888 matches WPF's Bgra32 byte order.
            using var side = sk.Copy(SKColorType.Bgra8888);
            // Asking for unpremultiplied alpha makes ReadPixels convert, which matches Bgra32's
            // straight alpha.
            var info = new SKImageInfo(side.Width, side.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            var bytes = new byte[info.BytesSize];
            // The array is pinned so the GC can't move it while native code writes into it.
            var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try { side.PeekPixels().ReadPixels(info, pin.AddrOfPinnedObject(), info.RowBytes); }
            finally { pin.Free(); }
            return From(bytes, side.Width, side.Height);
        }
    }

    // As large as the source, shrunk - never enlarged - to fit in our box.
    public static BitmapSource Thumbnail(BitmapSource source, int box)
    {
        // With a 4000x2000 source and a box of 200, s = 0.05 and the result is 200x100. A 100x50
        // source keeps s = 1.
        double s = Math.Min(1.0, Math.Min((double)box / source.PixelWidth, (double)box / source.PixelHeight));
        var thumb = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(s, s));
        // Frozen so it can be handed to other threads, like the pictures From makes.
        thumb.Freeze();
        return thumb;
    }
}
