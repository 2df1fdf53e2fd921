using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace Rallalix.SystemHost;

/// <summary>
/// Holds the captured targets under their handles, one session each, and tells whether a target
/// may still be read or written to. A handle lives until its session is released.
/// </summary>
internal sealed class TargetRegistry(int ownerPid, TargetIdentity? permittedTarget = null)
{
    private readonly object gate = new();
    private readonly Dictionary<string, CapturedTarget> captured = new();
    private readonly TargetCaptureWorker worker = new();
    private readonly Lazy<int?> helperIntegrity = new(() => Integrity(Environment.ProcessId));
    /// <summary>
    /// Whether a UI Automation client exists. Wine has none: there a UI Automation call ends in an
    /// unimplemented function whose exception leaves its thread unusable, so none is made.
    /// </summary>
    private static readonly Lazy<bool> automation = new(() =>
    {
        try { NativeUia.Create(); return true; }
        catch (COMException) { return false; }
    });
    private volatile bool ownWindowFocused;

    public bool OwnWindowFocused { get => ownWindowFocused; set => ownWindowFocused = value; }

    /// <summary>
    /// Captures the foreground window and its focused element under a new handle, with the context
    /// the flags ask for. URL, screen text and screenshot are not read here: the flags only permit
    /// the later commands that read them for this handle.
    /// </summary>
    public Task<object> CaptureBounded(string sessionId, bool selectedText, bool cursorPosition, bool application,
        bool clipboard, bool inputField, bool axTreeNames, bool url, bool screenOcr, bool ocrFallback,
        bool screenshot, bool observeCorrections) => worker.Run(sessionId, cancellation =>
    {
        if (Identity(TargetNative.GetForegroundWindow()) is not { } identity || !identity.PermittedBy(permittedTarget))
            return new { sessionId, snapshot = new { status = "unavailable" } };
        AutomationElement? element = Focused(identity.ProcessId);
        ContextReadFlags flags = new(selectedText, cursorPosition, application, inputField, axTreeNames);
        Dictionary<string, object> snapshot = flags.Any
            ? ContextReader.Read(identity, flags, cancellation) ?? new() { ["status"] = "unavailable" }
            : new() { ["status"] = "empty" };
        // A protected field's clipboard is left unread, as its own text is.
        if (clipboard && (string)snapshot["status"] != "protected" && ContextClipboard.Read() is { Length: > 0 } text)
        {
            snapshot["clipboardText"] = text;
            snapshot["status"] = "available";
        }
        cancellation.ThrowIfCancellationRequested();
        string handle = Guid.NewGuid().ToString("N");
        lock (gate) captured[handle] = new(sessionId, identity, element, BrowserURLAllowed: url,
            ScreenOCRAllowed: screenOcr || ocrFallback && (string)snapshot["status"] != "available",
            ScreenScreenshotAllowed: screenshot, BrowserContentAllowed: url,
            CorrectionObservationAllowed: observeCorrections);
        return new { sessionId, targetHandle = handle, snapshot, observeCorrections };
    }, () => Release(sessionId));

    /// <summary>For currentForeground routing: the foreground at paste time under a new handle.</summary>
    public string? CaptureForPaste(string sessionId, string? handle)
    {
        if (Identity(TargetNative.GetForegroundWindow()) is not { } identity || !identity.PermittedBy(permittedTarget))
            return null;
        string next = Guid.NewGuid().ToString("N");
        CapturedTarget target = new(sessionId, identity, Focused(identity.ProcessId));
        lock (gate) captured[next] = target;
        return next;
    }

    public CapturedTarget? Resolve(string? handle, string? sessionId)
    {
        lock (gate)
            return handle is not null && captured.TryGetValue(handle, out CapturedTarget? target)
                && target.SessionId == sessionId ? target : null;
    }

    public void Release(string sessionId)
    {
        lock (gate)
            foreach (string handle in captured.Where(entry => entry.Value.SessionId == sessionId)
                         .Select(entry => entry.Key).ToArray())
                captured.Remove(handle);
    }

