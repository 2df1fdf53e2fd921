using Rallalix.Contract;

namespace Rallalix.SystemHost.Tests;

// The rules the keyboard jobs rest on: HotkeyState, KeyEventQueue, MainClock, HookHealth.
public class KeyboardRuleTests
{
    private static Schema9 Key(Schema10 action, int key, int modifiers = 0) =>
        new() { Action = action, Trigger = Trigger.Key, KeyCode = key, Modifiers = modifiers };

    private static HotkeyState State(Mode mode, params Schema9[] shortcuts)
    {
        var state = new HotkeyState();
        state.Configure(shortcuts, mode);
        return state;
    }

    [Fact]
    public void AKeyMatchesWithItsModifiersCancelWinsOnlyWhileDictatingAndRepeatsDoNotFireAgain()
    {
        // Record and Cancel share the chord 0x20 with modifiers 2.
        var state = State(Mode.Toggle, Key(Schema10.Record, 0x20, 2), Key(Schema10.Cancel, 0x20, 2));
        // The same key without its modifiers matches nothing and passes through.
        Assert.Equal(default, state.Handle(Kind.Down, 0x20, 0, false, 1));
        Assert.Equal(new HotkeyDecision(true, Schema10.Record), state.Handle(Kind.Down, 0x20, 2, false, 1));
        // The release of a matched key is swallowed without an action.
        Assert.Equal(new HotkeyDecision(true, null), state.Handle(Kind.Up, 0x20, 2, false, 2));
        state.DictationActive = true;
        // While dictating, Cancel wins over Record for the shared chord.
        Assert.Equal(new HotkeyDecision(true, Schema10.Cancel), state.Handle(Kind.Down, 0x20, 2, false, 3));
        // An auto-repeat is swallowed but does not fire again, so the cancel count stays 1.
        Assert.Equal(new HotkeyDecision(true, null), state.Handle(Kind.Down, 0x20, 2, true, 4));
        Assert.Equal(1UL, state.CancelCount);
        Assert.Equal(default, state.Handle(Kind.Down, 0x41, 2, false, 5));
    }

    [Fact]
    public void PushToTalkOnModifiersHoldsUntilAModifierIsReleased()
    {
        // A modifiers-only trigger with mask 6 is driven by Flags events.
        var state = State(Mode.PushToTalk, new Schema9 { Action = Schema10.Record, Trigger = Trigger.Modifiers, Modifiers = 6 });
        // Mask 2 alone is only part of the trigger.
        Assert.Equal(default, state.Handle(Kind.Flags, 0xA2, 2, false, 1, true));
        Assert.Equal(Schema10.Record, state.Handle(Kind.Flags, 0xA4, 6, false, 2, true).Action);
        Assert.True(state.HotkeyDown);
        // 0xA3 counts as held although only 0xA2 and 0xA4 were pressed.
        Assert.True(state.IsHeldKey(0xA3));
        // Dropping to mask 2 ends the hold; the release is swallowed and its timestamp, 3, kept.
        Assert.True(state.Handle(Kind.Flags, 0xA4, 2, false, 3, false).Swallowed);
        Assert.False(state.HotkeyDown);
        Assert.Equal(3UL, state.HotkeyTimestamp);
    }

    [Fact]
    public void TheOwnWindowBlocksRepasteAndRecordOutsideDictationAndSuspendOnlyKeepsSwallowedRepeats()
    {
        var state = State(Mode.Toggle, Key(Schema10.Record, 0x78), Key(Schema10.Repaste, 0x79));
        // With the own window focused, Record passes outside dictation and Repaste passes even
        // during it.
        state.OwnWindowFocused = true;
        Assert.False(state.Handle(Kind.Down, 0x78, 0, false, 1).Swallowed);
        state.DictationActive = true;
        Assert.False(state.Handle(Kind.Down, 0x79, 0, false, 2).Swallowed);
        Assert.Equal(Schema10.Record, state.Handle(Kind.Down, 0x78, 0, false, 3).Action);
        // Suspended, a repeat and a release are still swallowed, but a fresh press passes.
        state.Suspended = true;
        Assert.Equal(new HotkeyDecision(true, null), state.Handle(Kind.Down, 0x78, 0, true, 4));
        Assert.True(state.Handle(Kind.Up, 0x78, 0, false, 5).Swallowed);
        Assert.False(state.Handle(Kind.Down, 0x78, 0, false, 6).Swallowed);
    }

    [Fact]
    public void ReconcileReleasesTheHeldKeyAndAConfigurationOver32IsRefused()
    {
        var state = State(Mode.PushToTalk, Key(Schema10.Record, 0x20));
        state.Handle(Kind.Down, 0x20, 0, false, 1);
        bool[] before = new bool[256], after = new bool[256];
        long[] releases = new long[256];
        before[0x20] = true;
        releases[0x20] = 7;
        // The key was down before and is up after, so its recorded release time, 7, is the one
        // reported.
        Assert.Equal(7, state.RecoveryReleaseNs(before, after, releases));
        // Reconciling with every key up releases the held hotkey.
        state.Reconcile(after, 7);
        Assert.False(state.HotkeyDown);
        Assert.False(state.IsSwallowed(0x20));
        // 33 shortcuts exceed the limit of 32; the refused configuration leaves the earlier mode
        // in place.
        var error = Assert.Throws<ArgumentException>(() => state.Configure(Enumerable.Repeat(Key(Schema10.Mode, 1), 33), Mode.Toggle));
        Assert.Equal("HOTKEY_CONFIG_LIMIT", error.Message);
        Assert.Equal(Mode.PushToTalk, state.Mode);
    }

