/*
 * Runs one capture at a time on the thread pool with a two-second limit, turning overlap, timeout
 * or failure into an "unavailable" snapshot for the session.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Rallalix.SystemHost;

internal sealed class TargetCaptureWorker
{
    private readonly object gate = new();
    private Task<object>? pending;

    public async Task<object> Run(string sessionId, Func<CancellationToken, object> capture, Action invalidate)
    {
        object unavailable() => new { sessionId, snapshot = new { status = "unavailable" } };
        Task<object> task;
        CancellationTokenSource cancellation;
        lock (gate)
        {
            // A capture still running, including one that already timed out, makes new calls
            // return unavailable instead of starting a second one.
            if (pending is { IsCompleted: false }) return unavailable();
            cancellation = new CancellationTokenSource();
            pending = task = Task.Run(() => capture(cancellation.Token));
        }

        try { return await task.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (TimeoutException) { cancellation.Cancel(); invalidate(); return unavailable(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Console.Error.WriteLine("TARGET_CAPTURE_FAILED:" + error.GetType().Name);
            invalidate(); return unavailable();
        }
        finally
        {
            // The token source is disposed only once the capture really finishes, and reading
            // Exception marks any fault as observed.
            task.ContinueWith(completed =>
            {
                _ = completed.Exception; cancellation.Dispose();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
}
