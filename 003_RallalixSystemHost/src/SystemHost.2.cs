/*
 * Runs the Windows side of a framed JSON protocol with an owner process: it reads request frames
 * from an input stream, dispatches each one by message type, and writes replies, key events, state
 * and heartbeat frames to standard output. Run accepts a hello frame first, then installs the
 * keyboard hook and raw observer and feeds every later frame to Handle until input ends or the
 * shared stopping token is cancelled. Replies pass through Emit into a bounded channel that
 * WriteOutput drains onto the console, interleaved with entries taken from the key event queue.
 * Monitor polls every 100 ms for owner exit, component failure, hook health, heartbeats and
 * microphone changes. Slow reads run as detached tasks that reply only while stopping is not
 * requested, and Stop keeps the first nonzero exit code.
 */
using Rallalix.Contract;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;

namespace Rallalix.SystemHost;

/// <summary>
/// Holds the state shared by the input loop in Run, the WriteOutput and Monitor tasks, and the
/// detached request tasks started from Handle, so several threads can touch these fields at once.
/// </summary>
internal sealed class SystemHost
{
    /// <summary>
    /// Process id of the owner. Monitor stops the host with code 0 once this process exits, and the
    /// id is also passed to the target registry, window activation and the microphone read.
    /// </summary>
    private readonly int ownerPid;
    /// <summary>
    /// Passed to ForcedCollection.Collect; when that returns null, a CollectGarbage request is
    /// answered with TEST_MODE_REQUIRED.
    /// </summary>
    private readonly bool collectGarbage;
    /// <summary>
    /// Random id fixed for the life of this object and stamped into every frame as
    /// helperInstanceId.
    /// </summary>
    private readonly string instance = Guid.NewGuid().ToString();
    /// <summary>
    /// Converts local MainClock readings after ClockSyncApply. While TryConvert fails, Monitor
    /// skips hook health checks, heartbeats and microphone reports, and QueryReady reports not
    /// ready.
    /// </summary>
    private readonly MainClock clock = new();
    private readonly TargetRegistry targets;
    /// <summary>
    /// Two separate readers of the same type: browserContext is used only for URL reads and
    /// browserContent only for page text.
    /// </summary>
    private readonly BrowserContext browserContext = new();
    private readonly BrowserContext browserContent = new();
    /// <summary>
    /// screenContext serves OCR text and screenshotContext serves images; Stop closes both and
    /// ReleaseTarget cancels both for a session.
    /// </summary>
    private readonly ScreenContext screenContext = new();
    private readonly ScreenContext screenshotContext = new();
    /// <summary>
    /// Filled by the keyboard hook, which receives it in Run, and drained only by WriteOutput,
    /// which turns its entries into KeyEvent and HelperState frames.
    /// </summary>
    private readonly KeyEventQueue events = new();
    /// <summary>
    /// Compares the raw observer count with the hook's passed count in Monitor to decide when the
    /// hook is asked to reinstall.
    /// </summary>
    private readonly HookHealth health = new();
    /// <summary>
    /// Cancelled only by Stop. It ends the input loop and the monitor, cuts short pending waits,
    /// and keeps detached request tasks from replying.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Capacity of 64 frames. Emit uses TryWrite and never waits, so a full queue stops the host
    /// with code 79 and throws.
    /// </summary>
    private readonly Channel<string> output = Channel.CreateBounded<string>(64);
    /// <summary>
    /// Set once hello is accepted and disposed at the end of Run; handlers that dereference it with
    /// ! rely on Run having created it before the loop.
    /// </summary>
    private KeyboardHook? hook;
    private RawKeyboardObserver? raw;
    /// <summary>
    /// Created on the first PasteText or CopyText request and shared by both; the paste service
    /// receives this same clipboard transaction.
    /// </summary>
    private ClipboardTransaction? clipboard;
    private PasteService? paste;
    /// <summary>
    /// At most one correction-field read runs at a time. A request arriving while this task is
    /// still running is answered unavailable without starting another.
    /// </summary>
    private Task<object>? correctionRead;
    private readonly ContextNames contextNames = new();
    /// <summary>
    /// The running name extraction and its cancel flag. While nameRead is unfinished, a new request
    /// gets an empty reply, and CancelContextNames acts on nameRequest.
    /// </summary>
    private Task<string[]>? nameRead;
    private NameRequest? nameRequest;
    /// <summary>
    /// The last window activation task; while it is unfinished, new activation requests are
    /// refused.
    /// </summary>
    private Task<string>? activation;
    /// <summary>
    /// Stays 0 until the first nonzero Stop code; any later codes are ignored.
    /// </summary>
    private int exitCode;

    public SystemHost(
        int ownerPid,
        TargetIdentity? permittedTarget = null,
        bool collectGarbage = false
    )
    {
        // The registry receives the owner id and the optional permitted target at construction;
        // this class passes neither to it again.
        this.ownerPid = ownerPid;
        this.collectGarbage = collectGarbage;
        targets = new TargetRegistry(ownerPid, permittedTarget);
    }

