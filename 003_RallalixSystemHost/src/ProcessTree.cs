using System.Runtime.InteropServices;

namespace Rallalix.SystemHost;

/// <summary>
/// A snapshot of every process id and its parent id, taken through the Toolhelp snapshot.
/// </summary>
internal static class ProcessTree
{
    public static Dictionary<uint, uint> Read()
    {
        Dictionary<uint, uint> tree = new();
        nint snapshot = WindowsNative.CreateToolhelp32Snapshot(WindowsNative.TH32CS_SNAPPROCESS, 0);
        if (snapshot == -1) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var entry = new WindowsNative.ProcessEntry { Size = (uint)Marshal.SizeOf<WindowsNative.ProcessEntry>() };
            for (bool more = WindowsNative.Process32FirstW(snapshot, ref entry); more; more = WindowsNative.Process32NextW(snapshot, ref entry))
                tree[entry.ProcessId] = entry.ParentProcessId;
        }
        finally { TargetNative.CloseHandle(snapshot); }
        return tree;
    }

    /// <summary>
    /// True when process is ancestor itself or one of its descendants. Parent ids may be reused
    /// by later processes, so the walk stops after as many steps as the tree has entries.
    /// </summary>
    public static bool Contains(Dictionary<uint, uint> tree, uint ancestor, uint process)
    {
        for (int step = 0; step <= tree.Count; step++)
        {
            if (process == ancestor) return true;
            if (process == 0 || !tree.TryGetValue(process, out uint parent) || parent == process) return false;
            process = parent;
        }
        return false;
    }
}
