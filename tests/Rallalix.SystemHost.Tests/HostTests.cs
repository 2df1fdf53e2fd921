using System.Globalization;
using System.Text.Json;

namespace Rallalix.SystemHost.Tests;

// The host's jobs that need no Windows call, through its own Run and Handle.
public class HostTests
{
    private static string Code(JsonElement frame) => frame.GetProperty("payload").GetProperty("code").GetString()!;

    [Fact]
    public void HelloIsAnsweredAndTheEndOfInputStopsWithZero()
    {
        var host = new HostSession();
        var hello = host.Next("hello");
        Assert.Equal("hello-1", hello.GetProperty("requestId").GetString());
        Assert.Equal("SystemHost", hello.GetProperty("payload").GetProperty("owner").GetString());
        // The end of input is a normal stop: exit code 0.
        Assert.Equal(0, host.Close());
    }

    [Fact]
    public void AFirstFrameOtherThanHelloIsCorruptProtocol()
    {
        var host = new HostSession(hello: false);
        host.Send("Ping", "{\"sequence\":1}", "p");
        Assert.Equal("CORRUPT_PROTOCOL", Code(host.Next("Error")));
        // The protocol error does not change the exit code: the end of input still gives 0.
        Assert.Equal(0, host.Close());
    }

    [Fact]
    public void PingPermissionsHotkeysAndAnUnknownCommand()
    {
        var host = new HostSession();
        host.Send("Ping", "{\"sequence\":42}", "p");
        Assert.Equal(42, host.Next("Ping").GetProperty("payload").GetProperty("sequence").GetInt64());
        host.Send("GetPermissions", "{}", "g");
        // Input monitoring reports unavailable on this host.
        Assert.Equal("unavailable", host.Next("Permissions").GetProperty("payload").GetProperty("inputMonitoring").GetString());
        host.Send("GetSystemHotkeys", "{}", "h");
        var hotkeys = host.Next("SystemHotkeys").GetProperty("payload");
        Assert.True(hotkeys.GetProperty("supported").GetBoolean());
        Assert.Equal(0, hotkeys.GetProperty("conflicts").GetArrayLength());
        // StartCapture has no handler here: it answers COMMAND_NOT_CONNECTED with the caller's
        // requestId.
        host.Send("StartCapture", "{}", "u");
        var error = host.Next("Error");
        Assert.Equal("COMMAND_NOT_CONNECTED", Code(error));
        Assert.Equal("u", error.GetProperty("requestId").GetString());
        host.Close();
    }

    [Fact]
    public void CollectGarbageOnlyInTestMode()
    {
        var host = new HostSession();
        host.Send("CollectGarbage", "{}", "c");
        Assert.Equal("TEST_MODE_REQUIRED", Code(host.Next("Error")));
        host.Close();
        var test = new HostSession(collectGarbage: true);
        test.Send("CollectGarbage", "{}", "c");
        // Only a non-negative count is checked; its value depends on the runtime.
        Assert.True(test.Next("GarbageCollected").GetProperty("payload").GetProperty("blockedGeneration2").GetInt64() >= 0);
        test.Close();
    }

    [Fact]
    public void ClockSyncThenApplyGivesHeartbeatsInMainTime()
    {
        var host = new HostSession();
        // Clock values travel as decimal strings; t0 comes back unchanged.
        host.Send("ClockSync", "{\"t0\":\"17\"}", "s");
        var reply = host.Next("ClockSyncReply").GetProperty("payload");
        Assert.Equal("17", reply.GetProperty("t0").GetString());
        // The main side's clock reads 5e12 ns when the helper's read t1.
        const ulong main = 5_000_000_000_000;
        // Pairing mainNs with the helper's own t1 sets the anchor: a helper time t maps to main +
        // (t − t1).
        host.Send("ClockSyncApply", $"{{\"mainNs\":\"{main}\",\"peerNs\":\"{reply.GetProperty("t1").GetString()}\"}}", "a");
        Assert.Equal("ClockSyncApply", host.Next("Ack").GetProperty("payload").GetProperty("type").GetString());
        var beat = ulong.Parse(host.Next("Heartbeat").GetProperty("payload").GetProperty("mainMonotonicNs").GetString()!, CultureInfo.InvariantCulture);
        // The heartbeat comes within ten seconds of t1, so its main time is at most 1e10 ns past
        // main.
        Assert.InRange(beat, main, main + 10_000_000_000);
        host.Close();
    }
}