    public string? Blocked(CapturedTarget target) =>
        target.Identity.Blocked(Identity(target.Identity.Window), ownerPid, Environment.ProcessId, OwnWindowFocused,
            helperIntegrity.Value, Integrity(target.Identity.ProcessId));

    /// <summary>
    /// Whether keystrokes may go to the target now, with the element that has the focus. Without a
    /// captured element (no UI Automation) the foreground window alone decides.
    /// </summary>
    public string? InputBlocked(CapturedTarget target, out AutomationElement? focus)
    {
        focus = null;
        if (Blocked(target) is { } blocked) return blocked;
        if (TargetNative.GetForegroundWindow() != target.Identity.Window) return "targetUnreachable";
        focus = Focused(target.Identity.ProcessId);
        return focus is null && target.Element is not null ? "targetUnreachable" : null;
    }

    /// <summary>
    /// Reads the field the text went into, once typing has paused. Focus on another element gives
    /// focusChanged, a password field protected.
    /// </summary>
    public object ReadCorrectionField(string handle, string sessionId, Func<long> keyboardIdleMs,
        CancellationToken cancellation)
    {
        object unavailable = new { status = "unavailable" };
        try
        {
            if (Resolve(handle, sessionId) is not { CorrectionObservationAllowed: true, Element: { } element } target
                || Blocked(target) is not null) return unavailable;
            while (keyboardIdleMs() < 250)
                if (cancellation.WaitHandle.WaitOne(10)) return unavailable;
            if (InputBlocked(target, out AutomationElement? focus) is not null || focus is null
                || !focus.GetRuntimeId().AsSpan().SequenceEqual(element.GetRuntimeId()))
                return new { status = "focusChanged" };
            if (focus.Current.IsPassword) return new { status = "protected" };
            return PasteVerification.Read(target) is { } text
                ? new { status = "available", text = ContextClipboard.Bound(text) } : unavailable;
        }
        catch (Exception error) when (ContextRead.Failed(error) || error is ExternalException) { return unavailable; }
    }

    /// <summary>The window's process and its start time; null for no window or a gone process.</summary>
    public static TargetIdentity? Identity(nint window)
    {
        if (window == 0) return null;
        TargetNative.GetWindowThreadProcessId(window, out uint processId);
        if (processId == 0) return null;
        try
        {
            using Process process = Process.GetProcessById((int)processId);
            return new((int)processId, process.StartTime.ToFileTimeUtc(), window);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>The focused element if it belongs to the process; null where UI Automation fails.</summary>
    private static AutomationElement? Focused(int processId)
    {
        if (!automation.Value) return null;
        try
        {
            return AutomationElement.FocusedElement is { } element && element.Current.ProcessId == processId
                ? element : null;
        }
        catch (Exception error) when (ContextRead.Failed(error) || error is ExternalException) { return null; }
    }

    /// <summary>The mandatory integrity level (its last SID part, e.g. 0x2000 medium), or null.</summary>
    private static int? Integrity(int processId)
    {
        nint process = TargetNative.OpenProcess(0x1000, false, processId);
        if (process == 0) return null;
        try
        {
            if (!TargetNative.OpenProcessToken(process, 0x0008, out nint token)) return null;
            try
            {
                // TokenIntegrityLevel (25) is a TOKEN_MANDATORY_LABEL whose first field is the SID.
                TargetNative.GetTokenInformation(token, 25, 0, 0, out int size);
                if (size <= 0) return null;
                nint buffer = Marshal.AllocHGlobal(size);
                try
                {
                    if (!TargetNative.GetTokenInformation(token, 25, buffer, size, out _)) return null;
                    nint sid = Marshal.ReadIntPtr(buffer);
                    int count = Marshal.ReadByte(TargetNative.GetSidSubAuthorityCount(sid));
                    return count == 0 ? null : Marshal.ReadInt32(TargetNative.GetSidSubAuthority(sid, (uint)count - 1));
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { TargetNative.CloseHandle(token); }
        }
        finally { TargetNative.CloseHandle(process); }
    }
}
