using System.Runtime.InteropServices;

namespace Rallalix.SystemHost;

/// <summary>
/// kernel32 and user32 calls for threads, processes, the keyboard state and the low-level hook.
/// </summary>
internal static partial class WindowsNative
{
    /// <summary>
    /// The delegate handed to SetWindowsHookEx must stay referenced for as long as the hook is
    /// installed. Once collected, the native callback would call into freed memory.
    /// </summary>
    public delegate nint HookProcedure(int code, nuint wParam, nint lParam);

    /// <summary>
    /// Matches the KBDLLHOOKSTRUCT layout that a low-level keyboard hook receives through lParam;
    /// ExtraInfo is pointer-sized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardInput
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ProcessEntry
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;ProcessEntry&gt;() before Process32FirstW, or the call
        /// fails.
        /// </summary>
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nuint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityBase;
        public uint Flags;
        /// <summary>
        /// This is the fixed 260-character name buffer of PROCESSENTRY32W; the Unicode charset
        /// matches the W functions.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    public const int WH_KEYBOARD_LL = 13;
    public const uint TH32CS_SNAPPROCESS = 0x00000002;

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
    public static extern nint GetModuleHandle(string? module);

    /// <summary>
    /// Returns INVALID_HANDLE_VALUE (-1) on failure, not 0. A valid snapshot must be closed with
    /// CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool Process32FirstW(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool Process32NextW(nint snapshot, ref ProcessEntry entry);

    /// <summary>
    /// The high bit, meaning a negative result, means the key is down at the time of the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AttachThreadInput(uint attach, uint to, bool join);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AllowSetForegroundWindow(uint processId);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowsHookExW")]
    public static extern nint SetWindowsHookEx(int hook, HookProcedure procedure, nint module, uint thread);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hook, int code, nuint wParam, nint lParam);
}
