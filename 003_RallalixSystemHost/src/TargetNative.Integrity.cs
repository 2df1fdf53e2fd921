using System.Runtime.InteropServices;

namespace Rallalix.SystemHost;

// The process and token calls TargetRegistry reads a target's integrity level with.
internal static partial class TargetNative
{
    /// <summary>
    /// Returns 0 on failure; any other handle has to be passed to CloseHandle, which Integrity does
    /// in its outermost finally.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool GetTokenInformation(nint token, int information, nint buffer, int size, out int needed);

    /// <summary>
    /// These return pointers into the SID, not values. The count is one byte and each sub-authority
    /// is a 32-bit value, so callers must read through them.
    /// </summary>
    [DllImport("advapi32.dll")]
    internal static extern nint GetSidSubAuthorityCount(nint sid);

    [DllImport("advapi32.dll")]
    internal static extern nint GetSidSubAuthority(nint sid, uint index);
}
