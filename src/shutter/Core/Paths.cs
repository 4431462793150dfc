using System.IO;

namespace Shutter.Core;

/// <summary>
/// Where Shutter keeps its files. The data folder lies under the user's local application data, unless the
/// SHUTTER_DATA environment variable names another folder: then everything Shutter writes, the default save
/// folder and the drag folder included, lies under that one.
/// </summary>
public static class Paths
{
    public const string Variable = "SHUTTER_DATA";

    public static bool Overridden => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Variable));

    public static string DataDir => Overridden
        ? Path.GetFullPath(Environment.GetEnvironmentVariable(Variable)!)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Shutter");

    /// <summary>The SQLite library.</summary>
    public static string DbFile => Path.Combine(DataDir, "library.db");

    /// <summary>Originals, annotations and thumbnails, named by capture id.</summary>
    public static string StoreDir => Path.Combine(DataDir, "store");

    public static string LogFile => Path.Combine(DataDir, "shutter.log");

    /// <summary>Pictures dragged out of the editor into other programs.</summary>
    public static string DragDir => Path.Combine(DataDir, "drag");

    /// <summary>Where pictures are saved while no save folder is set.</summary>
    public static string DefaultSaveFolder => Overridden
        ? Path.Combine(DataDir, "Screenshots")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Shutter");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
