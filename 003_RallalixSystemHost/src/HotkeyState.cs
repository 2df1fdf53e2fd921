/*
 * Tracks keyboard hotkey state. Configure stores a copy of the shortcuts. Handle matches each key
 * event against them in Priority order and reports whether to swallow the event and which action
 * fires. In push-to-talk mode a Record shortcut is held until its key or a required modifier goes
 * up, which is seen either by Handle or by Reconcile against a full key-state snapshot. The
 * swallowed flags and previousModifiers carry state between calls.
 */
using Rallalix.Contract;

namespace Rallalix.SystemHost;

internal readonly record struct HotkeyDecision(bool Swallowed, Schema10? Action);

internal sealed class HotkeyState
{
    /// <summary>
    /// Shortcuts are matched in this order, so Cancel wins over Record when both share a binding.
    /// </summary>
    private static readonly Schema10[] Priority =
    [
        Schema10.Cancel,
        Schema10.History,
        Schema10.Record,
        Schema10.Repaste,
        Schema10.Mode,
    ];

    /// <summary>
    /// Indexed by key code; set when a press is swallowed so that the key's release is swallowed as
    /// well.
    /// </summary>
    private readonly bool[] swallowed = new bool[256];
    private Schema9[] shortcuts = [];
    /// <summary>
    /// The push-to-talk shortcut currently held down, or null.
    /// </summary>
    private Schema9? held;
    private int previousModifiers;
    public Mode Mode { get; set; } = Mode.Toggle;
    public bool DictationActive { get; set; }
    public bool OwnWindowFocused { get; set; }
    public bool Suspended { get; set; }
    public bool HotkeyDown { get; private set; }
    public ulong HotkeyTimestamp { get; private set; }
    public ulong CancelCount { get; private set; }

    /// <summary>
    /// Out-of-range codes count as not swallowed instead of throwing.
    /// </summary>
    public bool IsSwallowed(int key) => key is >= 0 and <= 255 && swallowed[key];
    public bool IsHeldKey(int key)
    {
        if (held is null) return false;
        if (held.Trigger == Trigger.Key && held.KeyCode == key) return true;
        // Each modifier bit covers a left/right key pair; any other key maps to 0, so it never
        // matches.
        var bit = key switch
        {
            0x5B or 0x5C => 8,
            0xA2 or 0xA3 => 2,
            0xA4 or 0xA5 => 4,
            0xA0 or 0xA1 => 1,
            _ => 0
        };
        return (held.Modifiers & bit) != 0;
    }
    /// <summary>
    /// Returns the earliest release time among the held shortcut's keys that were down in before
    /// and up in after, or 0. A modifier counts as released only when both sides are up; it then
    /// uses the later release of the sides that were down.
    /// </summary>
    public long RecoveryReleaseNs(ReadOnlySpan<bool> before, ReadOnlySpan<bool> after, ReadOnlySpan<long> releases)
    {
        if (held is null) return 0;
        long first = 0;
        void Include(long release)
        {
            if (release <= 0) return;
            if (first is 0 || release < first) first = release;
        }
        if (held.Trigger == Trigger.Key)
        {
            var key = (int)held.KeyCode!.Value;
            if (before[key] && !after[key]) Include(releases[key]);
        }
        ReadOnlySpan<int> left = [0xA0, 0xA2, 0xA4, 0x5B], right = [0xA1, 0xA3, 0xA5, 0x5C];
        for (var index = 0; index < 4; index++)
        {
            if ((held.Modifiers & (1 << index)) is not 0 && !after[left[index]] && !after[right[index]])
                Include(Math.Max(before[left[index]] ? releases[left[index]] : 0, before[right[index]] ? releases[right[index]] : 0));
        }
        return first;
    }

    /// <summary>
    /// Builds the four-bit modifier mask (1, 2, 4, 8) from the key-state snapshot; either side of a
    /// pair sets its bit.
    /// </summary>
    public static int Modifiers(ReadOnlySpan<bool> keys) =>
        (keys[0x5B] || keys[0x5C] ? 8 : 0) | (keys[0xA2] || keys[0xA3] ? 2 : 0) |
        (keys[0xA4] || keys[0xA5] ? 4 : 0) | (keys[0xA0] || keys[0xA1] ? 1 : 0);