    /// <summary>
    /// The first frame must be hello, else CORRUPT_PROTOCOL ends the start. After the reply the
    /// raw observer and the keyboard hook are installed and the context-reader worker is started
    /// (skipped with install false, where no user32 exists), and every later frame goes to Handle
    /// until input ends or Stop is called.
    /// The exit code is the one Stop kept: 0, 79 for output, 80 for a failed source.
    /// </summary>
    public async Task<int> Run(Stream input, bool install = true)
    {
        using Process owner = Process.GetProcessById(ownerPid);
        FrameReader reader = new(input, 1_048_576);
        // The writer starts before hello is read so the first reply, whether hello or
        // CORRUPT_PROTOCOL, can be written. It finishes only after the channel is completed near
        // the end of Run.
        Task writer = WriteOutput();
        // Called by the reader for a frame it rejects. It only logs; whether the loop continues
        // depends on what ReadMessageAsync returns afterwards.
        static void Invalid() => Console.Error.WriteLine("SYSTEM_FRAME_INVALID");
        ContractMessage? hello = await reader.ReadMessageAsync(Invalid);
        // A null result, such as input ending before any frame, also counts as not hello and takes
        // the error path.
        if (hello?.MessageType != MessageType.Hello)
        {
            // Nothing is installed on this path. Run falls through to completing the output and
            // returns exitCode, which is 0 unless the writer failed.
            Emit("Error", new
            {
                code = "CORRUPT_PROTOCOL",
                message = "Protokollstart blockiert."
            });
        }
        else
        {
            Emit("hello", new
            {
                owner = "SystemHost",
                state = "accepted"
            }, hello.RequestId);
            // Both objects are created even when install is false, so the cleanup below, Monitor
            // and QueryReady find them non-null.
            raw = new RawKeyboardObserver();
            hook = new KeyboardHook(events, raw);
            if (install)
            {
                raw.Start();
                hook.Start();
                // Warms the context-reader worker off the input loop, so the first capture with
                // context flags does not pay for starting it.
                _ = Task.Run(ContextReader.Prepare);
            }
            // Starts polling only after hello is accepted; it is awaited after the loop so its
            // last Stop call lands before cleanup.
            Task monitor = Monitor(owner);
            // Completes as cancelled only when stopping is cancelled, letting WhenAny end the loop
            // on Stop without waiting for another frame.
            Task stopped = Task.Delay(Timeout.Infinite, stopping.Token);
            Task<ContractMessage?> next = reader.ReadMessageAsync(Invalid);
            // The loop ends when the stop task wins the race or the reader returns null. Handle is
            // awaited, so frames are handled one at a time, and handlers that start detached tasks
            // return at once so the next frame can be read.
            while (await Task.WhenAny(next, stopped) == next && await next is ContractMessage message)
            {
                try
                {
                    await Handle(message);
                }
                catch (Exception exception)
                {
                    // Any handler exception is logged by type name and gets no reply. This
                    // includes WaitAsync timeouts, a missing required field, and the queue-full
                    // exception from Emit. The loop then goes on unless the handler had already
                    // called Stop.
                    Console.Error.WriteLine("SYSTEM_COMMAND_FAILED:" + exception.GetType().Name);
                }
                // Only one read is outstanding at a time; the next one is started after the
                // current frame is handled.
                next = reader.ReadMessageAsync(Invalid);
            }
            // Cancels stopping for the monitor and the detached tasks, and keeps any earlier
            // nonzero code such as 79 or 80.
            Stop(0);
            await monitor;
            // The paste service is closed before the hook and observer are disposed, and the
            // clipboard it uses is disposed last.
            if (paste is not null) await paste.Close();
            hook.Dispose();
            raw.Dispose();
            clipboard?.Dispose();
        }
        // Completing the channel lets WriteOutput leave its loop, but only after every frame still
        // queued has been written.
        output.Writer.TryComplete();
        await writer;
        // 0 on a normal end or a non-hello start, otherwise the first code passed to Stop: 79 for
        // output, 80 for a failed component or monitor.
        return exitCode;
    }

    /// <summary>
    /// Cancel flag for one name extraction, tagged with its session so CancelContextNames cancels
    /// only a request for the same session. It is set with Interlocked and read with Volatile
    /// because the extraction polls it from a pool thread.
    /// </summary>
    private sealed class NameRequest(string session)
    {
        public readonly string Session = session;
        private int cancelled;

        public bool Cancelled => Volatile.Read(ref cancelled) != 0;

        public void Cancel()
        {
            Interlocked.Exchange(ref cancelled, 1);
        }
    }

    private async Task ActivateWindow(ContractMessage message)
    {
        // A handle that does not parse as a long becomes IntPtr.Zero. unchecked makes the
        // conversion wrap, not throw, when the value does not fit.
        IntPtr window =
            long.TryParse(message.Payload.WindowHandle, out long raw)
            ? unchecked((IntPtr)raw)
            : IntPtr.Zero;
        // Preset reply. If an earlier activation is still running, no new one starts and the
        // request is answered with FOREGROUND_REFUSED.
        string? status = "FOREGROUND_REFUSED";
        Task<string>? pending = activation;
        if (pending is null || pending.IsCompleted)
        {
            // Runs on a pool thread. A null status from Activate means success and produces an
            // Ack; any other string becomes the error code.
            pending = Task.Run(
                () => WindowActivation.Activate(window, ownerPid, WindowActivation.Default)
            );
            activation = pending;
            // Reads the exception of a faulted activation so it is observed even after the wait
            // below has given up on the task.
            pending.ContinueWith(
                completed =>
                {
                    _ = completed.Exception;
                },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default
            );
            try
            {
                // Waits at most 2 s. On timeout the activation keeps running and stays in
                // activation, so requests are refused until it ends.
                status = await pending.WaitAsync(TimeSpan.FromSeconds(2), stopping.Token);
            }
            catch (TimeoutException)
            {
                status = "FOREGROUND_TIMEOUT";
            }
            catch (OperationCanceledException)
            {
                // Stop was requested during the wait, so no reply is sent.
                return;
            }
            catch (Exception exception)
            {
                // Other failures keep the preset FOREGROUND_REFUSED as the reply code.
                Console.Error.WriteLine("ACTIVATE_WINDOW_FAILED:" + exception.GetType().Name);
            }
        }
        // Checked again because Stop can arrive during the wait; nothing is emitted once stopping.
        if (stopping.IsCancellationRequested)
        {
            return;
        }
        if (status is null)
        {
            Ack(message);
        }
        else
        {
            Emit("Error", new
            {
                code = status,
                message = "Fenster nicht im Vordergrund."
            }, message.RequestId);
        }
    }

