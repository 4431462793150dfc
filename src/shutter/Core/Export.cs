using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace Shutter.Core;

// A placeholder's value is cleaned after expansion, but the pattern itself is used as-is.
public static class Export
{
    public static readonly string[] Formats = ["png", "jpg", "webp"];

    private static readonly char[] Bad = Path.GetInvalidFileNameChars();

    public static string Clean(string text, int max = 60)
    {
        // Control characters can't be in a name at all, so they go first.
        var sb = new StringBuilder();
        // Invalid and control characters become spaces, and the split below collapses any run of
        // spaces into one.
        foreach (var c in text) sb.Append(Bad.Contains(c) || char.IsControl(c) ? ' ' : c);
        // Leading and trailing dots and spaces are trimmed because Windows drops them from file
        // names.
        var s = string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim('.', ' ');
        // The trim is repeated after truncation in case the cut lands just after a dot or space.
        return s.Length <= max ? s : s[..max].TrimEnd('.', ' ');
    }

    // A pattern is literal text with {name} and {name:arg} placeholders.
    public static string Name(string pattern, CaptureRow row, int counter)
    {
        var now = Fmt.Local(row.Created);
        var sb = new StringBuilder();
        for (var i = 0; i < pattern.Length; i++)
        {
            if (pattern[i] != '{') { sb.Append(pattern[i]); continue; }
            // The search finds the first '}' after this '{', so placeholders can't be nested.
            var close = pattern.IndexOf('}', i);
            // A '{' with no closing brace is copied as plain text.
            if (close < 0) { sb.Append(pattern[i]); continue; }

            var body = pattern[(i + 1)..close];
            var arg = "";
            var colon = body.IndexOf(':');
            if (colon >= 0) { arg = body[(colon + 1)..]; body = body[..colon]; }

            // The counter width comes from arg, clamped to 1..9 and defaulting to 4. For example,
            // counter 7 with "{counter}" gives "0007", and with "{counter:2}" gives "07".
            var value = body.ToLowerInvariant() switch
            {
                "date" => Format(now, arg.Length > 0 ? arg : "yyyy-MM-dd"),
                "time" => Format(now, arg.Length > 0 ? arg : "HH-mm-ss"),
                "app" => row.App,
                "mode" => Modes.Name(row.Mode),
                "title" => row.Title,
                "width" => row.Width.ToString(CultureInfo.InvariantCulture),
                "height" => row.Height.ToString(CultureInfo.InvariantCulture),
                "counter" => counter.ToString("D" + (int.TryParse(arg, out var d) ? Math.Clamp(d, 1, 9) : 4), CultureInfo.InvariantCulture),
                _ => null,
            };
            // Only the '{' is appended; the rest of the unknown placeholder is copied one
            // character at a time by later passes of the loop.
            if (value == null)
            {
                // Not a placeholder we know - keep it as typed rather than drop it.
                sb.Append(pattern[i]);
                continue;
            }
            // Each value is cleaned separately, so a long title is cut to 60 characters and can't
            // crowd out the rest of the name.
            sb.Append(Clean(value));
            // The loop's i++ then moves past the closing brace.
            i = close;
        }
        // The second clean catches invalid characters typed literally into the pattern and caps
        // the whole name at 140 characters.
        var name = Clean(sb.ToString(), 140);
        // A pattern that expands to nothing still produces a usable, timestamped name.
        return name.Length > 0 ? name : "Shutter " + Format(now, "yyyy-MM-dd HH-mm-ss");
    }

    // A bad format string throws; a pattern is user-written, so it can't be trusted.
    private static string Format(DateTime when, string format)
    {
        try { return when.ToString(format, CultureInfo.InvariantCulture); }
        catch (FormatException) { return when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    }

    /// <summary>The file's bytes: PNG, and JPEG at the quality, with WPF's encoders; WebP with SkiaSharp, lossless,
    /// so that it is as exact as PNG.</summary>
    public static byte[] Encode(BitmapSource image, string format, int quality)
    {
        if (format == "webp")
        {
            var info = new SKImageInfo(image.PixelWidth, image.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using var bitmap = new SKBitmap(info);
            var pixels = Pix.Bytes(image);
            Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
            using var data = bitmap.PeekPixels().Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossless, 100))
                ?? throw new InvalidOperationException("The picture could not be encoded as WebP.");
            return data.ToArray();
        }
        BitmapEncoder encoder = format is "jpg" or "jpeg"
            ? new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) }
            : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    // Never overwrite an export: a second capture with the same name gets a " (2)".
    public static string FreePath(string folder, string name, string ext)
    {
        var path = Path.Combine(folder, name + "." + ext);
        // Numbering starts at 2, so the first duplicate of "shot.png" becomes "shot (2).png", then
        // "shot (3).png".
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{name} ({n}).{ext}");
        return path;
    }
}
