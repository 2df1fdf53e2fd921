using NAudio.CoreAudioApi;
using System.ComponentModel;
using System.Diagnostics;

namespace Rallalix.SystemHost;

static class MicrophoneSituation
{
    public static string[] Read(int ownerPid)
    {
        using Process owner = Process.GetProcessById(ownerPid);
        string? ownerPath = owner.MainModule?.FileName;
        Dictionary<uint, uint> tree = ProcessTree.Read();
        HashSet<string> names = new(StringComparer.Ordinal);
        using MMDeviceEnumerator enumerator = new();
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        using (device)
        {
            SessionCollection sessions = device.AudioSessionManager.Sessions;
            for (int index = 0; index < sessions.Count; index++)
            {
                using AudioSessionControl session = sessions[index];
                if (session.State != NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateActive) continue;
                int pid = checked((int)session.GetProcessID);
                if (pid is 0 || pid == ownerPid || pid == Environment.ProcessId) continue;
                try
                {
                    using Process consumer = Process.GetProcessById(pid);
                    if (ownerPath is not null && ProcessTree.Contains(tree, (uint)ownerPid, (uint)pid)
                        && string.Equals(consumer.MainModule?.FileName, ownerPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    names.Add(consumer.ProcessName);
                }
                // Privileged endpoints remain first-class observations. Their identity is an exact
                // opaque fallback rather than disappearing from the microphone situation.
                catch (Win32Exception) { names.Add($"PID {pid}"); }
                // The process cannot close while this owned handle remains alive. The other
                // lookup exceptions are narrower and exact observations of disappearing endpoints.
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
        }
        return [.. names.Order(StringComparer.Ordinal).Take(256).Select(name => name.Length > 256 ? name[..256] : name)];
    }
}
