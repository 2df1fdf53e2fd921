namespace Rallalix.SystemHost;

// One-second deadline for an observation. UIA exposes no cancellation for GetCurrentPattern,
// GetFocusedElement, GetRootElement, or GetBoundingRectangles, so an unanswered observation
// is abandoned.
static class ObservationBound
{
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(1);

    // Each source receives its own full deadline.
    public static T Within<T>(TimeSpan limit, Func<T> observe, T unanswered)
    {
        Task<T> task = Task.Run(observe);
        try { return task.Wait(limit) ? task.Result : unanswered; }
        // A faulted source yields no answer.
        catch (AggregateException) { return unanswered; }
    }
}
