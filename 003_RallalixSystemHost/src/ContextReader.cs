/*
 * Runs context reads in a child copy of the current executable, started with the worker argument.
 * Each request is one space-separated line written to the child's standard input, and the reply is
 * one JSON object line read from its standard output. A single static reader is kept between
 * calls. The busy flag lets only one of Read or Prepare touch it at a time. A failed, late or
 * malformed exchange discards the child and queues a fresh start in the background.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace Rallalix.SystemHost;

internal static class ContextReader
{
    /// <summary>
    /// Only these keys may appear in a reply, each with a string value; one unknown key rejects the
    /// whole reply.
    /// </summary>
    private static readonly HashSet<string> Fields = ["status", "selectedText", "beforeCursor", "afterCursor",
        "windowTitle", "inputFieldText", "axTreeNames"];
    private static readonly HashSet<string> Statuses = ["available", "empty", "protected", "unavailable"];

    public const string WorkerArgument = "--context-read";
    public const string CrashArgument = "--test-crash";

    public static bool TestCrash { get; set; }
    public static int TestDelayMs { get; set; }

    /// <summary>
    /// Limit in characters on a reply line, 524,288, checked after reading and again in Parse.
    /// </summary>
    private const int MaximumOutput = 512 * 1024;
    private static Reader? reader;
    private static int busy;

    internal sealed record Reader(Process Child, StreamReader Output) : IDisposable
    {
        public void Dispose()
        {
            Stop(Child);
            Child.Dispose();
        }
    }

    public static Dictionary<string, object>? Read(TargetIdentity target, ContextReadFlags flags,
        CancellationToken cancellation)
    {
        // The gate is taken without waiting, so a call racing another read or Prepare logs "busy"
        // and returns null.
        if (Interlocked.Exchange(ref busy, 1) == 1) return Failed("busy");
        bool restart = false;
        try
        {
            if (TestDelayMs > 0) Thread.Sleep(TestDelayMs);
            // A worker is started only when none is kept; null from Start means the executable
            // could not be launched.
            Reader? current = reader ??= Start();
            if (current is null) return Failed("start");
            (Dictionary<string, object>? result, bool keep) = Ask(current, Request(target, flags), cancellation);
            // A child whose exchange failed or was cancelled may still owe a reply line, which
            // would be read as the answer to the next request, so it is killed and dropped.
            if (!keep)
            {
                reader = null;
                current.Dispose();
                restart = true;
            }
            return result;
        }
        finally
        {
            // The gate is released before Prepare is queued; in the other order Prepare could find
            // it still held and skip starting the new worker.
            Volatile.Write(ref busy, 0);
            if (restart) Task.Run(Prepare);
        }
    }

    public static void Prepare()
    {
        // Does nothing while a read holds the gate.
        if (Interlocked.Exchange(ref busy, 1) == 1) return;
        try
        {
            reader ??= Start();
        }
        finally
        {
            Volatile.Write(ref busy, 0);
        }
    }

    private static Dictionary<string, object>? Failed(string reason)
    {
        Console.Error.WriteLine("CONTEXT_READER_FAILED:" + reason);
        return null;
    }

    private static Reader? Start()
    {
        var started = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        started.ArgumentList.Add(WorkerArgument);
        Process child = new() { StartInfo = started };
        try
        {
            if (child.Start()) return Started(child);
        }
        catch (Win32Exception) { }
        child.Dispose();
        return null;
    }
    internal static Reader? Started(Process child)
    {
        // The helper never reads worker diagnostics; an unread pipe must not stall it.
        child.StandardError.BaseStream.CopyToAsync(Stream.Null);
        return new Reader(child, child.StandardOutput);
    }
    internal static (Dictionary<string, object>? Result, bool Continue) Ask(
        Reader current, string request, CancellationToken cancellation, TimeSpan? limit = null)
    {
        try
        {
            current.Child.StandardInput.WriteLine(request);
            current.Child.StandardInput.Flush();
        }
        catch (IOException) { return (Ended(current), false); }

        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The default 1,200 ms wait is shorter than the worker's own 1,500 ms watchdog.
        linked.CancelAfter(limit ?? TimeSpan.FromMilliseconds(1_200));
        string? response;
        try { response = current.Output.ReadLineAsync(linked.Token).AsTask().GetAwaiter().GetResult(); }
        catch (OperationCanceledException)
        {
            // Cancellation by the caller returns null without logging; only the internal limit is
            // reported as a timeout.
            return (cancellation.IsCancellationRequested ? null : Failed("timeout"), false);
        }
        if (response is null) return (Ended(current), false);
        if (response.Length > MaximumOutput) return (Failed("output"), false);
        Dictionary<string, object>? answer = Parse(response);
        return answer is null ? (Failed("output"), false) : (answer, true);
    }

    private static Dictionary<string, object>? Ended(Reader current)
    {
        // A child that has not exited within 500 ms is reported as bad output; exit code 70 from
        // the worker watchdog maps to "timeout", any other code to its hex form.
        if (!current.Child.WaitForExit(500)) return Failed("output");
        return Failed(current.Child.ExitCode == ContextReaderWorker.ProcessTimeoutExitCode
            ? "timeout" : Status(current.Child.ExitCode));
    }

    internal static Dictionary<string, object>? Parse(string data)
    {
        if (data.Length is > MaximumOutput or 0) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(data);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            Dictionary<string, object> answer = new();
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                // Duplicate keys do not fail: the later value overwrites the earlier one.
                if (!Fields.Contains(property.Name) || property.Value.ValueKind != JsonValueKind.String) return null;
                answer[property.Name] = ContextClipboard.Bound(property.Value.GetString()!);
            }
            // A reply without status, or with a status outside the four known values, is rejected.
            return answer.TryGetValue("status", out object? status) && Statuses.Contains((string)status)
                ? answer : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Eight uppercase hex digits of the unsigned bit pattern: 64 gives "0x00000040", -1 gives
    /// "0xFFFFFFFF".
    /// </summary>
    internal static string Status(int code) =>
        "0x" + ((uint)code).ToString("X8", System.Globalization.CultureInfo.InvariantCulture);

    private static void Stop(Process child)
    {
        try
        {
            // Kills the whole process tree; errors from an exited or inaccessible process are
            // ignored.
            if (!child.HasExited) child.Kill(true);
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
    }

    /// <summary>
    /// Invariant digits joined by spaces, e.g. "6699 4120 1234 s-a--", with the crash argument
    /// appended when TestCrash is set.
    /// </summary>
    internal static string Request(TargetIdentity target, ContextReadFlags flags) =>
        string.Join(' ', [target.Window.ToString(System.Globalization.CultureInfo.InvariantCulture),
            target.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            target.StartedAt.ToString(System.Globalization.CultureInfo.InvariantCulture), flags.Format(),
            .. TestCrash ? [CrashArgument] : Array.Empty<string>()]);
}
