/*
 * Keeps a lock-guarded table of paste operations keyed by id that holds at most one unfinished
 * operation and at most 64 entries. Reserve returns null for a duplicate id, a full table or an
 * operation still running. Cancellation can mark one entry or every entry, and Release both
 * cancels and drops a session's entries.
 */
namespace Rallalix.SystemHost;

internal sealed class PasteOperations
{
    private readonly object gate = new();
    private readonly Dictionary<string, PasteOperation> operations = new();
    public PasteOperation? Reserve(string id, string sessionId)
    {
        lock (gate)
        {
            // A full table of 64 entries first drops its finished operations, so a long session
            // keeps pasting without a release.
            if (operations.Count >= 64) foreach (var done in operations.Values.Where(static value => value.Finished).ToArray()) operations.Remove(done.Id);
            if (operations.ContainsKey(id) || operations.Count >= 64 || operations.Values.Any(static value => !value.Finished)) return null;
            var operation = new PasteOperation(id, sessionId);
            operations.Add(id, operation);
            return operation;
        }
    }

    public PasteOperation? Cancel(string id)
    {
        lock (gate) { if (!operations.TryGetValue(id, out var value)) return null; value.Cancel(); return value; }
    }

    public void CancelAll()
    {
        lock (gate) foreach (var value in operations.Values) value.Cancel();
    }

    public void Release(string sessionId)
    {
        // ToArray takes a snapshot of the matching entries, so removing them does not change the
        // dictionary while it is being enumerated.
        lock (gate) foreach (var value in operations.Values.Where(value => value.SessionId == sessionId).ToArray()) { value.Cancel(); operations.Remove(value.Id); }
    }
}
