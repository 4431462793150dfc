using System.Windows.Input;
using System.Windows.Interop;

namespace Shutter.Core;

/// <summary>
/// Global hotkeys on an invisible message-only window. The window is
/// unowned and shown never: a message-only window receives ordinary
/// messages like any other, but has no desktop at all, so nothing of it
/// can ever be captured or win focus from an app being shot.
/// </summary>
public sealed class Hotkeys : IDisposable
{
    /// <summary>
    /// Ids start here and go up one per registered hotkey; they are handed out afresh on every
    /// Apply.
    /// </summary>
    private const int FirstId = 0x5C00;
    private const int VkSnapshot = 0x2C;
    private readonly Dictionary<int, string> _ids = new();
    private readonly HwndSource _source;

    /// <summary>Kinds whose combination the system refused, for the
    /// settings window to say so instead of failing quietly.</summary>
    public HashSet<string> Refused { get; } = new();

    public event Action<string>? Pressed;

    public Hotkeys()
    {
        _source = new HwndSource(new HwndSourceParameters("Shutter.Hotkeys")
        {
            ParentWindow = new IntPtr(-3), // message-only: receives, never displays
            Width = 0,
            Height = 0,
            WindowStyle = 0
        });
        _source.AddHook(OnMessage);
    }

    public nint Handle => _source.Handle;

    /// <summary>Replace the registrations. An empty list clears them all.</summary>
    public void Apply(IEnumerable<(string id, int mods, int key)> wanted)
    {
        // Every earlier registration is removed first, so a refused combination never leaves an
        // old one in place.
        foreach (int id in _ids.Keys) { Native.UnregisterHotKey(_source.Handle, id); }
        _ids.Clear();
        Refused.Clear();

        int next = FirstId;
        foreach (var (id, mods, key) in wanted)
        {
            // A zero key means unassigned and is neither registered nor reported as refused.
            if (key == 0) { continue; }
            int handle = next++;
            // NOREPEAT: holding the keys must not capture twenty copies.
            if (Native.RegisterHotKey(_source.Handle, handle, mods | Native.MOD_NOREPEAT, key))
            {
                _ids[handle] = id;
            }
            else
            {
                Refused.Add(id);
            }
        }
    }

    public void Clear() => Apply(Array.Empty<(string, int, int)>());

    public int Count => _ids.Count;

    private nint OnMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only ids registered here are answered; other hotkey messages are left unhandled.
        if (msg == Native.WM_HOTKEY && _ids.TryGetValue((int)wParam, out string? kind))
        {
            handled = true;
            Pressed?.Invoke(kind);
        }
        return 0;
    }

    public void Dispose()
    {
        // Hotkeys are unregistered before the window goes, while the handle is still valid.
        Clear();
        _source.Dispose();
    }

    /// <summary>'Ctrl+Shift+4' for the settings list.</summary>
    public static string Text(int mods, int key)
    {
        if (key == 0) { return "None"; }
        var keys = new List<string>();
        if ((mods & Native.MOD_CONTROL) != 0) { keys.Add("Ctrl"); }
        if ((mods & Native.MOD_ALT) != 0) { keys.Add("Alt"); }
        if ((mods & Native.MOD_SHIFT) != 0) { keys.Add("Shift"); }
        if ((mods & Native.MOD_WIN) != 0) { keys.Add("Win"); }
        // Digit keys print as a bare number rather than the enum name.
        var shown = KeyInterop.KeyFromVirtualKey(key);
        keys.Add(key == VkSnapshot ? "Print Screen"
            : shown is >= Key.D0 and <= Key.D9 ? ((int)shown - (int)Key.D0).ToString()
            : shown.ToString());
        return string.Join("+", keys);
    }

    /// <summary>Modifier flags for a set of modifier keys.</summary>
    public static int Mods(ModifierKeys m)
    {
        int mods = 0;
        if ((m & ModifierKeys.Control) != 0) { mods |= Native.MOD_CONTROL; }
        if ((m & ModifierKeys.Alt) != 0) { mods |= Native.MOD_ALT; }
        if ((m & ModifierKeys.Shift) != 0) { mods |= Native.MOD_SHIFT; }
        if ((m & ModifierKeys.Windows) != 0) { mods |= Native.MOD_WIN; }
        return mods;
    }
}

public sealed class HotkeyChoice
{
    public int Mods { get; set; }
    public int Key { get; set; }

    public HotkeyChoice()
    {
    }

    public HotkeyChoice(int mods, int key)
    {
        Mods = mods;
        Key = key;
    }
}
