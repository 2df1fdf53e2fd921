using System.Diagnostics;
using Rallalix.SystemHost;

namespace Rallalix.SystemHost.Tests;

// The worker reads through UI Automation (run under Wine); here its line protocol and the
// helper's side of it.
public class ContextReaderTests
{
    [Fact]
    public void FlagsKeepTheirPlaceAndRefuseAnythingElse()
    {
        // Each of the five flags has its own letter at a fixed place, "scaft", with "-" for false.
        var flags = new ContextReadFlags(true, false, true, false, false);
        Assert.Equal("s-a--", flags.Format());
        Assert.Equal(flags, ContextReadFlags.Parse("s-a--"));
        Assert.Equal(new ContextReadFlags(true, true, true, true, true), ContextReadFlags.Parse("scaft"));
        // A letter in another flag's place, or four places instead of five, is refused.
        Assert.Null(ContextReadFlags.Parse("a-s--"));
        Assert.Null(ContextReadFlags.Parse("s-a-"));
        Assert.True(flags.Any);
        Assert.False(ContextReadFlags.Parse("-----")!.Value.Any);
    }

    [Fact]
    public void RequestIsOneLineOfFieldsAndTheCrashMarkOnlyInTestMode()
    {
        var target = new TargetIdentity(42, 133, 7);
        var flags = new ContextReadFlags(false, true, false, true, false);
        // The request starts with the identity's third value, then the other two in order, then
        // the flags.
        Assert.Equal("7 42 133 -c-f-", ContextReader.Request(target, flags));
        ContextReader.TestCrash = true;
        try { Assert.Equal("7 42 133 -c-f- --test-crash", ContextReader.Request(target, flags)); }
        finally { ContextReader.TestCrash = false; }
    }

    [Fact]
    public void ParseTakesOnlyKnownStringFieldsWithAKnownStatus()
    {
        var answer = ContextReader.Parse("{\"status\":\"available\",\"selectedText\":\"" + new string('a', 9000) + "\"}")!;
        Assert.Equal("available", answer["status"]);
        // A 9000-character field is cut to 8192.
        Assert.Equal(8192, ((string)answer["selectedText"]).Length);
        // Unknown fields, non-string values, an unknown status, no status, a non-object, broken
        // JSON and empty input all give null.
        Assert.Null(ContextReader.Parse("{\"status\":\"available\",\"other\":\"x\"}"));
        Assert.Null(ContextReader.Parse("{\"status\":\"available\",\"windowTitle\":1}"));
        Assert.Null(ContextReader.Parse("{\"status\":\"denied\"}"));
        Assert.Null(ContextReader.Parse("{\"windowTitle\":\"x\"}"));
        Assert.Null(ContextReader.Parse("[]"));
        Assert.Null(ContextReader.Parse("{"));
        Assert.Null(ContextReader.Parse(""));
        // Exit codes are shown as eight hex digits of their 32-bit pattern: -1 is 0xFFFFFFFF, and
        // the process timeout code is 70.
        Assert.Equal("0xFFFFFFFF", ContextReader.Status(-1));
        Assert.Equal("0x00000046", ContextReader.Status(ContextReaderWorker.ProcessTimeoutExitCode));
    }

    [Fact]
    public void BoundCutsWithoutLeavingHalfACharacter()
    {
        Assert.Equal("abc", ContextClipboard.Bound("abc"));
        Assert.Equal("ab", ContextClipboard.Bound("abc", 2));
        // "a" plus U+1F600 is three UTF-16 units; a cut at two would split the surrogate pair, so
        // the whole emoji goes.
        Assert.Equal("a", ContextClipboard.Bound("a\U0001F600", 2));
    }

    [Fact]
    public void WorkerAnswersAMalformedRequestOrOneWithoutUiAutomationUnavailable()
    {
        // All but the last line are malformed; the last is well formed and fails only because the
        // automation object is null.
        foreach (var line in new[] { "", "1 2 3", "x 2 3 s----", "1 1 3 s----", "1 2 x s----",
                     "1 2 3 s---- --other", "1 2 3 sxa--", "1 2 3 s---- --test-crash extra", "7 42 133 s----" })
            Assert.Equal("unavailable", ContextReaderWorker.Answer(null, line)["status"]);
        // Run with no arguments exits with 64.
        Assert.Equal(64, ContextReaderWorker.Run([]));
    }

    private static ContextReader.Reader Child(string script)
    {
        // A shell script acts as the worker over redirected standard input, output and error.
        var start = new ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add(script);
        return ContextReader.Started(Process.Start(start)!)!;
    }

    private static (Dictionary<string, object>? Result, bool Continue) Ask(ContextReader.Reader reader) =>
        ContextReader.Ask(reader, "7 42 133 s----", CancellationToken.None, TimeSpan.FromMilliseconds(500));

    [Fact]
    public void AskKeepsAWorkerThatRepliesAndDropsOneThatFails()
    {
        using (var worker = Child("while read line; do echo '{\"status\":\"empty\"}'; done"))
        {
            Assert.Equal("empty", Ask(worker).Result!["status"]);
            Assert.True(Ask(worker).Continue);
        }
        // A reply with an unknown status, no reply within the 500 ms limit, and an exit all drop
        // the worker.
        foreach (var script in new[] { "read line; echo '{\"status\":\"fine\"}'; sleep 5", "read line; sleep 5",
                     "read line; exit 3" })
        {
            using var worker = Child(script);
            var started = Stopwatch.StartNew();
            Assert.Equal((null, false), Ask(worker));
            // Dropping must not wait out the child's five-second sleep.
            Assert.True(started.Elapsed < TimeSpan.FromSeconds(3));
        }
    }
}