    /// <summary>
    /// Resynchronises with a full key snapshot after possibly missed events. It releases the held
    /// shortcut if its key or any required modifier is up, and clears swallow flags for keys that
    /// are up.
    /// </summary>
    public void Reconcile(ReadOnlySpan<bool> keys, ulong timestamp)
    {
        if (held is not null && ((held.Trigger == Trigger.Key && !keys[(int)held.KeyCode!.Value]) ||
            (Modifiers(keys) & held.Modifiers) != held.Modifiers))
            Release(timestamp);
        for (var key = 0; key < 256; key++)
            if (!keys[key]) swallowed[key] = false;
        previousModifiers = Modifiers(keys);
    }

    /// <summary>
    /// Copies each shortcut so later changes by the caller cannot alter matching. Throwing on more
    /// than 32 leaves the previous configuration in place.
    /// </summary>
    public void Configure(IEnumerable<Schema9> values, Mode mode)
    {
        var snapshot = values.Select(value =>
            new Schema9 { Action = value.Action, Trigger = value.Trigger, KeyCode = value.KeyCode, Modifiers = value.Modifiers }).ToArray();
        if (snapshot.Length > 32) throw new ArgumentException("HOTKEY_CONFIG_LIMIT");
        shortcuts = snapshot;
        Mode = mode;
    }

    public HotkeyDecision Handle(Kind kind, int keyCode, int modifiers, bool repeat, ulong timestamp, bool? physicalDown = null)
    {
        // Out-of-range input returns default: not swallowed, and no action.
        if (keyCode is < 0 or > 255 || modifiers is < 0 or > 0x3F) return default;
        // The field is updated before matching, so the next call compares against this event.
        var previousModifiers = this.previousModifiers;
        this.previousModifiers = modifiers;
        // When physicalDown is not given, a Flags event counts as a release if any previous bit is
        // cleared. Example: previous 3, now 1 gives 3 & ~1 = 2, which is nonzero, so it is a
        // release.
        var modifierUp = kind == Kind.Flags &&
            !(physicalDown ?? ((previousModifiers & ~modifiers) == 0));
        // A release is swallowed exactly when its press was swallowed.
        if (kind == Kind.Up || modifierUp)
        {
            var wasSwallowed = swallowed[keyCode];
            swallowed[keyCode] = false;
            if ((held?.Trigger == Trigger.Key && held.KeyCode == keyCode) ||
                (held is not null && (modifiers & held.Modifiers) != held.Modifiers))
                Release(timestamp);
            return new(wasSwallowed, null);
        }
        // A Flags press that drops a modifier of the held shortcut also ends the hold.
        if (kind == Kind.Flags && held is not null && (modifiers & held.Modifiers) != held.Modifiers)
            Release(timestamp);
        // While suspended, no action fires; only repeats of already swallowed keys stay swallowed.
        if (Suspended)
            return new((kind is Kind.Down or Kind.Flags) && repeat && swallowed[keyCode], null);
        foreach (var action in Priority)
        {
            foreach (var shortcut in shortcuts)
            {
                if (shortcut.Action != action) continue;
                // Key triggers need an exact modifier match on Down. Flags triggers fire only when
                // the modifier set changes to exactly the shortcut's set: previous 1, now 3
                // matches a shortcut with modifiers 3, while a repeated 3 does not.
                var matches = shortcut.Trigger == Trigger.Key
                    ? kind == Kind.Down && shortcut.KeyCode == keyCode && shortcut.Modifiers == modifiers
                    : kind == Kind.Flags && shortcut.Modifiers == modifiers && previousModifiers != modifiers;
                // Cancel is ignored outside dictation.
                if (!matches || (action == Schema10.Cancel && !DictationActive) ||
                    (action == Schema10.Repaste && OwnWindowFocused) ||
                    (action is Schema10.Record && OwnWindowFocused && !DictationActive)) continue;
                if (kind is Kind.Down or Kind.Flags) swallowed[keyCode] = true;
                // Auto-repeats of a matched shortcut are swallowed but fire no action.
                if (repeat)
                    return new(true, null);
                if (action == Schema10.Cancel)
                    CancelCount++;
                // In push-to-talk mode only the first Record records the held shortcut; release comes from
                // keyup or modifier loss.
                if (action == Schema10.Record && Mode == Mode.PushToTalk && !HotkeyDown)
                {
                    HotkeyDown = true;
                    HotkeyTimestamp = timestamp;
                    held = shortcut;
                }
                return new(true, action);
            }
        }
        return new((kind is Kind.Down or Kind.Flags) && repeat && swallowed[keyCode], null);
    }
    /// <summary>
    /// HotkeyTimestamp records the release time as well as the press time.
    /// </summary>
    private void Release(ulong timestamp)
    {
        held = null;
        HotkeyDown = false;
        HotkeyTimestamp = timestamp;
    }
}
