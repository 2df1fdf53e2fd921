namespace Rallalix.SystemHost.Tests;

// The rules the clipboard, key-name and microphone jobs rest on.
public class SystemRuleTests
{
    [Fact]
    public void AClipboardReadServesThePasteOnlyFromItsTarget()
    {
        // A zero first number, or a second number equal to the first, serves whatever the callback
        // returns.
        Assert.True(ClipboardTransaction.Serves(0, 5, false, () => 9));
        Assert.True(ClipboardTransaction.Serves(10, 10, false, () => 9));
        Assert.True(ClipboardTransaction.Serves(10, 0, false, () => 10));
        // A set flag refuses even when the callback returns the first number.
        Assert.False(ClipboardTransaction.Serves(10, 0, true, () => 10));
        Assert.False(ClipboardTransaction.Serves(10, 0, false, () => 11));
        Assert.False(ClipboardTransaction.Serves(10, 11, false, () => 10));
    }

    [Fact]
    public void TheRestoreDeadlineIsDueAfterTheDelayAndNeverGoesBack()
    {
        var deadline = new ClipboardRestoreDeadline(100, 1.0);
        Assert.False(deadline.Advance(100.5));
        Assert.True(deadline.Advance(101));
        // Once due, the deadline stays due though the clock reads earlier.
        Assert.True(deadline.Advance(100.2));
        // A NaN delay is due at once.
        Assert.True(new ClipboardRestoreDeadline(5, double.NaN).Advance(5));
    }

    [Fact]
    public void FixedKeysHaveNamesWithoutTheLayout()
    {
        Assert.Equal(["Enter", "Esc", "←", "Page Down", "F1", "F24", "Num 0", "Num 9"],
            new[] { 13, 27, 37, 34, 112, 135, 96, 105 }.Select(key => SystemKeyNames.Name(key, 0)));
    }

    [Fact]
    public void TheProcessTreeFindsDescendantsAndEndsOnACycle()
    {
        // Each key maps a child to its parent; 5 and 6 point at each other, so the walk must stop.
        var tree = new Dictionary<uint, uint> { [3] = 2, [2] = 1, [1] = 0, [5] = 6, [6] = 5 };
        Assert.True(ProcessTree.Contains(tree, 1, 3));
        Assert.False(ProcessTree.Contains(tree, 2, 1));
        Assert.False(ProcessTree.Contains(tree, 1, 5));
    }
}
