using System.Text.Json;
using Rallalix.SystemHost;

namespace Rallalix.SystemHost.Tests;

// Capture and release need user32 and UI Automation (run under Wine); here the rules they rest on.
public class TargetTests
{
    private static readonly TargetIdentity Target = new(500, 133, 7);

    [Fact]
    public void BlockedReportsTheFirstReasonInPriorityOrder()
    {
        // ownWindow outranks every later reason, whichever of the three own-process checks trips
        // it.
        Assert.Equal("ownWindow", Target.Blocked(Target, 1, 2, true, 0x2000, 0x2000));
        Assert.Equal("ownWindow", Target.Blocked(Target, 500, 2, false, 0x2000, 0x2000));
        Assert.Equal("ownWindow", Target.Blocked(null, 1, 500, false, null, null));
        Assert.Equal("targetExited", Target.Blocked(null, 1, 2, false, 0x2000, 0x2000));
        // The same id with a different StartedAt counts as a replacement, not the same target.
        Assert.Equal("targetReplaced", Target.Blocked(Target with { StartedAt = 134 }, 1, 2, false, 0x2000, 0x2000));
        Assert.Equal("permissionDenied", Target.Blocked(Target, 1, 2, false, 0x2000, null));
        // A second level above the first refuses; a lower one passes.
        Assert.Equal("integrityLevel", Target.Blocked(Target, 1, 2, false, 0x2000, 0x3000));
        Assert.Null(Target.Blocked(Target, 1, 2, false, 0x3000, 0x2000));
    }

    [Fact]
    public void PermissionNamesTheProcessInstanceNotTheWindow()
    {
        Assert.True(Target.PermittedBy(null));
        // A new window of the same process instance keeps the permission, and a null permission
        // allows any.
        Assert.True(Target.PermittedBy(Target with { Window = 8 }));
        Assert.False(Target.PermittedBy(Target with { StartedAt = 1 }));
        Assert.False(Target.PermittedBy(Target with { ProcessId = 501 }));
    }

    private static string Status(object payload) =>
        JsonSerializer.SerializeToElement(payload).GetProperty("snapshot").GetProperty("status").GetString()!;

    [Fact]
    public async Task CaptureRunsOneAtATimeAndGivesUpAfterTwoSeconds()
    {
        var worker = new TargetCaptureWorker();
        int invalidated = 0;
        CancellationToken seen = default;
        var slow = worker.Run("s1", token => { seen = token; token.WaitHandle.WaitOne(); return new { }; },
            () => invalidated++);
        // A run asked for while another is busy answers unavailable rather than waiting.
        Assert.Equal("unavailable", Status(await worker.Run("s2", _ => new { snapshot = new { status = "available" } }, () => { })));
        var started = DateTime.UtcNow;
        Assert.Equal("unavailable", Status(await slow));
        // The 1.5 to 3 second range brackets the two-second limit with slack for a slow host.
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 1.5, 3);
        Assert.True(seen.IsCancellationRequested);
        Assert.Equal(1, invalidated);
        // Gives the cancelled job time to return so the worker is free for the next run.
        await Task.Delay(100);

        Assert.Equal("available", Status(await worker.Run("s3", _ => new { snapshot = new { status = "available" } }, () => invalidated++)));
        // A throwing job reports unavailable and invalidates like a timeout; the success before it
        // did not.
        Assert.Equal("unavailable", Status(await worker.Run("s4", _ => throw new InvalidOperationException(), () => invalidated++)));
        Assert.Equal(2, invalidated);
    }
}