    /// <summary>
    /// Each event's timestamp is ten times its sequence.
    /// </summary>
    private static KeyEvent Event(ulong sequence, int key = 0x41) => new(sequence, Kind.Down, key, 0, false, false, sequence * 10);

    [Fact]
    public void TheQueueKeepsOrderAndAReconcileSnapshotDropsOlderEvents()
    {
        var queue = new KeyEventQueue();
        queue.Push(Event(1), true, false, 0, 0);
        queue.Push(Event(2), true, false, 0, 0);
        // Read gives 1 for an event, 2 for a snapshot, 0 when empty.
        Assert.Equal(1, queue.Read(out var first, out _));
        Assert.Equal(1UL, first.Sequence);
        queue.Push(Event(3), true, false, 0, 0);
        var keys = new bool[256];
        keys[0x42] = true;
        // A snapshot at sequence 3 replaces the pending event 3 and holds the given key array, not
        // the events' keys.
        queue.Reconcile(3, keys, true, 77, 2);
        Assert.Equal(2, queue.Read(out _, out var snapshot));
        Assert.Equal((3UL, true, 77UL, 2UL), (snapshot.Sequence, snapshot.HotkeyDown, snapshot.HotkeyTimestamp, snapshot.CancelCount));
        Assert.True(snapshot.Contains(0x42) && !snapshot.Contains(0x41));
        // Events after the snapshot come through again in order.
        queue.Push(Event(4, 0x43), true, false, 0, 2);
        Assert.Equal(1, queue.Read(out var next, out _));
        Assert.Equal(4UL, next.Sequence);
        Assert.Equal(0, queue.Read(out _, out _));
    }

    [Fact]
    public void AnOverflowIsCountedAsAGapAndReportedAsASnapshot()
    {
        var queue = new KeyEventQueue();
        // The queue holds 1024 events.
        for (ulong sequence = 1; sequence <= 1024; sequence++) Assert.True(queue.Push(Event(sequence), true, false, 0, 0));
        // The 1025th is refused and the whole queue becomes one snapshot: a gap of 1, the refused
        // event's key down, and its timestamp 1025 × 10 = 10250 as the cancel time.
        Assert.False(queue.Push(Event(1025, 0x44), true, true, 9, 1));
        Assert.Equal(2, queue.Read(out _, out var snapshot));
        Assert.Equal((1L, 1025UL, true, 1UL, 10250UL), (snapshot.Gap, snapshot.Sequence, snapshot.HotkeyDown, snapshot.CancelCount, snapshot.CancelTimestamp));
        Assert.True(snapshot.Contains(0x44));
        Assert.Equal(0, queue.Read(out _, out _));
    }

    [Fact]
    public void TheClockConvertsAroundItsAnchorAndRefusesWhatItCannotReach()
    {
        var clock = new MainClock();
        // Before any Apply nothing converts.
        Assert.False(clock.TryConvert(1, out _));
        // Main reads 1000 when the peer reads 5000: 6000 maps to 2000, 4500 to 500.
        clock.Apply(1000, 5000);
        Assert.True(clock.TryConvert(6000, out var later));
        Assert.True(clock.TryConvert(4500, out var earlier));
        Assert.Equal((2000UL, 500UL), (later, earlier));
        // 3000 would map to -1000, below zero.
        Assert.False(clock.TryConvert(3000, out _));
        // From main ulong.MaxValue − 5, peer 10 would map past ulong.MaxValue.
        clock.Apply(ulong.MaxValue - 5, 0);
        Assert.False(clock.TryConvert(10, out _));
        Assert.True(MainClock.Now() > 0);
    }

    [Fact]
    public void AHookGapMustLastHalfASecondAndTriggersOneReinstall()
    {
        var health = new HookHealth();
        // Equal first two values mean no gap; a difference must last 0.5 s before one reinstall,
        // and later calls stay false.
        Assert.False(health.ShouldReinstall(5, 5, 0));
        Assert.False(health.ShouldReinstall(7, 5, 0));
        Assert.False(health.ShouldReinstall(7, 5, 400_000_000));
        Assert.True(health.ShouldReinstall(7, 5, 500_000_000));
        Assert.False(health.ShouldReinstall(7, 5, 2_000_000_000));
        // A new first value alone brings no second reinstall.
        Assert.False(health.ShouldReinstall(9, 5, 3_000_000_000));
        // A key the hook passed restarts the quiet period.
        Assert.False(health.ShouldReinstall(9, 6, 3_400_000_000));
        Assert.False(health.ShouldReinstall(9, 6, 3_800_000_000));
        Assert.True(health.ShouldReinstall(9, 6, 3_900_000_000));
    }
}
