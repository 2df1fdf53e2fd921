/*
 * Identifies a target by process, process start time and window, and decides whether it may be
 * acted on.
 */
namespace Rallalix.SystemHost;

internal readonly record struct TargetIdentity(int ProcessId, long StartedAt, nint Window)
{
    public string? Blocked(
        TargetIdentity? current,
        int ownerPid,
        int helperPid,
        bool ownWindowFocused,
        int? helperIntegrity,
        int? targetIntegrity)
    {
        // Checks run in order and the first reason wins; a missing integrity on either side gives
        // permissionDenied, and target 3 over helper 2 gives integrityLevel.
        if (ownWindowFocused || ProcessId == ownerPid || ProcessId == helperPid) return "ownWindow";
        if (current == null) return "targetExited";
        if (current.Value != this) return "targetReplaced";
        if (helperIntegrity == null || targetIntegrity == null) return "permissionDenied";
        return targetIntegrity > helperIntegrity ? "integrityLevel" : null;
    }

    /// <summary>
    /// A null permission allows any target; otherwise process ID and start time must match, and the
    /// window is ignored.
    /// </summary>
    public bool PermittedBy(TargetIdentity? permitted) =>
        permitted == null || permitted.Value.ProcessId == ProcessId && permitted.Value.StartedAt == StartedAt;
}

internal sealed record CapturedTarget(
    string SessionId,
    TargetIdentity Identity,
    System.Windows.Automation.AutomationElement? Element,
    bool BrowserURLAllowed = false,
    bool ScreenOCRAllowed = false,
    bool ScreenScreenshotAllowed = false,
    bool BrowserContentAllowed = false,
    bool CorrectionObservationAllowed = false
);
