using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Shutter.Core;

namespace Shutter.Ui;

/// <summary>The clipboard.</summary>
public static class Board
{
    /// <summary>The picture types the open dialogs list.</summary>
    static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];

    /// <summary>False when another program holds the clipboard.</summary>
    public static bool Copy(BitmapSource image)
    {
        try
        {
            Clipboard.SetImage(image);
            return true;
        }
        catch (ExternalException ex)
        {
            Log.Write("Copy: " + ex.Message);
            return false;
        }
    }

    /// <summary>The picture on the clipboard as a 32-bit bitmap, or null when there is none.</summary>
    public static BitmapSource? Paste()
    {
        try { return Clipboard.ContainsImage() && Clipboard.GetImage() is { } image ? Pix.Normalise(image) : null; }
        catch (ExternalException ex)
        {
            Log.Write("Paste: " + ex.Message);
            return null;
        }
    }

    public static bool IsPicture(string file) => Pictures.Contains(Path.GetExtension(file).ToLowerInvariant());
}
