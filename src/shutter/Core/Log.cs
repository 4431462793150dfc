using System.IO;

namespace Shutter.Core;

/// <summary>
/// A tiny rolling log.  Once the file grows past about 2 MB it is deleted and started over.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var info = new FileInfo(Paths.LogFile);
                // Checked before appending, so the file can end one message past 2,000,000 bytes;
                // after the delete, the append starts a new file.
                if (info.Exists && info.Length > 2_000_000) info.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never be the reason anything else falls over.
        }
    }
}
