namespace Rallalix.SystemHost;

// One lock serializes cancellation, SendInput dispatch, and result notification.
sealed class PasteOperation
{
    private readonly object gate = new();
    private bool cancelled, injected, injecting, finished, clipboardReadPossible, contentDeliveryPossible;

    public PasteOperation(string id, string sessionId) { Id = id; SessionId = sessionId; }
    public string Id { get; }
    public string SessionId { get; }
    public bool Cancelled { get { lock (gate) return cancelled; } }
    public bool Injected { get { lock (gate) return injected; } }
    public bool ContentDeliveryPossible { get { lock (gate) return contentDeliveryPossible; } }
    public bool FailureMayHaveDelivered { get { lock (gate) return contentDeliveryPossible || injecting; } }

    public void RecordContentDelivery(bool possible)
    {
        lock (gate)
        {
            contentDeliveryPossible |= possible;
            injecting = false;
        }
    }
    public bool ClipboardReadPossible { get { lock (gate) return clipboardReadPossible; } }
    public void RecordClipboardInput(uint delivered)
    {
        lock (gate)
        {
            // Only a delivered V key-down, the second input, can have triggered the paste.
            clipboardReadPossible |= delivered >= 2;
            contentDeliveryPossible |= delivered >= 2;
            injecting = false;
        }
    }
    public bool Finished { get { lock (gate) return finished; } }

    public void Cancel() { lock (gate) cancelled = true; }
    public bool BeginInjection()
    {
        lock (gate)
        {
            if (cancelled || finished) return false;
            injected = true;
            injecting = true;
            return true;
        }
    }

    public bool Finish()
    {
        lock (gate)
        {
            if (finished) return false;
            finished = true;
            return true;
        }
    }
}
