namespace Rallalix.SystemHost;

/// <summary>
/// Decides when an unconfirmed paste gives the user's clipboard back. Times are seconds on one
/// monotonic clock; a reading earlier than the latest one is ignored, so the elapsed time never
/// shrinks. A delay that is negative or not a number counts as zero.
/// </summary>
internal sealed class ClipboardRestoreDeadline(double startedAt, double restoreDelay)
{
    private readonly double delay = restoreDelay > 0 ? restoreDelay : 0;
    private double latest = startedAt;

    public bool Advance(double now)
    {
        if (now > latest) latest = now;
        return latest - startedAt >= delay;
    }
}
