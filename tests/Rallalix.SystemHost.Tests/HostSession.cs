using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

// The host writes to Console and reads a stream; tests that swap Console.Out must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rallalix.SystemHost.Tests;

/// <summary>
/// Runs the host's own Run on a pipe, without the keyboard hook and raw observer (no user32 on
/// Linux), owned by the test process, and collects the frames it writes.
/// </summary>
internal sealed class HostSession : TextWriter
{
    private readonly AnonymousPipeServerStream input = new(PipeDirection.Out);
    private readonly BlockingCollection<string> lines = new();
    private readonly TextWriter previous = Console.Out;
    public readonly Task<int> Exit;

    public HostSession(bool collectGarbage = false, bool hello = true)
    {
        Console.SetOut(this);
        var pipe = new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle);
        Exit = Task.Run(() => new SystemHost(Environment.ProcessId, collectGarbage: collectGarbage).Run(pipe, install: false));
        if (hello) Send("hello", "{\"ownerCreatedMonotonicNs\":1}", "hello-1");
    }

    public override Encoding Encoding => Encoding.UTF8;
    public override void Write(char value) { }
    public override void WriteLine(string? value) { if (value is not null) lines.Add(value); }

    public void Send(string type, string payload, string requestId)
    {
        var frame = $"{{\"protocolVersion\":1,\"helperInstanceId\":\"main\",\"messageType\":\"{type}\",\"payload\":{payload},\"requestId\":\"{requestId}\"}}\n";
        input.Write(Encoding.UTF8.GetBytes(frame));
        input.Flush();
    }

    /// <summary>The next frame of this type, skipping others; fails after five seconds.</summary>
    public JsonElement Next(string type)
    {
        while (lines.TryTake(out var line, TimeSpan.FromSeconds(5)))
        {
            var frame = JsonDocument.Parse(line).RootElement;
            if (frame.GetProperty("messageType").GetString() == type) return frame;
        }
        throw new TimeoutException(type);
    }

    /// <summary>Ends the input and returns the host's exit code.</summary>
    public int Close()
    {
        input.Dispose();
        var code = Exit.Wait(TimeSpan.FromSeconds(10)) ? Exit.Result : -1;
        Console.SetOut(previous);
        return code;
    }
}
