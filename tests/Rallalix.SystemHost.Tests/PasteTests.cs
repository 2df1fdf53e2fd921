using Rallalix.SystemHost;

namespace Rallalix.SystemHost.Tests;

// Paste's own jobs need user32 and UI Automation (run under Wine); here the rules they rest on.
public class PasteTests
{
    [Fact]
    public void OperationsRunOnePasteAtATimeCancelReleaseAndFinishOnce()
    {
        var operations = new PasteOperations();
        // A session holds one paste at a time.
        var first = operations.Reserve("p1", "s1")!;
        Assert.Null(operations.Reserve("p2", "s1"));
        Assert.True(first.BeginInjection());
        // Finish succeeds once, and a finished paste cannot start injecting.
        Assert.True(first.Finish());
        Assert.False(first.Finish());
        Assert.False(first.BeginInjection());
        // Reserving p1 for s1 is still refused after Finish; only after the Releases below does p1
        // go through, for s3.
        Assert.Null(operations.Reserve("p1", "s1"));

        var second = operations.Reserve("p2", "s2")!;
        // Cancel hands back the operation, or null for an unknown id; a cancelled paste cannot
        // start injecting and its session stays held.
        Assert.Same(second, operations.Cancel("p2"));
        Assert.Null(operations.Cancel("unknown"));
        Assert.True(second.Cancelled);
        Assert.False(second.BeginInjection());
        Assert.Null(operations.Reserve("p3", "s2"));

        operations.Release("s1");
        operations.Release("s2");
        var third = operations.Reserve("p1", "s3");
        Assert.NotNull(third);
        // Once the table holds 64 finished pastes, the session's next one still goes through.
        for (int index = 1; index < 64; index++) { third.Finish(); third = operations.Reserve($"q{index}", "s3")!; }
        third.Finish();
        Assert.NotNull(operations.Reserve("q64", "s3"));
    }

    [Fact]
    public void OperationCountsOnlyADeliveredVKeyDownAsAClipboardRead()
    {
        var operation = new PasteOperation("p", "s");
        Assert.True(operation.BeginInjection());
        Assert.True(operation.FailureMayHaveDelivered);
        // A count of 1 clears the may-have-delivered mark and makes no clipboard read possible; a
        // count of 2 does.
        operation.RecordClipboardInput(1);
        Assert.False(operation.ClipboardReadPossible);
        Assert.False(operation.FailureMayHaveDelivered);
        operation.BeginInjection();
        operation.RecordClipboardInput(2);
        Assert.True(operation.ClipboardReadPossible);
        Assert.True(operation.ContentDeliveryPossible);
        // Once possible, content delivery is not cleared by a false report.
        operation.RecordContentDelivery(false);
        Assert.True(operation.ContentDeliveryPossible);
    }

    [Fact]
    public void DirectAttemptTellsUntouchedFromUncertainAndClassifiesTheValue()
    {
        Func<Exception, bool> handled = error => error is InvalidOperationException;
        // A failure before mark is called is Unchanged, one after it Uncertain; exceptions the
        // filter rejects propagate.
        Assert.Equal(DirectPasteResult.Success, DirectPasteAttempt.Run(_ => DirectPasteResult.Success, handled));
        Assert.Equal(DirectPasteResult.Unchanged,
            DirectPasteAttempt.Run(_ => throw new InvalidOperationException(), handled));
        Assert.Equal(DirectPasteResult.Uncertain,
            DirectPasteAttempt.Run(mark => { mark(); throw new InvalidOperationException(); }, handled));
        Assert.Throws<ArgumentException>(() => DirectPasteAttempt.Run(_ => throw new ArgumentException(), handled));

        // Going from "a" to the expected "ab" is Success, no change is Unchanged, any other text
        // Uncertain.
        Assert.Equal(DirectPasteResult.Success, DirectPasteAttempt.Classify("ab", "a", "ab"));
        Assert.Equal(DirectPasteResult.Unchanged, DirectPasteAttempt.Classify("ab", "a", "a"));
        Assert.Equal(DirectPasteResult.Uncertain, DirectPasteAttempt.Classify("ab", "a", "abab"));

        Assert.False(DirectPasteAttempt.Allowed("Chrome"));
        Assert.False(DirectPasteAttempt.Allowed("Gecko"));
        Assert.True(DirectPasteAttempt.Allowed("Win32"));

        // Wrong counts as delivered and sent; Uncertain may have delivered but was not sent.
        foreach (var (result, delivered, sent) in new[] {
            (DirectPasteResult.Success, true, true), (DirectPasteResult.Wrong, true, true),
            (DirectPasteResult.Uncertain, true, false), (DirectPasteResult.Unchanged, false, false),
            (DirectPasteResult.Unavailable, false, false) })
        {
            Assert.Equal(delivered, DirectPasteAttempt.MayHaveDelivered(result));
            Assert.Equal(sent, DirectPasteAttempt.Sent(result));
        }
    }

    [Fact]
    public void MissingTextIsUnobservedWhenTheTargetReadItElseAMismatch()
    {
        Assert.Equal(("unobserved", "textMissing"), FieldCheck.TextMissing(true));
        Assert.Equal(("mismatch", "textMissing"), FieldCheck.TextMissing(false));
    }

    [Fact]
    public void CaretTailCountsCrLfAlsoAsOneUnit()
    {
        // "a\r\nb" gives 4 counting CR LF as two units and 3 counting it as one; without CR LF
        // there is a single count.
        Assert.Equal([4, 3], InsertedCaret.TailUnits("a\r\nb"));
        Assert.Equal([2], InsertedCaret.TailUnits("ab"));
    }

    [Fact]
    public void ObservationGivesTheFallbackWhenLateOrFaulted()
    {
        var limit = TimeSpan.FromMilliseconds(200);
        Assert.Equal("read", ObservationBound.Within(limit, () => "read", "none"));
        // The late value is discarded after the 200 ms limit; an exception also gives the
        // fallback.
        Assert.Equal("none", ObservationBound.Within(limit, () => { Thread.Sleep(1000); return "late"; }, "none"));
        Assert.Equal("none", ObservationBound.Within<string>(limit, () => throw new InvalidOperationException(), "none"));
    }
}