    private async Task ReadCorrectionField(ContractMessage message)
    {
        string session = message.Payload.SessionId;
        string handle = message.Payload.TargetHandle;
        // Preset reply, kept whenever the hook is unusable, a read is already running, or the read
        // fails or times out.
        object value = new
        {
            status = "unavailable"
        };
        KeyboardHook? keyboard = hook;
        // Reads only while the hook is enabled and not failed, since the read is handed a callback
        // for the hook's KeyboardIdleMs.
        if (keyboard is not null && keyboard.Enabled && !keyboard.Failed)
        {
            Task<object>? pending = correctionRead;
            // If the previous read has not finished, no new read starts and the reply stays
            // unavailable.
            if (pending is null || pending.IsCompleted)
            {
                // Linked to stopping so Stop also cancels the read. It is cancelled in finally in
                // every case, ending a read that outlived the 1 s wait.
                CancellationTokenSource cancellation =
                    CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                correctionRead = Task.Run(() =>
                {
                    return targets.ReadCorrectionField(
                        handle,
                        session,
                        () => hook!.KeyboardIdleMs,
                        cancellation.Token
                    );
                });
                Task<object> task = correctionRead;
                try
                {
                    // Waits at most 1 s. Timeout and cancellation are swallowed so the caller
                    // still gets an unavailable reply.
                    value = await task.WaitAsync(TimeSpan.FromSeconds(1), stopping.Token);
                }
                catch (TimeoutException)
                {
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    // Any other failure keeps the preset "unavailable" value, so the caller still
                    // gets its reply.
                    Console.Error.WriteLine("CORRECTION_FIELD_FAILED:" + exception.GetType().Name);
                }
                finally
                {
                    cancellation.Cancel();
                    // The linked source is disposed only when the read task itself ends, because
                    // the task may still be observing its token; this also observes any fault.
                    task.ContinueWith(
                        completed =>
                        {
                            _ = completed.Exception;
                            cancellation.Dispose();
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default
                    );
                }
            }
        }
        // A read that finished but raced with Stop sends nothing.
        if (!stopping.IsCancellationRequested)
        {
            Emit("CorrectionFieldRead", new
            {
                sessionId = session,
                targetHandle = handle,
                field = value
            }, message.RequestId);
        }
    }

    private async Task ExtractContextNames(ContractMessage message)
    {
        string session = message.Payload.SessionId;
        string[]? names = null;
        // Only one extraction runs at a time; a request arriving while one runs skips this block
        // and gets an empty reply.
        if (nameRead is null || nameRead.IsCompleted)
        {
            var request = new NameRequest(session);
            nameRequest = request;
            // Deadline 3 s ahead in Stopwatch ticks: with a Frequency of 10,000,000 the deadline
            // is 30,000,000 ticks after now.
            long deadline = Stopwatch.GetTimestamp() + (Stopwatch.Frequency * 3L);
            // Extract receives a callback that returns true once this request is cancelled, the
            // host is stopping, or the deadline has passed.
            nameRead = Task.Run(() => contextNames.Extract(message.Payload.Texts, message.Payload.Language, () => request.Cancelled || stopping.IsCancellationRequested || Stopwatch.GetTimestamp() >= deadline));
            Task<string[]> task = nameRead;
            // Observes a fault of the extraction task so it is not left unobserved if the wait
            // below stops early.
            task.ContinueWith(
                completed =>
                {
                    _ = completed.Exception;
                },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default
            );
            try
            {
                // The wait matches the 3 s deadline. On timeout or stop the request is cancelled
                // so the callback turns true for the still-running extraction.
                names = await task.WaitAsync(TimeSpan.FromSeconds(3), stopping.Token);
            }
            catch (TimeoutException)
            {
                request.Cancel();
            }
            catch (OperationCanceledException)
            {
                request.Cancel();
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("CONTEXT_NAMES_UNAVAILABLE:" + exception.GetType().Name);
            }
            // A cancelled request discards any result, including one that finished just as
            // CancelContextNames arrived.
            if (request.Cancelled)
            {
                names = null;
            }
            // Cleared only while it still refers to this request, so a newer request's flag is not
            // dropped.
            if (ReferenceEquals(nameRequest, request))
            {
                nameRequest = null;
            }
        }
        if (!stopping.IsCancellationRequested)
        {
            // empty is true for both null and zero-length names, and names is sent as an empty
            // array instead of null.
            Emit("ContextNamesExtracted", new
            {
                sessionId = session,
                empty = names is not { Length: > 0 },
                names = names ?? Array.Empty<string>()
            }, message.RequestId);
        }
    }

    private async Task CaptureBrowserContent(ContractMessage message)
    {
        string session = message.Payload.SessionId;
        string handle = message.Payload.TargetHandle;
        // The target captured earlier for this handle and session; when none resolves, the reply
        // is unavailable.
        CapturedTarget? target = targets.Resolve(handle, session);
        // Re-checked by the reader during the read. It requires that the host is not stopping,
        // that the target allows browser content and has an element, that it still resolves to the
        // same object, and that its window is in the foreground.
        bool Allowed()
        {
            if (stopping.IsCancellationRequested || target is null
                || !target.BrowserContentAllowed || target.Element is null
                || targets.Resolve(handle, session) != target)
            {
                return false;
            }
            return TargetNative.GetForegroundWindow() == target.Identity.Window;
        }
        // Adds the registry's input check: any non-null block reason counts as not focused.
        bool Focused()
        {
            return Allowed()
                && targets.InputBlocked(target!, out _) is null;
        }
        string? text = null;
        // Failures that ContextRead.Failed accepts and Win32 errors leave text null and give an
        // unavailable reply. Other exceptions fault the detached task without a reply.
        try
        {
            if (target is not null && Focused())
            {
                int processId = target.Identity.ProcessId;
                using var process = Process.GetProcessById(processId);
                // Lowercased process name with .exe appended: a process named Chrome gives
                // chrome.exe, which is matched below.
                string name = process.ProcessName.ToLowerInvariant() + ".exe";
                List<Schema24>? consent =
                    message.Payload.BrowserConsent;
                // Only the three listed browsers can be read, and only when the request's consent
                // list names that browser; a missing list means no read.
                bool permitted = name switch
                {
                    "chrome.exe" => consent?.Contains(Schema24.ChromeExe) == true,
                    "msedge.exe" => consent?.Contains(Schema24.MsedgeExe) == true,
                    "firefox.exe" => consent?.Contains(
                        Schema24.FirefoxExe
                    ) == true,
                    _ => false
                };
                if (permitted)
                {
                    text = await browserContent.Read(
                        target,
                        Allowed,
                        Focused,
                        allowFirefox: true,
                        pageText: true
                    );
                }
            }
        }
        catch (Exception exception)
        when (ContextRead.Failed(exception)
            || exception is System.ComponentModel.Win32Exception)
        {
        }
        if (stopping.IsCancellationRequested)
        {
            return;
        }
        // Focus is checked once more after the read, so text captured before the window lost focus
        // or input became blocked is not sent.
        object value = text is not null && Focused()
            ? new { status = "available", text }
            : new { status = "unavailable" };
        Emit(
            "BrowserContentCaptured",
            new
            {
                sessionId = session,
                value
            },
            message.RequestId
        );
    }

    private async Task CaptureBrowserURL(ContractMessage message)
    {
        string session = message.Payload.SessionId;
        string handle = message.Payload.TargetHandle;
        CapturedTarget? target = targets.Resolve(handle, session);
        bool Allowed()
        {
            if (stopping.IsCancellationRequested || target is null
                || !target.BrowserURLAllowed || target.Element is null
                || targets.Resolve(handle, session) != target)
            {
                return false;
            }
            return TargetNative.GetForegroundWindow()
                == target.Identity.Window;
        }
        bool Focused()
        {
            if (!Allowed())
            {
                return false;
            }
            // Unlike page text, a block reason is written to stderr before focus is refused.
            string? reason = targets.InputBlocked(target!, out _);
            if (reason is not null)
            {
                Console.Error.WriteLine("BROWSER_URL_BLOCKED:" + reason);
            }
            return reason is null;
        }
        string? url = null;
        try
        {
            if (target is not null)
            {
                // Unlike page text, no browser consent list is checked, and the read starts
                // without a prior Allowed check; the reader receives both callbacks.
                url = await browserContext.Read(target, Allowed, Focused);
            }
        }
        catch (Exception exception)
        when (ContextRead.Failed(exception)
            || exception is System.ComponentModel.Win32Exception)
        {
        }
        if (stopping.IsCancellationRequested)
        {
            return;
        }
        // Focused is re-checked after the read, so a URL read from a window that has since lost
        // focus is reported as unavailable.
        object value = url is not null && Focused()
            ? new
            {
                status = "available",
                url
            }
            : new
            {
                status = "unavailable"
            };
        Emit("BrowserURLCaptured", new
        {
            sessionId = session,
            value
        }, message.RequestId);
    }

    private async Task CaptureScreenText(ContractMessage message)
    {
        string session = message.Payload.SessionId;
        string handle = message.Payload.TargetHandle;
        CapturedTarget? target = targets.Resolve(handle, session);
        bool Allowed()
        {
            // Gated by ScreenOCRAllowed; otherwise the checks match the browser readers.
            if (stopping.IsCancellationRequested || target is null
                || !target.ScreenOCRAllowed || target.Element is null
                || targets.Resolve(handle, session) != target)
            {
                return false;
            }
            return TargetNative.GetForegroundWindow()
                == target.Identity.Window;
        }
        string? text = null;
        // IO, invalid-operation and Win32 failures leave text null and give an unavailable reply;
        // any other exception faults the detached task without a reply.
        try
        {
            if (target is not null && Allowed())
            {
                // The reader gets only Allowed. The input-block check is made once, after the
                // read.
                text = await screenContext.Read(target, Allowed);
            }
        }
        catch (Exception exception)
        when (exception is IOException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
        }
        if (stopping.IsCancellationRequested)
        {
            return;
        }
        // The text is sent only if the target is still allowed and not input-blocked when the read
        // ends.
        object value =
            text is not null
            && Allowed()
            && targets.InputBlocked(target!, out _) is null
                ? new
                {
                    status = "available",
                    text
                }
                : new
                {
                    status = "unavailable"
                };
        Emit(
            "ScreenTextCaptured",
            new
            {
                sessionId = session,
                value
            },
            message.RequestId
        );
    }

    private async Task CaptureScreenshot(ContractMessage message)
    {
        string session = message.Payload.SessionId;
        string handle = message.Payload.TargetHandle;
        CapturedTarget? target = targets.Resolve(handle, session);
        bool Allowed()
        {
            // Gated by ScreenScreenshotAllowed; otherwise the checks match the OCR reader.
            if (stopping.IsCancellationRequested || target is null
                || !target.ScreenScreenshotAllowed || target.Element is null
                || targets.Resolve(handle, session) != target)
            {
                return false;
            }
            return TargetNative.GetForegroundWindow()
                == target.Identity.Window;
        }
        string? image = null;
        try
        {
            if (target is not null && Allowed())
            {
                // A separate screen context from OCR, so Stop and ReleaseTarget close or cancel it
                // independently.
                image = await screenshotContext.Read(
                    target,
                    Allowed,
                    allowScreenshot: true
                );
            }
        }
        catch (Exception exception)
        when (exception is IOException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
        }
        if (stopping.IsCancellationRequested)
        {
            return;
        }
        // The image string goes out as data with a fixed image/jpeg type, and only after the same
        // allowed and input-block checks as OCR text.
        object value =
            image is not null
            && Allowed()
            && targets.InputBlocked(target!, out _) is null
                ? new
                {
                    status = "available",
                    image = new
                    {
                        mimeType = "image/jpeg",
                        data = image
                    }
                }
                : new
                {
                    status = "unavailable"
                };
        Emit(
            "ScreenshotCaptured",
            new
            {
                sessionId = session,
                value
            },
            message.RequestId
        );
    }

    /// <summary>
    /// Formats nanosecond values as invariant decimal strings: 1500000000 becomes "1500000000" with
    /// no group separators in any culture.
    /// </summary>
    private static string Ns(ulong value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// accessibility and postEvents follow Environment.UserInteractive; inputMonitoring is always
    /// unavailable.
    /// </summary>
    private static object Permissions()
    {
        return new
        {
            accessibility = Environment.UserInteractive ? "granted" : "unavailable",
            inputMonitoring = "unavailable",
            postEvents = Environment.UserInteractive ? "granted" : "unavailable"
        };
    }

    /// <summary>
    /// Builds the envelope as a dictionary, serializes it, parses it into a ContractMessage and
    /// serializes that again, so every outgoing frame passes through the contract's own JSON form.
    /// </summary>
    private string Frame(string type, object payload, string? requestId = null)
    {
        Dictionary<string, object> message = new()
        {
            ["protocolVersion"] = 1,
            ["helperInstanceId"] = instance,
            ["messageType"] = type,
            ["payload"] = payload
        };
        // requestId appears only in replies; unsolicited frames such as Heartbeat, KeyEvent and
        // MicSituation carry none.
        if (requestId is not null)
        {
            message["requestId"] = requestId;
        }
        string json = JsonSerializer.Serialize(message);
        return Serialize.ToJson(
            ContractMessage.FromJson(json)
        );
    }

    private void Emit(string type, object payload, string? requestId = null)
    {
        // Never waits: if the 64-frame queue is full, or the channel has been completed, the host
        // is stopped with code 79 and the caller gets an exception.
        if (!output.Writer.TryWrite(Frame(type, payload, requestId)))
        {
            Stop(79);
            throw new InvalidOperationException("SYSTEM_OUTPUT_QUEUE_FULL");
        }
    }

    /// <summary>
    /// Safe to call more than once. CompareExchange keeps only the first nonzero code, so Stop(80)
    /// followed by Stop(79) leaves 80. Both screen contexts are closed before the token is
    /// cancelled.
    /// </summary>
    private void Stop(int code)
    {
        if (code != 0)
        {
            Interlocked.CompareExchange(ref exitCode, code, 0);
        }
        screenContext.Close();
        screenshotContext.Close();
        stopping.Cancel();
    }

    private void Ack(ContractMessage message)
    {
        // The reply names the request's message type, for example "CancelPaste".
        Emit(
            "Ack",
            new
            {
                type = message.MessageType.ToString()
            },
            message.RequestId
        );
    }

    private object State(KeySnapshot? snapshot = null)
    {
        // secureInput is always false; tapEnabled reports whether the hook exists and is enabled.
        Dictionary<string, object> state = new()
        {
            ["secureInput"] = false,
            ["tapEnabled"] = hook?.Enabled ?? false,
            ["permissions"] = Permissions()
        };
        if (snapshot is KeySnapshot current)
        {
            state["gap"] = current.Gap;
            // pressedKeys lists each code from 0 to 255 that the snapshot contains, so a snapshot
            // holding 16 and 65 gives [16, 65].
            state["keyState"] = new
            {
                pressedKeys = Enumerable.Range(0, 256).Where(current.Contains).ToArray(),
                hotkeyDown = current.HotkeyDown,
                hotkeyTimestamp = Ns(current.HotkeyTimestamp),
                cancelCount = current.CancelCount,
                cancelTimestamp = Ns(current.CancelTimestamp)
            };
        }
        return state;
    }

    /// <summary>
    /// Queued reply frames are written before any key event. Key events and state frames are
    /// written straight to the console, so the 64-frame limit never applies to them.
    /// </summary>
    private async Task WriteOutput()
    {
        try
        {
            while (true)
            {
                if (output.Reader.TryRead(out string? frame))
                {
                    Console.WriteLine(frame);
                    continue;
                }
                // The loop ends only when the channel is completed and has no frames left.
                if (output.Reader.Completion.IsCompleted)
                {
                    break;
                }
                // A return of 2 is written as a HelperState frame for the snapshot, 1 as a
                // KeyEvent frame; any other value makes the loop wait 5 ms.
                int read = events.Read(out KeyEvent keyEvent, out KeySnapshot snapshot);
                if (read == 2)
                {
                    Console.WriteLine(Frame("HelperState", State(snapshot)));
                }
                else if (read == 1)
                {
                    Console.WriteLine(
                        Frame(
                            "KeyEvent",
                            new
                            {
                                sequence = keyEvent.Sequence,
                                kind = keyEvent.Kind.ToString().ToLowerInvariant(),
                                keyCode = keyEvent.KeyCode,
                                modifiers = keyEvent.Modifiers,
                                repeat = keyEvent.Repeat,
                                swallowed = keyEvent.Swallowed,
                                timestamp = Ns(keyEvent.Timestamp)
                            }
                        )
                    );
                }
                else
                {
                    await Task.Delay(5);
                }
            }
        }
        catch (Exception exception)
        {
            // Any console write failure stops the host with code 79.
            Console.Error.WriteLine("SYSTEM_OUTPUT_FAILED:" + exception.GetType().Name);
            Stop(79);
        }
    }

    private async Task Monitor(Process owner)
    {
        try
        {
            // Starts at now, so the first heartbeat goes out on the first tick that passes the
            // clock check.
            ulong nextHeartbeat = MainClock.Now();
            // The last serialized microphone list and the last logged error type, so MicSituation
            // frames and error lines appear only on change.
            string? microphoneState = null;
            string? microphoneError = null;
            while (!stopping.IsCancellationRequested)
            {
                // On Stop, the delay throws OperationCanceledException, which ends the loop
                // quietly.
                await Task.Delay(100, stopping.Token);
                // Owner exit ends the host normally with code 0.
                if (owner.HasExited)
                {
                    Stop(0);
                    break;
                }
                // A failed hook, observer or clipboard stops with code 80.
                if (hook?.Failed == true || raw?.Failed == true || clipboard?.Failed == true)
                {
                    Stop(80);
                    break;
                }
                ulong now = MainClock.Now();
                // Needs both components and a synced clock; until ClockSyncApply succeeds, health
                // checks, heartbeats and microphone reports are all skipped.
                if (hook is KeyboardHook keyboard
                    && raw is RawKeyboardObserver observer
                    && clock.TryConvert(now, out ulong mainRaw)
                )
                {
                    if (health.ShouldReinstall(observer.Count, keyboard.PassedCount, (long)now))
                    {
                        keyboard.RequestReinstall();
                    }
                    if (now >= nextHeartbeat)
                    {
                        // The heartbeat carries the converted clock value, not the local reading.
                        Emit("Heartbeat", new
                        {
                            mainMonotonicNs = Ns(mainRaw)
                        });
                        // The next heartbeat is 1,000,000,000 ns later by the local clock; with
                        // 100 ms ticks this gives one roughly every 1.0 to 1.1 s.
                        nextHeartbeat = now + 1_000_000_000UL;
                        // Starts empty, so a failed read is reported as an empty list.
                        string[] microphones = [];
                        try
                        {
                            microphones = MicrophoneSituation.Read(ownerPid);
                            microphoneError = null;
                        }
                        catch (Exception exception)
                        when (exception is COMException or UnauthorizedAccessException
                            or InvalidOperationException or ArgumentException
                            or System.ComponentModel.Win32Exception)
                        {
                            string failure = exception.GetType().Name;
                            // Logs a failure type only when it differs from the last one; a
                            // successful read clears it, so a repeat after recovery is logged
                            // again.
                            if (failure != microphoneError)
                            {
                                microphoneError = failure;
                                Console.Error.WriteLine(
                                    "MIC_SITUATION_UNAVAILABLE:" + failure
                                );
                            }
                        }
                        // Compared as JSON text. The stored state starts null, so the first tick
                        // emits even an empty list ("[]"); after that only changes are emitted.
                        string serialized = JsonSerializer.Serialize(microphones);
                        if (serialized != microphoneState)
                        {
                            microphoneState = serialized;
                            Emit(
                                "MicSituation",
                                new
                                {
                                    bundleIds = microphones,
                                    hotplug = false,
                                    changed = false
                                }
                            );
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other monitor failure stops with code 80.
            Console.Error.WriteLine("SYSTEM_MONITOR_FAILED:" + exception.GetType().Name);
            Stop(80);
        }
    }

    private async Task Handle(ContractMessage message)
    {
        Schema payload = message.Payload;
        switch (message.MessageType)
        {
            case MessageType.PasteText:
                // AppleScript pasting is rejected with its own code before any clipboard or paste
                // object is created.
                if (payload.UseAppleScript == true)
                {
                    Emit(
                        "Error",
                        new
                        {
                            code = "APPLESCRIPT_MACOS_ONLY",
                            message = "AppleScript-Einfügen ist nur auf macOS verfügbar."
                        },
                        message.RequestId
                    );
                    break;
                }
                // Both are created on first use and reused afterward; the paste service reports
                // through Emit itself.
                clipboard ??= new ClipboardTransaction(null);
                paste ??= new PasteService(targets, Emit, clipboard);
                // Start returns false when a paste is already active, which gives PASTE_BUSY. A
                // missing Routing throws on Value and is logged by the input loop, and
                // RestoreDelay defaults to 1.0.
                if (!paste.Start(
                        payload.PasteId,
                        payload.SessionId,
                        payload.Text,
                        payload.TargetHandle,
                        payload.Routing!.Value.ToString(),
                        message.RequestId,
                        payload.RestoreDelay ?? 1.0
                    ))
                {
                    Emit(
                        "Error",
                        new
                        {
                            code = "PASTE_BUSY",
                            message = "Einfügen ist bereits aktiv."
                        },
                        message.RequestId
                    );
                }
                break;
            case MessageType.CancelPaste:
                // Acked even when no paste service exists yet or the id does not match.
                paste?.Cancel(payload.PasteId);
                Ack(message);
                break;
            case MessageType.CopyText:
                clipboard ??= new ClipboardTransaction(null);
                // Copy is awaited for up to 2 s; a timeout escapes to the input loop and gets no
                // reply.
                try
                {
                    await clipboard.Copy(payload.Text!)
                        .WaitAsync(TimeSpan.FromSeconds(2));
                    Ack(message);
                }
                catch (InvalidOperationException exception)
                when (exception.Message == "CLIPBOARD_TRANSACTION_ACTIVE")
                {
                    // The exception message picks the code: CLIPBOARD_TRANSACTION_ACTIVE maps to
                    // CLIPBOARD_BUSY, and CLIPBOARD_BUSY maps to CLIPBOARD_WRITE_FAILED only while
                    // the clipboard has not failed. Everything else propagates.
                    Emit(
                        "Error",
                        new
                        {
                            code = "CLIPBOARD_BUSY",
                            message = "Eine Einfügung verwendet noch die Zwischenablage."
                        },
                        message.RequestId
                    );
                }
                catch (InvalidOperationException exception)
                when (!clipboard.Failed && exception.Message == "CLIPBOARD_BUSY")
                {
                    Emit(
                        "Error",
                        new
                        {
                            code = "CLIPBOARD_WRITE_FAILED",
                            message = "Zwischenablage nicht verfügbar."
                        },
                        message.RequestId
                    );
                }
                break;
            case MessageType.CaptureTarget:
                // Each context flag counts only when ContextCapture is present and Enabled, and
                // nullable flags default to false. This call is awaited, so later frames wait for
                // it.
                object captured = await targets.CaptureBounded(
                    payload.SessionId!,
                    payload.ContextCapture?.Enabled == true
                        && payload.ContextCapture.SelectedText,
                    payload.ContextCapture?.Enabled == true
                        && payload.ContextCapture.CursorPosition,
                    payload.ContextCapture?.Enabled == true
                        && (payload.ContextCapture.Application ?? false),
                    payload.ContextCapture?.Enabled == true
                        && (payload.ContextCapture.Clipboard ?? false),
                    payload.ContextCapture?.Enabled == true
                        && (payload.ContextCapture.InputField ?? false),
                    payload.ContextCapture?.Enabled == true
                        && (payload.ContextCapture.AxTreeNames ?? false),
                    payload.ContextCapture?.Enabled == true
                        && (payload.ContextCapture.Url ?? false),
                    payload.ContextCapture?.Enabled == true
                        && (payload.ContextCapture.ScreenOcr ?? false),
                    payload.ContextCapture?.Enabled == true
                        && (payload.ContextCapture.OcrFallback ?? false),
                    payload.ContextCapture?.Enabled == true
                        && (payload.ContextCapture.Screenshot ?? false),
                    payload.ObserveCorrections ?? false
                );
                Emit("TargetCaptured", captured, message.RequestId);
                break;
            case MessageType.ReadCorrectionField:
                // These reads run detached: Handle returns at once and each task sends its own
                // reply, so replies can arrive after replies to later requests.
                _ = ReadCorrectionField(message);
                break;
            case MessageType.CaptureBrowserContent:
                _ = CaptureBrowserContent(message);
                break;
            case MessageType.CaptureBrowserUrl:
                _ = CaptureBrowserURL(message);
                break;
            case MessageType.ExtractContextNames:
                _ = ExtractContextNames(message);
                break;
            case MessageType.CancelContextNames:
                // Cancels only a running request for the same session, but the Ack is sent in
                // every case.
                if (nameRequest is NameRequest names && names.Session == payload.SessionId)
                {
                    names.Cancel();
                }
                Ack(message);
                break;
            case MessageType.CaptureScreenText:
                _ = CaptureScreenText(message);
                break;
            case MessageType.CaptureScreenshot:
                _ = CaptureScreenshot(message);
                break;
            case MessageType.ReleaseTarget:
                // Screen reads for the session are cancelled first. Release goes through the paste
                // service once it exists, otherwise straight to the registry.
                screenContext.Cancel(payload.SessionId!);
                screenshotContext.Cancel(payload.SessionId!);
                if (paste is not null)
                {
                    paste.Release(payload.SessionId!);
                }
                else
                {
                    targets.Release(payload.SessionId!);
                }
                Ack(message);
                break;
            case MessageType.ActivateWindow:
                _ = ActivateWindow(message);
                break;
            case MessageType.Ping:
                Emit(
                    "Ping",
                    new
                    {
                        sequence = payload.Sequence
                    },
                    message.RequestId
                );
                break;
            case MessageType.CollectGarbage:
                // A null result from Collect means the host was not created with collectGarbage
                // enabled in the way Collect requires, and the reply is TEST_MODE_REQUIRED.
                if (ForcedCollection.Collect(collectGarbage) is long collected)
                {
                    Emit(
                        "GarbageCollected",
                        new
                        {
                            blockedGeneration2 = collected
                        },
                        message.RequestId
                    );
                }
                else
                {
                    Emit(
                        "Error",
                        new
                        {
                            code = "TEST_MODE_REQUIRED",
                            message = "Nur im Testmodus verfügbar."
                        },
                        message.RequestId
                    );
                }
                break;
            case MessageType.QueryReady:
                // ready requires the hook to be enabled and not failed, the observer to exist and
                // not be failed, and the clock to be synced.
                Emit(
                    "IsReady",
                    new
                    {
                        ready = hook?.Enabled == true
                            && hook.Failed == false
                            && raw?.Failed == false
                            && clock.TryConvert(MainClock.Now(), out _)
                    },
                    message.RequestId
                );
                break;
            case MessageType.GetBrowserAccess:
                Emit("BrowserAccess", new
                {
                    apps = BrowserAccess.Installed()
                }, message.RequestId);
                break;
            case MessageType.SetBrowserAccess:
                // Setting browser access is always refused on this platform.
                Emit("Error", new
                {
                    code = "BROWSER_ACCESS_UNSUPPORTED",
                    message = "Windows-Kontextfreigaben werden von Audict verwaltet."
                }, message.RequestId);
                break;
            case MessageType.GetOutputVolume:
            case MessageType.SetOutputVolume:
                try
                {
                    // Get reads the current state; Set writes DeviceId, Volume and Muted, all
                    // required, and replies with the state that Write returns.
                    OutputVolumeState volume =
                        message.MessageType == MessageType.GetOutputVolume
                        ? SystemOutputVolume.Read()
                        : SystemOutputVolume.Write(
                            payload.DeviceId!,
                            payload.Volume!.Value,
                            payload.Muted!.Value
                        );
                    Emit(
                        "OutputVolume",
                        new
                        {
                            deviceId = volume.DeviceId,
                            volume = volume.Volume,
                            muted = volume.Muted
                        },
                        message.RequestId
                    );
                }
                catch (Exception exception)
                when (exception is COMException or InvalidOperationException or ArgumentException)
                {
                    // COM, invalid-operation and argument failures are reported; any other
                    // exception reaches the input loop without a reply.
                    Emit("Error", new
                    {
                        code = "OUTPUT_VOLUME_UNAVAILABLE",
                        message = "Systemlautstaerke konnte nicht geaendert werden."
                    }, message.RequestId);
                }
                break;
            case MessageType.GetPermissions:
                Emit(
                    "Permissions",
                    Permissions(),
                    message.RequestId
                );
                break;
            case MessageType.ClockSync:
                // Echoes the caller's t0 and adds the local MainClock time as t1.
                Emit(
                    "ClockSyncReply",
                    new
                    {
                        t0 = payload.T0,
                        t1 = Ns(MainClock.Now())
                    },
                    message.RequestId
                );
                break;
            case MessageType.ClockSyncApply:
                // Both values are parsed as invariant decimals; bad or missing values throw, get
                // logged by the input loop, and receive no Ack.
                clock.Apply(
                    ulong.Parse(payload.MainNs!, CultureInfo.InvariantCulture),
                    ulong.Parse(payload.PeerNs!, CultureInfo.InvariantCulture)
                );
                Ack(message);
                break;
            case MessageType.GetSystemHotkeys:
                // Fixed reply: supported with no conflicts.
                Emit(
                    "SystemHotkeys",
                    new
                    {
                        supported = true,
                        conflicts = Array.Empty<object>()
                    },
                    message.RequestId
                );
                break;
            case MessageType.GetKeyNames:
                Emit(
                    "KeyNames",
                    new
                    {
                        entries = SystemKeyNames.Read()
                    },
                    message.RequestId
                );
                break;
            case MessageType.UpdateHotkeyConfig:
                // Waits up to 2 s for the hook to apply the new shortcuts and mode; a timeout
                // means no Ack.
                await hook!.UpdateState(
                    state =>
                        state.Configure(payload.Shortcuts!, payload.Mode!.Value)
                )
                    .WaitAsync(TimeSpan.FromSeconds(2));
                Ack(message);
                break;
            case MessageType.UpdateDictationState:
                // The registry flag is set before the hook state is updated; DictationActive,
                // OwnWindowFocused and Suspended are all required.
                targets.OwnWindowFocused = payload.OwnWindowFocused!.Value;
                await hook!.UpdateState(
                    state =>
                    {
                        state.DictationActive = payload.DictationActive!.Value;
                        state.OwnWindowFocused = payload.OwnWindowFocused!.Value;
                        state.Suspended = payload.Suspended!.Value;
                    }
                )
                    .WaitAsync(TimeSpan.FromSeconds(2));
                Ack(message);
                break;
            case MessageType.CheckStaleKeys:
                // Returns the key codes the hook still holds as pressed, waiting up to 2 s.
                int[] stale = await hook!.PressedKeys()
                    .WaitAsync(TimeSpan.FromSeconds(2));
                Emit("StaleKeys", new { keyCodes = stale }, message.RequestId);
                break;
            default:
                // Any message type without a case above gets COMMAND_NOT_CONNECTED.
                Emit(
                    "Error",
                    new
                    {
                        code = "COMMAND_NOT_CONNECTED",
                        message = "Dieser Systemauftrag ist noch nicht angeschlossen."
                    },
                    message.RequestId
                );
                break;
        }
    }
}
