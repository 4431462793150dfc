/*
 * Makes the redaction pixels for pixelate and blur shapes. Both read a rectangle out of a
 * whole-image 4-byte-per-pixel array whose row length is width pixels. Both return a new array
 * just the size of that rectangle with every alpha byte set to 255. Blur runs six sliding-window
 * passes, alternating between two buffers.
 */
using System.Windows;

namespace Shutter.Core;

/// <summary>Pixelate and blur for redaction. Blur is three box passes
/// in each direction.</summary>
public static class Effects
{
    /// <summary>
    /// Walks the box in block-sized tiles and paints each tile with the average of its first three
    /// channels. Tiles on the right and bottom edges shrink, so a 10-pixel-wide box with block 4
    /// gets columns 4, 4 and 2 wide. block must be at least 1 so that n is never zero.
    /// </summary>
    public static byte[] Pixelate(byte[] source, int width, Int32Rect box, int block)
    {
        var output = new byte[box.Width * box.Height * 4];
        for (int y = 0; y < box.Height; y += block)
        {
            for (int x = 0; x < box.Width; x += block)
            {
                int w = Math.Min(block, box.Width - x);
                int h = Math.Min(block, box.Height - y);
                long r = 0, g = 0, b = 0;
                for (int yy = 0; yy < h; yy++)
                {
                    for (int xx = 0; xx < w; xx++)
                    {
                        // Index into the full source image, offset by the box origin, while o
                        // below indexes the box-sized output.
                        int p = ((box.Y + y + yy) * width + box.X + x + xx) * 4;
                        r += source[p]; g += source[p + 1]; b += source[p + 2];
                    }
                }
                int n = w * h;
                byte rr = (byte)(r / n), gg = (byte)(g / n), bb = (byte)(b / n);
                for (int yy = 0; yy < h; yy++)
                {
                    for (int xx = 0; xx < w; xx++)
                    {
                        int o = ((y + yy) * box.Width + x + xx) * 4;
                        output[o] = rr; output[o + 1] = gg; output[o + 2] = bb; output[o + 3] = 255;
                    }
                }
            }
        }
        return output;
    }

    public static byte[] Blur(byte[] source, int width, Int32Rect box, int radius)
    {
        int w = box.Width, h = box.Height;
        var buffer = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            // Copies the box out one row at a time, so each pass works only on box-sized buffers.
            Buffer.BlockCopy(source, ((box.Y + y) * width + box.X) * 4, buffer, y * w * 4, w * 4);
        }
        var scratch = new byte[buffer.Length];
        for (int pass = 0; pass < 3; pass++)
        {
            Box(buffer, scratch, w, h, radius, horizontal: true);
            Box(scratch, buffer, w, h, radius, horizontal: false);
        }
        for (int i = 3; i < buffer.Length; i += 4) { buffer[i] = 255; }
        return buffer;
    }

    /// <summary>
    /// Running-sum box filter along rows or columns. Reads outside the line repeat the edge pixel
    /// through Clamp. With radius 2, the first sum covers indices 0,0,0,1,2 and every output is sum
    /// / 5. Alpha is not written here.
    /// </summary>
    private static void Box(byte[] from, byte[] to, int w, int h, int radius, bool horizontal)
    {
        int length = horizontal ? h : w;
        int span = horizontal ? w : h;
        int stride = horizontal ? 4 : w * 4;
        for (int line = 0; line < length; line++)
        {
            int origin = horizontal ? line * w * 4 : line * 4;
            for (int channel = 0; channel < 3; channel++)
            {
                long sum = 0;
                for (int i = -radius; i <= radius; i++)
                {
                    sum += from[origin + Math.Clamp(i, 0, span - 1) * stride + channel];
                }
                for (int i = 0; i < span; i++)
                {
                    to[origin + i * stride + channel] = (byte)(sum / (2 * radius + 1));
                    sum += from[origin + Math.Clamp(i + radius + 1, 0, span - 1) * stride + channel]
                        - from[origin + Math.Clamp(i - radius, 0, span - 1) * stride + channel];
                }
            }
        }
    }
}
