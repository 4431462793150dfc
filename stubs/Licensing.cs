// STAND-IN for Shutter's licence check. No licence, licence server or key check can be had here, so this
// stand-in always refuses: Status is never Valid, and nothing in the program can make it so. Capturing,
// the editor and the library stay locked behind it (App.Allowed). Compiled into Shutter by Shutter.csproj.
namespace Shutter;

public static class Licensing
{
    public enum State { Valid, Missing }

    /// <summary>The licence as checked at start. Always Missing in this stand-in.</summary>
    public static State Status => State.Missing;

    /// <summary>A few words on the status, for the log.</summary>
    public static string ShortLabel(State status) => status == State.Valid ? "licensed" : "no valid licence";
}
