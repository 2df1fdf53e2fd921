using System.Diagnostics;
using System.Windows.Automation;

namespace Rallalix.SystemHost;

/// <summary>
/// Reads the page address or the page text of a Chrome, Edge or (when allowed) Firefox window
/// through UI Automation. The window's first Document element carries the page: its value is the
/// URL (the first Edit, the address bar, stands in when it has none) and its text pattern the
/// text. One read runs at a time; a read still running turns a new one away, and the caller waits
/// at most 2 s (TimeoutException). allowed and focused are checked before and after each slow step.
/// </summary>
internal sealed class BrowserContext
{
    private Task<string?>? pending;

    public async Task<string?> Read(CapturedTarget target, Func<bool> allowed, Func<bool> focused,
        bool allowFirefox = false, bool pageText = false)
    {
        if (pending is { IsCompleted: false } || !allowed()) return null;
        Task<string?> task = pending = Task.Run(() => ReadNow(target, focused, allowFirefox, pageText));
        return await task.WaitAsync(TimeSpan.FromSeconds(2));
    }

    private static string? ReadNow(CapturedTarget target, Func<bool> focused, bool allowFirefox, bool pageText)
    {
        using (Process process = Process.GetProcessById(target.Identity.ProcessId))
        {
            string name = process.ProcessName.ToLowerInvariant();
            if (name is not ("chrome" or "msedge") && !(allowFirefox && name == "firefox")) return null;
        }
        if (!focused()) return null;
        AutomationElement window = AutomationElement.FromHandle(target.Identity.Window);
        AutomationElement? document = window.FindFirst(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));
        if (document is null || !focused()) return null;
        string? value = pageText
            ? document.TryGetCurrentPattern(TextPattern.Pattern, out object text)
                ? ((TextPattern)text).DocumentRange.GetText(8192) : null
            : Value(document) is { Length: > 0 } url ? url
                : window.FindFirst(TreeScope.Descendants, new PropertyCondition(
                    AutomationElement.ControlTypeProperty, ControlType.Edit)) is { } bar ? Value(bar) : null;
        return string.IsNullOrWhiteSpace(value) || !focused() ? null : ContextClipboard.Bound(value.Trim());
    }

    private static string? Value(AutomationElement element) =>
        element.TryGetCurrentPattern(ValuePattern.Pattern, out object value) ? ((ValuePattern)value).Current.Value : null;
}
