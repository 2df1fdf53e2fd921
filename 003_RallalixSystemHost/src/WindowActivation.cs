namespace Rallalix.SystemHost;

/// <summary>
/// Brings a top-level window to the front. Windows refuses SetForegroundWindow to a process that
/// does not own the foreground, so the call runs with this thread's input attached to the current
/// foreground thread, and is repeated Attempts times, Pause apart, until the window is in front.
/// </summary>
internal sealed record WindowActivation(int Attempts, TimeSpan Pause)
{
    public static readonly WindowActivation Default = new(20, TimeSpan.FromMilliseconds(10));

    /// <summary>
    /// Returns null when the window is in front, else the error code. After a success the owner may
    /// take the foreground back without being refused.
    /// </summary>
    public static string? Activate(IntPtr window, int ownerPid, WindowActivation options)
    {
        if (window == IntPtr.Zero || !TargetNative.IsWindow(window)) return "WINDOW_NOT_FOUND";
        if (TargetNative.IsIconic(window)) TargetNative.ShowWindowAsync(window, 9);
        uint own = WindowsNative.GetCurrentThreadId();
        for (int attempt = 0; attempt <= options.Attempts; attempt++)
        {
            nint foreground = TargetNative.GetForegroundWindow();
            if (foreground == window)
            {
                WindowsNative.AllowSetForegroundWindow((uint)ownerPid);
                return null;
            }
            if (attempt == options.Attempts) break;
            uint other = foreground == 0 ? 0 : TargetNative.GetWindowThreadProcessId(foreground, out _);
            bool attached = other != 0 && other != own && WindowsNative.AttachThreadInput(own, other, true);
            try
            {
                TargetNative.BringWindowToTop(window);
                TargetNative.SetForegroundWindow(window);
            }
            finally
            {
                if (attached) WindowsNative.AttachThreadInput(own, other, false);
            }
            Thread.Sleep(options.Pause);
        }
        return "FOREGROUND_REFUSED";
    }
}
