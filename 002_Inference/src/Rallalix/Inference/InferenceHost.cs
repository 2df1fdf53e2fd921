/*
 * Runs a helper process that reads newline-framed JSON commands from standard input and writes
 * JSON envelopes to standard output. The first frame must be a hello. After that, commands go into
 * a bounded channel and a single worker loop runs them in order: loading or unloading a model,
 * preparing vocabulary, or transcribing audio with the Parakeet engine or the other engine. Cancel
 * requests bypass the queue and are handled directly on the reading loop. Per-session cancellation
 * sources live in a dictionary guarded by a shared lock, which also guards the heartbeat time
 * anchor and the closing flag. A one-second timer sends heartbeats while the owner process lives;
 * once it exits, the helper cancels all work and exits after the worker finishes or two seconds
 * pass.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

using Rallalix.Contract;

namespace Rallalix.Inference;

internal sealed class InferenceHost : IDisposable
{
    private string root;
    private int ownerPid;
    private bool collectGarbage;
    private readonly string instance;
    /// <summary>
    /// gate guards sessions, anchor and closing; output only serializes console writes, so lines
    /// from the worker, the timer and the reader never interleave.
    /// </summary>
    private readonly object gate, output;
    /// <summary>
    /// Entries are added by the reader before a Transcribe is queued and removed by the worker when
    /// it finishes, or by the reader when the queue rejects the message.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> sessions;
    private readonly Engine engine;
    private readonly ParakeetEngine parakeet;
    private readonly SilenceRemoval silence;
    private readonly string[] engines;
    private readonly Channel<ContractMessage> commands;
    /// <summary>
    /// Wall-clock nanoseconds paired with the monotonic reading taken at handshake; it stays null
    /// until a hello is accepted, so no heartbeat is sent before that.
    /// </summary>
    private (ulong Wall, ulong Monotonic)? anchor;
    private bool closing;

    public InferenceHost(string root, int ownerPid, bool collectGarbage = false)
    {
        this.root = root;
        this.ownerPid = ownerPid;
        this.collectGarbage = collectGarbage;
        instance = Guid.NewGuid().ToString();
        gate = new();
        output = new();
        sessions = [];
        engine = new(null);
        parakeet = new();
        silence = new();
        engines = AdvertisedEngines(Sherpa.IsRuntimeAvailable());
        // With capacity 64, TryWrite fails once 64 commands are waiting, and the sender gets a
        // BUSY error.
        commands = Channel.CreateBounded<ContractMessage>(64);
    }

    /// <summary>
    /// LoadModel rejects any engine missing from this list, so Parakeet is only offered when its
    /// runtime is present.
    /// </summary>
    public static string[] AdvertisedEngines(bool parakeetRuntime)
        => parakeetRuntime ? ["whisperCpp", "parakeet"] : ["whisperCpp"];

    /// <summary>
    /// UInt128 keeps ticks times 1e9 from overflowing: at a 10 MHz frequency, ulong would overflow
    /// after about 1.8e10 ticks (about 30 minutes), whereas 10,000,000 ticks here give exactly 1e9
    /// ns.
    /// </summary>
    private static ulong Now()
        => (ulong)((UInt128)(ulong)Stopwatch.GetTimestamp() * 1_000_000_000 / (ulong)Stopwatch.Frequency);

    private void Emit(string type, object payload, string? requestId = null)
    {
        Dictionary<string, object?> envelope = new()
        {
            ["protocolVersion"] = 1,
            ["helperInstanceId"] = instance,
            ["messageType"] = type,
            ["payload"] = payload,
        };
        if (requestId is not null) envelope["requestId"] = requestId;
        // The envelope is parsed back through ContractMessage and reserialized, so output goes
        // through the same contract model as input.
        var text = Serialize.ToJson(ContractMessage.FromJson(JsonSerializer.Serialize(envelope)));
        lock (output) Console.WriteLine(text);
    }

    private void Ack(ContractMessage message) => Emit("Ack", new { acknowledgedMessageType = message.MessageType.ToString() }, message.RequestId);

    /// <summary>
    /// Only the code varies; the user-facing message is always the same fixed text.
    /// </summary>
    private void Fail(ContractMessage message, string code) => Emit("Error", new { safeCode = code, safeMessage = "Lokale Erkennung fehlgeschlagen." }, message.RequestId);

    /// <summary>
    /// Setting closing also stops any further heartbeats.
    /// </summary>
    private void CancelAll()
    {
        lock (gate)
        {
            closing = true;
            foreach (var cancellation in sessions.Values) cancellation.Cancel();
        }
    }

    /// <summary>
    /// As the only consumer, it runs commands strictly in arrival order; every exception becomes an
    /// Error reply, so the loop keeps running.
    /// </summary>
    private async Task Work()
    {
        await foreach (var message in commands.Reader.ReadAllAsync())
        {
            var payload = message.Payload;
            CancellationTokenSource? cancellation = null;
            try
            {
                switch (message.MessageType)
                {
                    case MessageType.Ping:
                        Ack(message);
                        break;
                    case MessageType.LoadModel:
                        string? selectedEngine = payload.Engine == InferenceEngine.Parakeet ? "parakeet" : payload.Engine == InferenceEngine.WhisperCpp ? "whisperCpp" : null;
                        if (selectedEngine is null || !engines.Contains(selectedEngine))
                        {
                            Fail(message, "ENGINE_UNAVAILABLE");
                            break;
                        }
                        Emit("ModelProgress", new { modelId = payload.ModelId, percent = 0, safeStatus = "loading" }, message.RequestId);
                        // Both engines are unloaded first, so after a successful load only the
                        // selected one is loaded.
                        UnloadAll();
                        if (selectedEngine == "parakeet") parakeet.Load(payload.Path!, payload.Hotwords == true);
                        else engine.Load(payload.Path!);
                        Emit("ModelProgress", new { modelId = payload.ModelId, percent = 1, safeStatus = "ready" }, message.RequestId);
                        break;
                    case MessageType.UnloadModel:
                        UnloadAll();
                        Ack(message);
                        break;
                    case MessageType.PrepareVocabulary:
                        // The vocabulary only switches Parakeet's mode, based on whether any
                        // hotwords remain; the reply is always an Ack.
                        if (parakeet.IsLoaded) parakeet.PrepareMode(ParakeetEngine.Hotwords(payload.Vocabulary ?? []).Length != 0);
                        Ack(message);
                        break;
                    case MessageType.Transcribe:
                        var sessionId = payload.SessionId!;
                        // The reader registers the session before queueing, so the lookup finds
                        // it; if it were missing, the KeyNotFoundException would skip the inner
                        // finally and be reported as TRANSCRIPTION_FAILED.
                        lock (gate) cancellation = sessions[sessionId];
                        try
                        {
                            // A cancel may have arrived while the command was still waiting in the
                            // queue.
                            cancellation.Token.ThrowIfCancellationRequested();
                            bool vadUnavailable = false;
                            var vocabulary = payload.Vocabulary?.ToArray() ?? [];
                            (string Text, double AudioMs, double InferenceMs) result;
                            // Parakeet takes priority whenever it is loaded; only the other engine
                            // receives the language. When VadEnabled is not true, no silence
                            // callback is passed.
                            if (parakeet.IsLoaded)
                                result = await parakeet.Transcribe(root, sessionId, payload.AudioPath!, vocabulary, payload.VadEnabled == true ? samples =>
                                {
                                    var (processed, unavailable) = silence.Process(samples, cancellation.Token);
                                    vadUnavailable = unavailable;
                                    return processed;
                                } : null, cancellation.Token);
                            else
                                result = await engine.Transcribe(root, sessionId, payload.AudioPath!, payload.Language, vocabulary, payload.VadEnabled == true ? samples =>
                                {
                                    var (processed, unavailable) = silence.Process(samples, cancellation.Token);
                                    vadUnavailable = unavailable;
                                    return processed;
                                } : null, cancellation.Token);
                            // Checking under the same lock the cancel path uses means a cancel
                            // either lands before this point and yields CANCELLED, or lands after
                            // the result has been sent.
                            lock (gate)
                            {
                                cancellation.Token.ThrowIfCancellationRequested();
                                Emit("TranscriptionResult", new { sessionId, text = result.Text, warningCodes = vadUnavailable ? new[] { "VAD_UNAVAILABLE" } : Array.Empty<string>(), durations = new { audioMs = result.AudioMs, inferenceMs = result.InferenceMs } }, message.RequestId);
                            }
                        }
                        finally
                        {
                            // Runs on success and failure alike; a later cancel for this id finds
                            // no entry and only gets an Ack.
                            lock (gate)
                            {
                                sessions.Remove(sessionId);
                                cancellation.Dispose();
                            }
                        }
                        break;
                    case MessageType.Shutdown:
                        UnloadAll();
                        Ack(message);
                        break;
                    case MessageType.CollectGarbage:
                        // A null result means forced collection is not allowed, which depends on
                        // the constructor flag.
                        if (ForcedCollection.Collect(collectGarbage) is long bytes)
                            Emit("GarbageCollected", new { bytes }, message.RequestId);
                        else
                            Fail(message, "TEST_MODE_REQUIRED");
                        break;
                    default:
                        Fail(message, "UNKNOWN_COMMAND");
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                Fail(message, "CANCELLED");
            }
            catch (NoSpeechException)
            {
                Fail(message, "NO_SPEECH");
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("INFERENCE_COMMAND_FAILED:" + exception.GetType().Name);
                // Only the exception type name goes to standard error; the code depends on whether
                // the command was a load-type command.
                Fail(message, message.MessageType is MessageType.LoadModel or MessageType.PrepareVocabulary ? "MODEL_LOAD_FAILED" : "TRANSCRIPTION_FAILED");
            }
        }
    }

    /// <summary>
    /// Projects current monotonic time onto the wall timeline: for example, anchor (5,000, 1,000)
    /// and now 1,600 give 5,000 + 600 = 5,600. The beat is skipped if the result would overflow or
    /// go below zero.
    /// </summary>
    private void Heartbeat()
    {
        (ulong Wall, ulong Monotonic)? current;
        lock (gate)
        {
            if (closing) return;
            current = anchor;
        }
        if (current is not { } value) return;
        ulong now = Now(), wall;
        if (now >= value.Monotonic)
        {
            if (ulong.MaxValue - value.Wall < now - value.Monotonic) return;
            wall = value.Wall + (now - value.Monotonic);
        }
        else
        {
            if (value.Wall < value.Monotonic - now) return;
            wall = value.Wall - (value.Monotonic - now);
        }
        Emit("Heartbeat", new { monotonicTimeNs = wall.ToString(CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// The worker and timer start before the handshake; when standard input ends, the timer stops,
    /// the queue is completed and the worker drains what was already queued.
    /// </summary>
    public async Task<int> Run()
    {
        Task worker = Work();
        var owner = Process.GetProcessById(ownerPid);
        int parentGone = 0;
        // Fires immediately and then every 1000 ms; the Interlocked exchange makes the shutdown
        // path run only once even if ticks overlap.
        Timer timer = new(_ =>
        {
            if (!owner.HasExited) Heartbeat();
            else if (Interlocked.Exchange(ref parentGone, 1) == 0)
            {
                CancelAll();
                commands.Writer.TryComplete();
                _ = Task.Run(async () =>
                {
                    // Waits up to 2000 ms for the worker before exiting with code 0.
                    await Task.WhenAny(worker, Task.Delay(2000));
                    Environment.Exit(0);
                });
            }
        }, null, 0, 1000);
        FrameReader reader = new(Console.OpenStandardInput(), 1_048_576);
        JsonObject? handshake = null;
        // A first frame that is not UTF-8 JSON counts as missing.
        try
        {
            var first = await reader.ReadLineAsync();
            handshake = first is null ? null : JsonSerializer.Deserialize<JsonObject>(first);
        }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException) { }
        // A first frame that is missing or is not a hello stops the helper from processing any
        // further input.
        if (handshake?["messageType"]?.GetValue<string>() != "hello")
            Emit("Error", new { safeCode = "CORRUPT_PROTOCOL", safeMessage = "Protokollstart blockiert." });
        else
        {
            // The reply echoes the hello's requestId and lists the available engines.
            Emit("hello", new { owner = "Inference", state = "accepted", engines }, handshake["requestId"]?.GetValue<string>());
            var payload = handshake["payload"]!.AsObject();
            // The value is accepted only as an integer from 0 to uint.MaxValue; anything else
            // becomes 0.
            long ownerCreated = payload["ownerCreatedMonotonicNs"]?.AsValue().TryGetValue<long>(out var created) == true && created is >= 0 and <= uint.MaxValue ? created : 0;
            ulong monotonicReceived = Now();
            ulong wallReceived = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000;
            // For example, ownerCreated 2,000,000,000 and monotonicReceived 5,000,000,000 give an
            // age of 3,000,000,000, which is added to the current wall time in the anchor.
            ulong ownerAge = monotonicReceived > (ulong)ownerCreated ? monotonicReceived - (ulong)ownerCreated : 0;
            lock (gate) anchor = (wallReceived + ownerAge, monotonicReceived);
            // On a Restart hello, a ProcessExit with reason 2 is sent, tied to
            // processExitRequestId.
            if (handshake["event"]?.GetValue<string>() == "Restart")
                Emit("ProcessExit", new { sourcePid = ownerPid, helperInstanceId = instance, exitCode = 0, reason = 2, hadActiveSession = false }, (string)handshake["processExitRequestId"]!);
            string? json;
            while ((json = await reader.ReadLineAsync()) is not null)
            {
                var message = ContractMessage.FromJson(json);
                // Handled inline so the cancel reaches a running transcription instead of waiting
                // behind it in the queue; unknown ids are still acknowledged.
                if (message.MessageType == MessageType.CancelTranscription)
                {
                    lock (gate)
                        if (message.Payload.SessionId is { } cancelled && sessions.TryGetValue(cancelled, out var session)) session.Cancel();
                    Ack(message);
                    continue;
                }
                if (message.MessageType == MessageType.Transcribe)
                    lock (gate) sessions[message.Payload.SessionId!] = new CancellationTokenSource();
                if (!commands.Writer.TryWrite(message))
                {
                    // The source created for a rejected Transcribe is removed and disposed so it
                    // does not remain in the dictionary.
                    if (message.MessageType == MessageType.Transcribe)
                        lock (gate)
                            if (sessions.Remove(message.Payload.SessionId!, out var dropped)) dropped.Dispose();
                    Fail(message, "BUSY");
                }
            }
        }
        timer.Dispose();
        commands.Writer.TryComplete();
        await worker;
        return 0;
    }

    /// <summary>
    /// Unloads both engines so that neither model stays loaded.
    /// </summary>
    private void UnloadAll()
    {
        engine.Unload();
        parakeet.Unload();
    }

    /// <summary>
    /// Releases both engines and the silence remover; session sources are not touched here.
    /// </summary>
    public void Dispose()
    {
        engine.Dispose();
        parakeet.Dispose();
        silence.Dispose();
    }
}
