/*
 * Stores each capture mode as a string key. List holds the title and hint for every mode shown in
 * menus, and Name turns a key into a display name.
 */
namespace Shutter.Core;

public static class Modes
{
    public const string Region = "region";
    public const string Window = "window";
    public const string Screen = "screen";
    public const string All = "all";
    public const string Last = "last";
    public const string Delay = "delay";
    public const string Scroll = "scroll";
    public const string Import = "import";

    /// <summary>The modes the traymenu and the settings lists talk about.
    /// Import never appears in either - it is reached by opening a file.</summary>
    public static readonly (string Key, string Title, string Hint)[] List = new[]
    {
        (Region, "Region", "Drag a rectangle"),
        (Window, "Window", "Click a window or a control inside it"),
        (Screen, "Full screen", "The monitor the pointer is on"),
        (All, "All monitors", "Everything, as one picture"),
        (Last, "Repeat last region", "The same rectangle as last time"),
        (Delay, "Delayed", "Counts down first, for menus and tooltips"),
        (Scroll, "Scrolling (best effort)", "Scrolls a page and joins the pieces"),
    };

    /// <summary>
    /// FirstOrDefault on a value tuple returns the default tuple, whose Title is null, so an
    /// unknown key falls back to itself through ??.
    /// </summary>
    public static string Name(string key) =>
        key == Import ? "Opened picture" : List.FirstOrDefault(m => m.Key == key).Title ?? key;
}
