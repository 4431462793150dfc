namespace Shutter.Core;

/// <summary>The user's preferences.</summary>
public sealed class Settings
{
    // --- Capturing ---------------------------------------------------

    public string Folder => SaveFolder.Length > 0 ? SaveFolder : Paths.DefaultSaveFolder;
    /// <summary>
    /// Theme accepts "system" by default.
    /// </summary>
    public string Theme { get; set; } = "system";
    /// <summary>
    /// Every mode in Modes.List except Import has a default combination.
    /// </summary>
    public Dictionary<string, HotkeyChoice> Hotkeys { get; set; } = DefaultHotkeys();
    public Dictionary<string, ToolStyle> Tools { get; set; } = new();
    public string LastTool { get; set; } = Kinds.Arrow;
    public bool IncludePointer { get; set; }
    public bool WindowShadow { get; set; }
    public bool QuickRegion { get; set; }

    /// <summary>The style for a tool, created from its default the first time.</summary>
    public ToolStyle Tool(string kind)
    {
        // A missing tool style is created and stored, so later changes to it persist.
        if (!Tools.TryGetValue(kind, out var style))
        {
            Tools[kind] = style = ToolStyle.Default(kind);
        }
        return style;
    }

    /// <summary>Ctrl+Alt and a letter for each capture mode.</summary>
    public static Dictionary<string, HotkeyChoice> DefaultHotkeys() => new()
    {
        [Modes.Region] = new HotkeyChoice(Native.MOD_CONTROL | Native.MOD_ALT, 'R'),
        [Modes.Window] = new HotkeyChoice(Native.MOD_CONTROL | Native.MOD_ALT, 'W'),
        [Modes.Screen] = new HotkeyChoice(Native.MOD_CONTROL | Native.MOD_ALT, 'F'),
        [Modes.All] = new HotkeyChoice(Native.MOD_CONTROL | Native.MOD_ALT, 'A'),
        [Modes.Last] = new HotkeyChoice(Native.MOD_CONTROL | Native.MOD_ALT, 'L'),
        [Modes.Delay] = new HotkeyChoice(Native.MOD_CONTROL | Native.MOD_ALT, 'D'),
        [Modes.Scroll] = new HotkeyChoice(Native.MOD_CONTROL | Native.MOD_ALT, 'S'),
    };

    // --- After capture ----------------------------------------------

    public bool ThenEdit { get; set; } = true;
    /// <summary>
    /// Saving after capture is off by default while copying and editing are on.
    /// </summary>
    public bool ThenSave { get; set; } = false;
    public bool ThenCopy { get; set; } = true;

    // --- While editing ----------------------------------------------

    public bool FinishCopy { get; set; } = true;
    public bool FinishSave { get; set; } = true;

    // --- Saving -----------------------------------------------------

    public string SaveFolder { get; set; } = "";
    /// <summary>
    /// The braces name parts filled in when saving.
    /// </summary>
    public string NamePattern { get; set; } = "Shutter {date} {time}";
    /// <summary>
    /// Counter starts at 1.
    /// </summary>
    public int Counter { get; set; } = 1;
    public string Format { get; set; } = "png";
    /// <summary>
    /// JPEG quality is used only when Format is jpeg.
    /// </summary>
    public int JpegQuality { get; set; } = 90;

    // --- Timing -----------------------------------------------------

    public int DelaySeconds { get; set; } = 3;

    /// <summary>The last region, screen-relative, for 'again'.</summary>
    public int[]? LastRegion { get; set; }

    // --- Keyboard ----------------------------------------------------

    public bool PrintScreen { get; set; }

    /// <summary>Set once the first-run question has been answered. Without
    /// this the offer could not be told apart from declined, so it would
    /// repeat on every start.</summary>
    public bool PrintScreenAsked { get; set; }

    // --- History -----------------------------------------------------

    public int RetentionDays { get; set; }

    public bool AutostartSet { get; set; }
}
