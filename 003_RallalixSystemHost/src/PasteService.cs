/*
 * Runs paste requests one at a time on background tasks. Each run resolves the target window and
 * brings it to the foreground if needed. It then tries direct insertion, then a clipboard paste,
 * then typed input split on {{TAB}} markers. Results go out through the emit callback as
 * PasteBlocked or PasteOutcome, optionally followed by DictatedTextVerification. The gate lock
 * guards closing, current and active, which Start, Close and the focus restore in Run's finally
 * all depend on.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Rallalix.SystemHost;

internal sealed class PasteService
{
    /// <summary>
    /// active holds the latest Run task, which Close waits on. current marks the newest operation,
    /// so the focus restore acts only for that one.
    /// </summary>
    private TargetRegistry targets; private Action<string, object?, string?> publish; private readonly PasteOperations operations; private readonly object gate; private Task active; private PasteOperation? current; private bool closing;
    private ClipboardTransaction? clipboard;
    /// <summary>
    /// True when no clipboard was passed in, so Close disposes only a clipboard this service
    /// created itself, possibly lazily during a run.
    /// </summary>
    private readonly bool ownsClipboard;
    public PasteService(TargetRegistry registry, Action<string, object?, string?> emit, ClipboardTransaction? sharedClipboard = null) { targets = registry; publish = emit; operations = new(); gate = new(); active = Task.CompletedTask; clipboard = sharedClipboard; ownsClipboard = sharedClipboard is null; }
    /// <summary>
    /// Returns false when closing or when Reserve refuses. Otherwise Run is queued on the thread
    /// pool and Start returns without waiting. restoreDelay is passed on to the clipboard's Arm.
    /// </summary>
    public bool Start(string id, string session, string text, string? handle, string routing, string requestId, double restoreDelay = 1)
    {
        PasteOperation? operation;
        lock (gate)
        {
            if (closing) return false;
            operation = operations.Reserve(id, session);
            if (operation is null) return false;
            current = operation; active = Task.Run(() => Run(operation, text, handle, routing, requestId, restoreDelay));
        }
        return true;
    }
    public void Cancel(string id) => operations.Cancel(id);
    public void Release(string session) { operations.Release(session); targets.Release(session); }
    /// <summary>
    /// WaitAsync throws a TimeoutException if the run takes longer than two seconds, and in that
    /// case the dispose line is not reached.
    /// </summary>
    public async Task Close() { Task workTask; lock (gate) { closing = true; operations.CancelAll(); workTask = active; } await workTask.WaitAsync(TimeSpan.FromSeconds(2)); if (ownsClipboard) clipboard?.Dispose(); }

    private async Task Run(PasteOperation operation, string text, string? handle, string routing, string requestId, double restoreDelay)
    {
        long started = Stopwatch.GetTimestamp(); string stage = "direct"; ClipboardTicket? ticket = null;
        CapturedTarget? observedTarget = null; string? before = null;
        TargetIdentity? focusWindow = null;
        bool focusChanged = false;
        // Once content may already have reached the target, any reason other than cancellation is
        // reported as a failed PasteOutcome rather than a block. Finish gates publishing, so a
        // path that loses that race publishes nothing.
        void returnFocus(string reason)
        {
            if (operation.ContentDeliveryPossible && reason != "cancelled") { finish(false); return; }
            if (!operation.Finish()) return;
            publish("PasteBlocked", new { id = operation.Id, reason }, requestId);
        }
        void finish(bool success)
        {
            // Verification runs only when a target was resolved, and is bounded by
            // ObservationBound.Limit. If the observation does not complete in time, the fallback
            // object reporting fieldUnavailable is used.
            object? verification = observedTarget is not null ? ObservationBound.Within(ObservationBound.Limit,
                () => PasteVerification.Observe(operation.Id, text, before, observedTarget,
                    targets, ticket?.Read.IsCompletedSuccessfully == true), new { id = operation.Id, status = "unobserved", reason = "fieldUnavailable" }) : null;
            // A cancellation noticed at completion becomes PasteBlocked with reason cancelled,
            // which skips the delivery check in returnFocus.
            if (operation.Cancelled) { returnFocus("cancelled"); return; }
            if (!operation.Finish()) return;
            publish("PasteOutcome", new { id = operation.Id, success,
                elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds, stage }, requestId);
            if (verification is not null) publish("DictatedTextVerification", verification, null);
        }
        try
        {
            if (operation.Cancelled) { returnFocus("cancelled"); return; }
            // For currentForeground routing, the given handle is replaced by one captured now for
            // this session.
            if (string.Equals(routing, "currentForeground", StringComparison.OrdinalIgnoreCase)) handle = targets.CaptureForPaste(operation.SessionId, handle);
            CapturedTarget? target = handle is null ? null : targets.Resolve(handle, operation.SessionId);
            if (target is null) { returnFocus("targetUnreachable"); return; }
            string? blocked = targets.Blocked(target); if (blocked is not null) { returnFocus(blocked); return; }
            observedTarget = target;
            focusWindow = TargetRegistry.Identity(TargetNative.GetForegroundWindow());
            // Also true when the foreground identity is null, because null never equals the
            // target's window.
            focusChanged = focusWindow?.Window != target.Identity.Window;
            TextPatternRange? selection = null;
            if (focusChanged)
            {
                // Moving focus requires a text-pattern field with exactly one selection range. The
                // range is cloned so the caret placement can be selected again after the window is
                // activated.
                if (target.Element is not { } fieldElement
                    || !fieldElement.TryGetCurrentPattern(TextPattern.Pattern, out var selectionPattern)
                    || ((TextPattern)selectionPattern).GetSelection() is not { Length: 1 } ranges)
                { returnFocus("noEditableField"); return; }
                selection = ranges[0].Clone();
                if (TargetNative.IsIconic(target.Identity.Window)) TargetNative.ShowWindowAsync(target.Identity.Window, 9);
                TargetNative.SetForegroundWindow(target.Identity.Window);
                var focusStarted = Stopwatch.GetTimestamp();
                // Polls every 5 ms for up to 200 ms. Cancellation, a block reason or the timeout
                // each end the run with a block report.
                while (TargetNative.GetForegroundWindow() != target.Identity.Window)
                {
                    if (operation.Cancelled) { returnFocus("cancelled"); return; }
                    var focusBlocked = targets.Blocked(target);
                    if (focusBlocked is not null) { returnFocus(focusBlocked); return; }
                    if (Stopwatch.GetElapsedTime(focusStarted).TotalMilliseconds >= 200) { returnFocus("targetUnreachable"); return; }
                    await Task.Delay(5);
                }
            }
            if (operation.Cancelled) { returnFocus("cancelled"); return; }
            // The final check before injecting reports every block reason here as
            // targetUnreachable, unlike the specific reasons reported earlier.
            if (targets.Blocked(target) is not null) { returnFocus("targetUnreachable"); return; }
            target.Element?.SetFocus(); selection?.Select();
            before = PasteVerification.Read(target);
            // Text containing {{TAB}} skips both direct insertion and the clipboard and goes
            // straight to typing.
            if (!text.Contains("{{TAB}}", StringComparison.Ordinal))
            {
                // The callback re-resolves the handle and requires the same target, no block and a
                // successful BeginInjection. This lets the target's state be checked again at
                // insertion time.
                var direct = DirectPaste.Insert(targets, target, text, () => handle is not null && targets.Resolve(handle, operation.SessionId) == target && targets.Blocked(target) is null && operation.BeginInjection());
                // Recording possible delivery here makes later failures report a failed outcome
                // instead of a block.
                operation.RecordContentDelivery(DirectPasteAttempt.MayHaveDelivered(direct));
                if (operation.Cancelled) { returnFocus("cancelled"); return; }
                if (DirectPasteAttempt.MayHaveDelivered(direct)) { finish(DirectPasteAttempt.Sent(direct)); return; }
                stage = "clipboard";
                // The clipboard is created on first use. If Prepare throws
                // InvalidOperationException, the ticket stays null and control falls through to
                // typing.
                clipboard ??= new(null);
                try
                {
                    ticket = await clipboard.Prepare(text);
                }
                catch (InvalidOperationException) { stage = "typing"; }
            }
            if (ticket is not null && clipboard is not null)
            {
                if (operation.Cancelled) { await clipboard.Cancel(ticket, false); returnFocus("cancelled"); return; }
                // Arming ties the ticket to the target's process id and the restore delay. A
                // ticket that is not prepared afterwards is cancelled with false before reporting.
                await clipboard.Arm(ticket, target.Identity.ProcessId, restoreDelay);
                if (!await clipboard.Prepared(ticket)) { await clipboard.Cancel(ticket, false); returnFocus("targetUnreachable"); return; }
                if (!PasteInput.Paste(target, targets, operation))
                {
                    // ClipboardReadPossible tells Cancel whether the target may already have read
                    // the prepared clipboard.
                    await clipboard.Cancel(ticket, operation.ClipboardReadPossible);
                    if (operation.Cancelled) returnFocus("cancelled"); else returnFocus(targets.InputBlocked(target, out _) ?? "targetUnreachable");
                    return;
                }
                // Waits up to 400 ms, polling every 5 ms, for the target to read the clipboard. A
                // timeout still reports success.
                var readStarted = Stopwatch.GetTimestamp();
                while (!ticket.Read.IsCompleted && !operation.Cancelled && Stopwatch.GetElapsedTime(readStarted).TotalMilliseconds < 400)
                    await Task.Delay(5);
                if (operation.Cancelled) { await clipboard.Cancel(ticket, true); returnFocus("cancelled"); }
                else finish(true);
                return;
            }
            // For example, "a{{TAB}}b" splits into "a" and "b", giving type a, Tab, type b.
            // "{{TAB}}" alone splits into two empty pieces, so only one Tab is sent.
            stage = "typing"; var pieces = text.Split("{{TAB}}", StringSplitOptions.None);
            for (int index = 0; index < pieces.Length; index++)
            {
                if (!string.IsNullOrEmpty(pieces[index]) && !PasteInput.Type(pieces[index], target, targets, operation)) { var inputBlocked = targets.InputBlocked(target, out _); if (operation.Cancelled) returnFocus("cancelled"); else if (inputBlocked is not null) returnFocus(inputBlocked); else returnFocus("targetUnreachable"); return; }
                if (index < pieces.Length - 1 && !PasteInput.Tab(target, targets, operation)) { var inputBlocked = targets.InputBlocked(target, out _); if (operation.Cancelled) returnFocus("cancelled"); else if (inputBlocked is not null) returnFocus(inputBlocked); else returnFocus("targetUnreachable"); return; }
            }
            if (operation.Cancelled) returnFocus("cancelled"); else finish(true);
        }
        catch (Exception exception)
        {
            // Only the exception's type name is written to the error stream.
            Console.Error.WriteLine("PASTE_FAILED:" + exception.GetType().Name);
            if (ticket is not null && clipboard is not null)
            { try { await clipboard.Cancel(ticket, operation.ClipboardReadPossible); } catch { } }
            // After an exception, a possible delivery is reported as a failed outcome. Otherwise a
            // cancellation or targetUnreachable block is reported.
            if (operation.Cancelled) returnFocus("cancelled");
            else if (operation.FailureMayHaveDelivered) finish(false);
            else returnFocus("targetUnreachable");
        }
        finally
        {
            // Runs only when this operation moved focus and both the earlier foreground identity
            // and the target were recorded.
            if (focusChanged && focusWindow is { } observedFocus && observedTarget is { } pinnedTarget)
            {
                // Return focus only if this operation remains current and the
                // pinned window still matches.
                await Task.Delay(150);
                // The whole recorded identity of the earlier window is compared, not just its
                // handle, before focus is given back to it.
                lock (gate) if (!closing && current == operation && !operation.Cancelled
                    && !targets.OwnWindowFocused && targets.Blocked(pinnedTarget) is null
                    && TargetNative.GetForegroundWindow() == pinnedTarget.Identity.Window
                    && TargetRegistry.Identity(observedFocus.Window) == observedFocus)
                    TargetNative.SetForegroundWindow(observedFocus.Window);
            }
        }
    }
}
