using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Rallalix.Contract;
using static Rallalix.SystemHost.RawNative;
using static Rallalix.SystemHost.WindowsNative;

namespace Rallalix.SystemHost;

/// <summary>
/// A WH_KEYBOARD_LL hook on its own thread. Every key event passes through HotkeyState, which
/// decides whether it is swallowed, and goes into the KeyEventQueue. The hotkey state is only
/// touched on the hook thread; UpdateState and PressedKeys run there through its message queue.
/// </summary>
internal sealed class KeyboardHook : IDisposable
{
    private const uint Work = 0x8001;
    private const uint Reinstall = 0x8002;
    // PasteInput marks its own injected keys with this extra-info value; they are passed on
    // without reaching the hotkey state.
    private const nuint OwnInput = 10670535;
    private const uint Injected = 0x10;

    private readonly KeyEventQueue events;
    private readonly RawKeyboardObserver raw;
    private readonly HotkeyState state = new();
    private readonly bool[] keys = new bool[256];
    private readonly ConcurrentQueue<Action> commands = new();
    private readonly HookProcedure procedure;
    private readonly Thread thread;
    private readonly ManualResetEventSlim ready = new();
    private nint hook;
    private uint threadId;
    private ulong sequence;
    private int failed;
    private int closing;
    private long passed;
    private long lastInput = Environment.TickCount64;

    public KeyboardHook(KeyEventQueue events, RawKeyboardObserver raw)
    {
        this.events = events;
        this.raw = raw;
        procedure = Callback;
        thread = new Thread(Run) { IsBackground = true, Name = "Rallalix.KeyboardHook" };
    }

    public bool Enabled => Volatile.Read(ref hook) != 0 && !Failed;
    public bool Failed => Volatile.Read(ref failed) != 0;
    public long PassedCount => Interlocked.Read(ref passed);
    public long KeyboardIdleMs => Environment.TickCount64 - Interlocked.Read(ref lastInput);

    /// <summary>
    /// Installs the hook and waits up to two seconds for it; a hook that cannot be had marks the
    /// hook failed.
    /// </summary>
    public void Start()
    {
        thread.Start();
        if (!ready.Wait(TimeSpan.FromSeconds(2))) Volatile.Write(ref failed, 1);
    }

    public void RequestReinstall()
    {
        if (threadId != 0) PostThreadMessage(threadId, Reinstall, 0, 0);
    }

    public Task UpdateState(Action<HotkeyState> change) => Invoke(() => { change(state); return true; });

    public Task<int[]> PressedKeys() => Invoke(() => Enumerable.Range(0, 256).Where(key => keys[key]).ToArray());

    private Task<T> Invoke<T>(Func<T> action)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        commands.Enqueue(() =>
        {
            try { completion.TrySetResult(action()); }
            catch (Exception error) { completion.TrySetException(error); }
        });
        if (threadId == 0 || Failed || !PostThreadMessage(threadId, Work, 0, 0))
            completion.TrySetException(new InvalidOperationException("KEYBOARD_HOOK_CLOSED"));
        return completion.Task;
    }

    private void Run()
    {
        try
        {
            // The empty peek creates this thread's message queue before anyone posts to it.
            PeekMessage(out _, 0, 0, 0, 0);
            threadId = GetCurrentThreadId();
            Install();
            ready.Set();
            int status;
            while ((status = GetMessage(out var message, 0, 0, 0)) > 0)
            {
                if (message.Id == Work)
                {
                    while (commands.TryDequeue(out var command)) command();
                }
                else if (message.Id == Reinstall)
                {
                    // Windows drops a hook whose callback was too slow without telling it; the
                    // keys it missed meanwhile are read back from the keyboard state.
                    UnhookWindowsHookEx(hook);
                    Volatile.Write(ref hook, 0);
                    Install();
                    Reconcile();
                }
                else { TranslateMessage(ref message); DispatchMessage(ref message); }
            }
            if (status < 0 || Volatile.Read(ref closing) == 0) Volatile.Write(ref failed, 1);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("KEYBOARD_HOOK_FAILED:" + exception.GetType().Name);
            Volatile.Write(ref failed, 1);
        }
        finally
        {
            if (hook != 0) UnhookWindowsHookEx(hook);
            Volatile.Write(ref hook, 0);
            while (commands.TryDequeue(out var command)) command();
            ready.Set();
            GC.KeepAlive(procedure);
        }
    }

    private void Install()
    {
        nint installed = SetWindowsHookEx(WH_KEYBOARD_LL, procedure, GetModuleHandle(null), 0);
        if (installed == 0) throw new InvalidOperationException("KEYBOARD_HOOK_INSTALL_FAILED");
        Volatile.Write(ref hook, installed);
    }

    private void Reconcile()
    {
        bool[] before = (bool[])keys.Clone();
        for (int key = 0; key < 256; key++)
        {
            // Mouse buttons and the side-neutral Shift, Control and Alt never come through the hook.
            if (key is 1 or 2 or 4 or 5 or 6 or 0x10 or 0x11 or 0x12) continue;
            keys[key] = (GetAsyncKeyState(key) & 0x8000) != 0;
        }
        long release = state.RecoveryReleaseNs(before, keys, raw.Releases);
        state.Reconcile(keys, release > 0 ? (ulong)release : MainClock.Now());
        events.Reconcile(sequence, keys, state.HotkeyDown, state.HotkeyTimestamp, state.CancelCount);
    }

    private nint Callback(int code, nuint wParam, nint lParam)
    {
        if (code < 0) return CallNextHookEx(hook, code, wParam, lParam);
        try
        {
            var input = Marshal.PtrToStructure<KeyboardInput>(lParam);
            if (input.ExtraInfo == OwnInput) return CallNextHookEx(hook, code, wParam, lParam);
            int key = (int)(input.VirtualKey & 0xFF);
            // WM_KEYUP and WM_SYSKEYUP; every other message is a key going down.
            bool up = wParam is 0x0101 or 0x0105;
            bool repeat = !up && keys[key];
            keys[key] = !up;
            bool modifier = key is >= 0xA0 and <= 0xA5 or 0x5B or 0x5C;
            Kind kind = modifier ? Kind.Flags : up ? Kind.Up : Kind.Down;
            int modifiers = HotkeyState.Modifiers(keys);
            ulong now = MainClock.Now();
            HotkeyDecision decision = state.Handle(kind, key, modifiers, repeat, now, modifier ? !up : null);
            events.Push(new KeyEvent(++sequence, kind, key, modifiers, repeat, decision.Swallowed, now),
                !up, state.HotkeyDown, state.HotkeyTimestamp, state.CancelCount);
            if ((input.Flags & Injected) == 0) Interlocked.Increment(ref passed);
            Interlocked.Exchange(ref lastInput, Environment.TickCount64);
            if (decision.Swallowed) return 1;
        }
        catch (Exception exception)
        {
            // An exception must not leave the callback; the monitor stops the host instead.
            Console.Error.WriteLine("KEYBOARD_HOOK_FAILED:" + exception.GetType().Name);
            Volatile.Write(ref failed, 1);
        }
        return CallNextHookEx(hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref closing, 1);
        // Message 18 ends GetMessage on the hook thread.
        if (threadId != 0 && thread.IsAlive) PostThreadMessage(threadId, 18, 0, 0);
        if (thread.IsAlive) thread.Join(TimeSpan.FromSeconds(2));
    }
}
