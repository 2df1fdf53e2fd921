/*
 * Builds display names for all 256 virtual-key codes using the keyboard layout of the foreground
 * window's thread. Fixed names cover navigation, editing, function and numpad keys; other keys
 * become the characters the layout produces, or "Key N" when nothing usable comes out.
 */
using System.Text;

namespace Rallalix.SystemHost;

internal static class SystemKeyNames
{
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetKeyboardLayout")]
    private static extern nint GetKeyboardLayout(uint thread);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MapVirtualKeyExW")]
    private static extern uint MapVirtualKeyEx(uint code, uint type, nint layout);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ToUnicodeEx", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint key, uint scan, byte[] state, StringBuilder output, int capacity, uint flags, nint layout);

    public static object[] Read()
    {
        var window = TargetNative.GetForegroundWindow();
        // With no foreground window the thread ID is 0, so GetKeyboardLayout returns the calling
        // thread's layout.
        var thread = window == 0 ? 0 : TargetNative.GetWindowThreadProcessId(window, out _);
        var layout = GetKeyboardLayout(thread);
        return Enumerable.Range(0, 256)
            .Select(key => (object)new { key, text = Name(key, layout) })
            .ToArray();
    }

    internal static string Name(int key, nint layout)
    {
        var named = key switch
        {
            8 => "Backspace", 9 => "Tab", 13 => "Enter", 27 => "Esc", 32 => "Space",
            33 => "Page Up", 34 => "Page Down", 35 => "End", 36 => "Home",
            37 => "←", 38 => "↑", 39 => "→", 40 => "↓", 45 => "Insert", 46 => "Delete",
            _ => null
        };
        if (named != null) return named;
        // Function keys map by offset: 112 gives "F1" and 135 gives "F24"; numpad digits 96–105
        // give "Num 0" to "Num 9".
        if (key is >= 112 and <= 135) return "F" + (key - 111);
        if (key is >= 96 and <= 105) return "Num " + (key - 96);

        var output = new StringBuilder(32);
        var scan = MapVirtualKeyEx((uint)key, 4, layout);
        var result = ToUnicodeEx((uint)key, scan, new byte[256], output, output.Capacity, 4, layout);
        if (result == 0 || output.Length == 0) return "Key " + key;
        // A negative result still yields its characters through Math.Abs; text is upper-cased, and
        // any control character falls back to "Key N".
        var text = output.ToString(0, Math.Min(Math.Abs(result), output.Length)).ToUpperInvariant();
        return text.Any(char.IsControl) ? "Key " + key : text;
    }
}
