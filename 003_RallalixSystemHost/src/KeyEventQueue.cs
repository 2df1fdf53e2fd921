using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Rallalix.SystemHost;

readonly record struct KeySnapshot(
    ulong Sequence,
    long Gap,
    ulong Keys0,
    ulong Keys1,
    ulong Keys2,
    ulong Keys3,
    bool HotkeyDown,
    ulong HotkeyTimestamp,
    ulong CancelCount,
    ulong CancelTimestamp)
{
    // Preserves the parser's 0–255 virtual-key contract without exposing the
    // packed representation outside the native synchronization boundary.
    public bool Contains(int key) => (uint)key <= 0xFF && ((((key / 64) switch
    {
        0 => Keys0,
        1 => Keys1,
        2 => Keys2,
        _ => Keys3,
    }) >> key % 64) & 1) != 0;
}

sealed class KeyEventQueue
{
    public bool Push(KeyEvent value, bool keyDown, bool heldHotkey, ulong heldTimestamp, ulong cancellations)
    {
        long saturatedness = Volatile.Read(in head);
        bool full = saturatedness - Volatile.Read(in tail) >= Capacity;
        Interlocked.Increment(ref version);
        int word = value.KeyCode / 64;
        ulong bit = 1UL << value.KeyCode % 64;
        ulong current = Volatile.Read(in pressed[word]);
        Volatile.Write(ref pressed[word], keyDown ? current | bit : current & ~bit);
        Volatile.Write(ref sequence, value.Sequence);
        Volatile.Write(ref hotkeyDown, heldHotkey ? 1 : 0);
        Volatile.Write(ref hotkeyTimestamp, heldTimestamp);
        if (cancellations > Volatile.Read(in cancelCount)) Volatile.Write(ref cancelTimestamp, value.Timestamp);
        Volatile.Write(ref cancelCount, cancellations);
        // Gap counts every unacknowledged sequence gap, including ordinary queue
        // saturation. Recovery is not restricted to destructive Windows hook loss.
        if (full) Interlocked.Increment(ref gap);
        Interlocked.Increment(ref version);
        if (full) return false;
        events[saturatedness % Capacity] = value;
        Volatile.Write(ref head, saturatedness + 1);
        return true;
    }

    // Replaces the complete parser-owned key view after Windows reports lost input.
    public void Reconcile(ulong seq, ReadOnlySpan<bool> keys, bool held, ulong timestamp, ulong cancellations)
    {
        Span<ulong> mask = stackalloc ulong[4];
        for (int key = 0; key < 256; key++) if (keys[key]) mask[key / 64] |= 1UL << key % 64;
        Interlocked.Increment(ref version);
        // Every key bit is replaced in this packed snapshot; stale releases are fenced below.
        for (int word = 0; word < 4; word++) Volatile.Write(ref pressed[word], mask[word]);
        Volatile.Write(ref sequence, seq);
        Volatile.Write(ref hotkeyDown, held ? 1 : 0);
        Volatile.Write(ref hotkeyTimestamp, timestamp);
        Volatile.Write(ref cancelCount, cancellations);
        Interlocked.Increment(ref gap);
        Interlocked.Increment(ref version);
    }

    public int Read(out KeyEvent value, out KeySnapshot state)
    {
        value = default;
        state = default;
        if (Volatile.Read(in gap) != reportedGap)
        {
            long before = Volatile.Read(in version);
            if ((before & 1) != 0) return 0;
            KeySnapshot snapshot = new(
                Volatile.Read(in sequence),
                Volatile.Read(in gap),
                Volatile.Read(in pressed[0]),
                Volatile.Read(in pressed[1]),
                Volatile.Read(in pressed[2]),
                Volatile.Read(in pressed[3]),
                Volatile.Read(in hotkeyDown) != 0,
                Volatile.Read(in hotkeyTimestamp),
                Volatile.Read(in cancelCount),
                Volatile.Read(in cancelTimestamp));
            Thread.MemoryBarrier();
            if (before != Volatile.Read(in version)) return 0;
            reportedGap = snapshot.Gap;
            recoveredSequence = snapshot.Sequence;
            recovered = true;
            // The mutex serializes producers. Hook callbacks preserve FIFO order, so a newer
            // sequence proves the remaining queued contradictions were observed after recovery.
            for (int drained = 0; drained < Capacity; drained++)
            {
                long discard = Volatile.Read(in tail);
                if (discard == Volatile.Read(in head) || events[discard % Capacity].Sequence > snapshot.Sequence) break;
                Volatile.Write(ref tail, discard + 1);
            }
            state = snapshot;
            return 2;
        }

        for (int drained = 0; drained < Capacity; drained++)
        {
            long index = Volatile.Read(in tail);
            if (index == Volatile.Read(in head)) return 0;
            KeyEvent candidate = events[index % Capacity];
            Volatile.Write(ref tail, index + 1);
            if (!recovered || candidate.Sequence > recoveredSequence)
            {
                value = candidate;
                return 1;
            }
        }

        return 0;
    }

    // Keep the trusted 256-entry virtual-key contract; packed storage is internal.
    private const int Capacity = 1024;
    private readonly KeyEvent[] events = new KeyEvent[Capacity];
    private readonly ulong[] pressed = new ulong[4];
    private long head, tail, version, gap, reportedGap;
    private ulong sequence, hotkeyTimestamp, cancelCount, cancelTimestamp, recoveredSequence;
    private int hotkeyDown;
    private bool recovered;
}

// Apply/Convert race resolves to either the retired or the replacement anchor. Holding one
// consistent pair avoids mixing a new peer time with an old main-time reference.
sealed class MainClock
{
    public static ulong Now() => unchecked((ulong)((UInt128)(ulong)Stopwatch.GetTimestamp() * 1_000_000_000 / (ulong)Stopwatch.Frequency));
    public void Apply(ulong main, ulong peer) => Volatile.Write(ref anchor, new(main, peer));
    public bool TryConvert(ulong peer, out ulong main)
    {
        main = default;
        Anchor? current = Volatile.Read(in anchor);
        if (current is null) return false;
        if (peer >= current.Peer)
        {
            ulong remaining = peer - current.Peer;
            if (remaining > ulong.MaxValue - current.Main) return false;
            main = current.Main + remaining;
        }
        else
        {
            ulong before = current.Peer - peer;
            if (before > current.Main) return false;
            main = current.Main - before;
        }
        return true;
    }

    // Main and peer times are published as one immutable cross-thread reference.
    private sealed record Anchor(ulong Main, ulong Peer);
    private Anchor? anchor;
}
