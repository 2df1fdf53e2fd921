using Microsoft.Win32;

namespace Rallalix.SystemHost;

/// <summary>
/// Lists the browsers whose content the helper can read, as far as Windows registers them under
/// App Paths. Whether the user allowed a browser is decided by the main app, which sends its
/// consent with each capture, so every status here is "unknown".
/// </summary>
internal static class BrowserAccess
{
    private static readonly string[] Browsers = ["chrome.exe", "msedge.exe", "firefox.exe"];

    public static object[] Installed()
    {
        return Browsers
            .Where(Registered)
            .Select(name => (object)new { bundleId = name, status = "unknown" })
            .ToArray();
    }

    private static bool Registered(string name)
    {
        string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name;
        using RegistryKey? user = Registry.CurrentUser.OpenSubKey(path);
        using RegistryKey? machine = user is null ? Registry.LocalMachine.OpenSubKey(path) : null;
        return user is not null || machine is not null;
    }
}
