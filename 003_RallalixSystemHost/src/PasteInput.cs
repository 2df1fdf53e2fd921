using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace Rallalix.SystemHost;

static class PasteInput
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    private static Input Key(ushort key, bool up) => new()
    {
        Type = 1,
        Value = new() { Keyboard = new() { Key = key, Flags = up ? 2u : 0u, Extra = (nuint)10670535 } },
    };

    private static Input Unicode(char value, bool up) => new()
    {
        Type = 1,
        Value = new() { Keyboard = new() { Scan = value, Flags = up ? 6u : 4u, Extra = (nuint)10670535 } },
    };

    // Left and right Shift, Control and Alt, and both Windows keys.
    private static bool ModifiersReleased() =>
        new[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C }.All(key => WindowsNative.GetAsyncKeyState(key) >= 0);

    private static bool Send(Input[] inputs, CapturedTarget target,
        TargetRegistry registry, PasteOperation operation, bool clipboard = false, bool content = false)
    {
        // The verifier's private keystroke happens before target capture. Require a release
        // and a stable target for a bounded interval after the command before injecting.
        long started = Stopwatch.GetTimestamp();
        while (!ModifiersReleased())
        {
            if (operation.Cancelled || registry.OwnWindowFocused || TargetNative.GetForegroundWindow() != target.Identity.Window ||
                TargetRegistry.Identity(target.Identity.Window) != target.Identity ||
                Stopwatch.GetElapsedTime(started).TotalMilliseconds >= 500) return false;
            Thread.Sleep(5);
        }
        if (!ModifiersReleased() || TargetNative.GetForegroundWindow() != target.Identity.Window ||
            registry.InputBlocked(target, out _) is not null || !operation.BeginInjection()) return false;
        uint delivered = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
        if (clipboard) operation.RecordClipboardInput(delivered);
        if (content) operation.RecordContentDelivery(delivered != 0);
        if (!clipboard && !content) operation.RecordContentDelivery(false);
        if ((ulong)delivered == (ulong)inputs.Length) return true;
        // Release every key that a partial send left pressed, in reverse order.
        Input[] releases = inputs.Take((int)delivered).Where(input => (input.Value.Keyboard.Flags & 2) == 0)
            .Select(input => { input.Value.Keyboard.Flags |= 2; return input; }).Reverse().ToArray();
        if (releases.Length != 0) SendInput((uint)releases.Length, releases, Marshal.SizeOf<Input>());
        return false;
    }

    // Left Control + V.
    public static bool Paste(CapturedTarget target, TargetRegistry registry, PasteOperation operation) => Send([
        Key(0xA2, false), Key(0x56, false), Key(0x56, true), Key(0xA2, true)], target, registry, operation, clipboard: true);

    // Post-paste Tab is best-effort: the clipboard restore is already written before a Tab
    // is ever sent, and some paste targets cannot receive synthetic input. Inject the keystroke
    // first and treat a readable focus that differs from the original as success. A foreground
    // change, a blocked target, or focus that does not move before the timeout fails.
    public static bool Tab(CapturedTarget target, TargetRegistry registry, PasteOperation operation)
    {
        if (registry.InputBlocked(target, out AutomationElement? originalFocus) is not null || originalFocus is null) return false;
        int[] fingerprint = originalFocus.GetRuntimeId();
        if (!Send([Key(0x09, false), Key(0x09, true)], target, registry, operation)) return false;

        long started = Stopwatch.GetTimestamp();
        while (!operation.Cancelled && Stopwatch.GetElapsedTime(started).TotalMilliseconds < 200)
        {
            // A window left foreground or a moved target's blocked observation need not wait out
            // the focus timeout: the clipboard is already restored.
            if (TargetNative.GetForegroundWindow() != target.Identity.Window || registry.Blocked(target) is not null)
                return false;
            string? blocked = registry.InputBlocked(target, out AutomationElement? focus);
            if (blocked is not null and not "targetUnreachable")
                return false;
            if (blocked is null && focus is not null && !focus.GetRuntimeId().AsSpan().SequenceEqual(fingerprint)) return true;
            Thread.Sleep(5);
        }
        return false;
    }

    // Each batch holds at most 64 UTF-16 units, 128 inputs. A high surrogate cannot end a batch.
    // The first unit is sent alone.
    public static bool Type(string text, CapturedTarget target, TargetRegistry registry, PasteOperation operation)
    {
        for (int offset = 0; offset < text.Length;)
        {
            int length = offset == 0 ? text.Length > 1 && char.IsHighSurrogate(text[0]) && char.IsLowSurrogate(text[1]) ? 2 : 1
                : Math.Min(offset + 64, text.Length);
            if (length < text.Length && char.IsHighSurrogate(text[length - 1]) && char.IsLowSurrogate(text[length])) length--;
            var inputs = new Input[(length - offset) * 2];
            for (int index = offset; index < length; index++) { inputs[(index - offset) * 2] = Unicode(text[index], false); inputs[(index - offset) * 2 + 1] = Unicode(text[index], true); }
            if (!Send(inputs, target, registry, operation, content: true)) return false;
            // A short pause follows the first batch when more text remains.
            if (offset == 0 && length < text.Length) Thread.Sleep(1);
            offset = length;
        }
        return true;
    }

    // Keyboard and mouse input share the native union; the mouse variant gives it the
    // size SendInput expects for INPUT.
    [StructLayout(LayoutKind.Explicit)]
    private struct Data
    {
        [FieldOffset(0)] public Keyboard Keyboard;
        [FieldOffset(0)] public Mouse Mouse;
    }

    private struct Input
    {
        public uint Type;
        public Data Value;
    }

    private struct Keyboard
    {
        public ushort Key;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nuint Extra;
    }

    private struct Mouse
    {
        public int X;
        public int Y;
        public uint Data;
        public uint Flags;
        public uint Time;
        public nuint Extra;
    }
}
