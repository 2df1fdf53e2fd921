using System.Runtime.InteropServices;

namespace Rallalix.SystemHost;

/// <summary>
/// user32 calls about top-level windows: which is in front, whose it is, and bringing one forward.
/// </summary>
internal static partial class TargetNative
{
    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    public static extern bool ShowWindowAsync(nint window, int command);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool BringWindowToTop(nint window);
}
