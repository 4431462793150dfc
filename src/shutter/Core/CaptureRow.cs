using System.IO;

namespace Shutter.Core;

/// <summary>One capture in the history, with where its files live.</summary>
public sealed class CaptureRow
{
    public long Id { get; set; }
    /// <summary>
    /// Created, Width, Height and Bytes describe the capture stored under Id.
    /// </summary>
    public long Created { get; set; }
    public string Mode { get; set; } = "";
    public string App { get; set; } = "";
    public string Title { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public long Bytes { get; set; }

    /// <summary>Where the flattened picture was saved; empty when it was not.</summary>
    public string Export { get; set; } = "";

    public string Tags { get; set; } = "";      // Comma-separated, as typed.
    public bool Favourite { get; set; }
    public bool Edited { get; set; }

    /// <summary>
    /// The picture, annotations and thumbnail are all named by Id in the store folder.
    /// </summary>
    public string Original => Path.Combine(Paths.StoreDir, Id + ".png");
    public string Annotations => Path.Combine(Paths.StoreDir, Id + ".json");
    public string Thumb => Path.Combine(Paths.StoreDir, Id + ".thumb.jpg");

    /// <summary>
    /// Empty entries and spaces around commas are dropped, so "a, ,b" gives a and b.
    /// </summary>
    public IEnumerable<string> TagList =>
        Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// A recorded path is also checked on disk, since the file can be moved or deleted.
    /// </summary>
    public bool ExportExists => Export.Length > 0 && File.Exists(Export);
}
