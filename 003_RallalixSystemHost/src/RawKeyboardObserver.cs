using System.Runtime.InteropServices;
using static Rallalix.SystemHost.RawNative;
using static Rallalix.SystemHost.WindowsNative;

namespace Rallalix.SystemHost;

/// <summary>
/// Counts raw keyboard input from real devices, seen by a hidden message-only window even in the
/// background. The count is compared with the hook's, so a hook that Windows dropped is noticed.
/// It also keeps each key's last release time, in MainClock nanoseconds.
/// </summary>
internal sealed class RawKeyboardObserver : IDisposable
{
    private readonly WindowProcedure procedure;
    private readonly Thread thread;
    private readonly ManualResetEventSlim ready = new();
    private readonly string className = "Rallalix.Raw." + Guid.NewGuid().ToString("N");
    private nint window;
    private uint threadId;
    private long count;
    private int failed;
    private int closing;

    public RawKeyboardObserver()
    {
        procedure = WindowMessage;
        thread = new Thread(Run) { IsBackground = true, Name = "Rallalix.RawKeyboard" };
    }

    public long Count => Interlocked.Read(ref count);
    public bool Failed => Volatile.Read(ref failed) != 0;
    public long[] Releases { get; } = new long[256];

    public void Start()
    {
        thread.Start();
        if (!ready.Wait(TimeSpan.FromSeconds(2))) Volatile.Write(ref failed, 1);
    }

    private void Run()
    {
        var instance = GetModuleHandle(null);
        var registered = false;
        try
        {
            PeekMessage(out _, 0, 0, 0, 0);
            threadId = GetCurrentThreadId();
            var windowClass = new WindowClass
            {
                Size = (uint)Marshal.SizeOf<WindowClass>(),
                Procedure = Marshal.GetFunctionPointerForDelegate(procedure),
                Instance = instance,
                ClassName = className
            };
            if (RegisterClassEx(ref windowClass) == 0) throw new InvalidOperationException("RAW_CLASS_FAILED");
            registered = true;
            // Parent -3 makes a message-only window; the input sink flag delivers keys typed into
            // other programs' windows too. Usage page 1, usage 6 is the keyboard.
            window = CreateWindowEx(0, className, "", 0, 0, 0, 0, 0, new(-3), 0, instance, 0);
            if (window == 0) throw new InvalidOperationException("RAW_WINDOW_FAILED");
            RawInputDevice[] devices = [new() { UsagePage = 1, Usage = 6, Flags = RIDEV_INPUTSINK, Target = window }];
            if (!RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf<RawInputDevice>()))
                throw new InvalidOperationException("RAW_REGISTER_FAILED");
            ready.Set();
            int status;
            while ((status = GetMessage(out var message, 0, 0, 0)) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
            if (status < 0 || Volatile.Read(ref closing) == 0) Volatile.Write(ref failed, 1);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("RAW_KEYBOARD_FAILED:" + exception.GetType().Name);
            Volatile.Write(ref failed, 1);
        }
        finally
        {
            if (window != 0) DestroyWindow(window);
            window = 0;
            if (registered) UnregisterClass(className, instance);
            ready.Set();
            GC.KeepAlive(procedure);
        }
    }

    private nint WindowMessage(nint handle, uint message, nuint wParam, nint lParam)
    {
        if (message == WM_INPUT)
        {
            try { Read(lParam); }
            catch (Exception exception)
            {
                Console.Error.WriteLine("RAW_KEYBOARD_FAILED:" + exception.GetType().Name);
                Volatile.Write(ref failed, 1);
            }
        }
        return DefWindowProc(handle, message, wParam, lParam);
    }

    private unsafe void Read(nint input)
    {
        uint header = (uint)sizeof(RawInputHeader);
        uint size = 0;
        if (GetRawInputData(input, RID_INPUT, 0, ref size, header) != 0 || size < header + sizeof(RawKeyboard)) return;
        byte* buffer = stackalloc byte[(int)size];
        if (GetRawInputData(input, RID_INPUT, (nint)buffer, ref size, header) == uint.MaxValue) return;
        var head = *(RawInputHeader*)buffer;
        // Type 1 is the keyboard; a zero device is input that a program injected.
        if (head.Type != 1 || head.Device == 0) return;
        var keyboard = *(RawKeyboard*)(buffer + header);
        if (keyboard.VirtualKey is 0 or 0xFF) return;
        Interlocked.Increment(ref count);
        // Flag 1 marks a release. Raw input names Shift, Control and Alt without their side, so
        // the scan code or the E0 prefix (flag 2) picks the side the hook reports.
        if ((keyboard.Flags & 1) == 0) return;
        int key = keyboard.VirtualKey switch
        {
            0x10 => keyboard.MakeCode == 0x36 ? 0xA1 : 0xA0,
            0x11 => (keyboard.Flags & 2) != 0 ? 0xA3 : 0xA2,
            0x12 => (keyboard.Flags & 2) != 0 ? 0xA5 : 0xA4,
            _ => keyboard.VirtualKey & 0xFF
        };
        Volatile.Write(ref Releases[key], (long)MainClock.Now());
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref closing, 1);
        if (threadId != 0 && thread.IsAlive) PostThreadMessage(threadId, 18, 0, 0);
        if (thread.IsAlive) thread.Join(TimeSpan.FromSeconds(2));
    }
}
