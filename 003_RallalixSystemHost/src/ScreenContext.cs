using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Rallalix.SystemHost;

/// <summary>
/// Reads the target window as it is on screen: its text through Windows OCR, or with
/// allowScreenshot a JPEG of it, base64-encoded and scaled down until it stays within the
/// contract's 1,000,000 characters. One read runs at a time; Cancel(session) ends that session's
/// read and Close() ends any read and refuses later ones. A cancelled read, a read that allowed()
/// no longer permits, and a missing OCR engine or Windows Runtime return null.
/// </summary>
internal sealed class ScreenContext
{
    private const int MaximumBase64 = 1_000_000;
    private readonly object gate = new();
    private (string Session, CancellationTokenSource Cancellation)? running;
    private bool closed;

    public async Task<string?> Read(CapturedTarget target, Func<bool> allowed, bool allowScreenshot = false)
    {
        CancellationTokenSource cancellation = new();
        lock (gate)
        {
            if (closed || running is not null) { cancellation.Dispose(); return null; }
            running = (target.SessionId, cancellation);
        }
        try
        {
            (byte[] pixels, int width, int height) = await Task.Run(() => Capture(target.Identity.Window));
            if (!allowed()) return null;
            string? result = allowScreenshot
                ? await Jpeg(pixels, width, height, cancellation.Token)
                : await Ocr(pixels, width, height, cancellation.Token);
            return result is not null && allowed() ? result : null;
        }
        catch (OperationCanceledException) { return null; }
        catch (ExternalException) { return null; }
        finally
        {
            lock (gate) running = null;
            cancellation.Dispose();
        }
    }

    public void Cancel(string session)
    {
        lock (gate)
            if (running is { } read && read.Session == session) read.Cancellation.Cancel();
    }

    public void Close()
    {
        lock (gate)
        {
            closed = true;
            running?.Cancellation.Cancel();
        }
    }

    private static async Task<string?> Ocr(byte[] pixels, int width, int height, CancellationToken token)
    {
        if (OcrEngine.TryCreateFromUserProfileLanguages() is not { } engine
            || Math.Max(width, height) > OcrEngine.MaxImageDimension) return null;
        using SoftwareBitmap bitmap = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(),
            BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Ignore);
        OcrResult result = await engine.RecognizeAsync(bitmap).AsTask(token);
        string text = string.Join("\n", result.Lines.Select(line => line.Text));
        return text.Length == 0 ? null : ContextClipboard.Bound(text);
    }

    /// <summary>
    /// Starts at most 1600 pixels on the longer side and shrinks by 0.7 until the base64 text fits.
    /// </summary>
    private static async Task<string> Jpeg(byte[] pixels, int width, int height, CancellationToken token)
    {
        for (double scale = Math.Min(1, 1600.0 / Math.Max(width, height)); ; scale *= 0.7)
        {
            using InMemoryRandomAccessStream stream = new();
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream,
                new BitmapPropertySet { ["ImageQuality"] = new(0.8f, Windows.Foundation.PropertyType.Single) }).AsTask(token);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)width, (uint)height, 96, 96, pixels);
            encoder.BitmapTransform.ScaledWidth = (uint)Math.Max(1, width * scale);
            encoder.BitmapTransform.ScaledHeight = (uint)Math.Max(1, height * scale);
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
            await encoder.FlushAsync().AsTask(token);
            byte[] jpeg = new byte[stream.Size];
            using DataReader reader = new(stream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)jpeg.Length).AsTask(token);
            reader.ReadBytes(jpeg);
            if ((jpeg.Length + 2) / 3 * 4 <= MaximumBase64) return Convert.ToBase64String(jpeg);
        }
    }

    /// <summary>
    /// Runs the copy per-monitor DPI aware (v2) on this thread, so that on a scaled display the
    /// window rectangle is in the same physical pixels that BitBlt copies; the thread's previous
    /// awareness is restored afterwards.
    /// </summary>
    private static (byte[] Pixels, int Width, int Height) Capture(nint window)
    {
        nint awareness = WindowsNative.SetThreadDpiAwarenessContext(WindowsNative.PerMonitorAwareV2);
        try { return Copy(window); }
        finally { if (awareness != 0) WindowsNative.SetThreadDpiAwarenessContext(awareness); }
    }

    /// <summary>Copies the window's screen rectangle as top-down 32-bit BGRA pixels.</summary>
    private static (byte[] Pixels, int Width, int Height) Copy(nint window)
    {
        if (!WindowsNative.GetWindowRect(window, out WindowsNative.ScreenRect rect)) throw new Win32Exception();
        int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
        if (width <= 0 || height <= 0) throw new InvalidOperationException("SCREEN_CAPTURE_EMPTY");
        nint screen = WindowsNative.GetDC(0);
        if (screen == 0) throw new Win32Exception();
        nint memory = WindowsNative.CreateCompatibleDC(screen);
        nint bitmap = WindowsNative.CreateCompatibleBitmap(screen, width, height);
        try
        {
            nint previous = WindowsNative.SelectObject(memory, bitmap);
            bool copied = WindowsNative.BitBlt(memory, 0, 0, width, height, screen, rect.Left, rect.Top,
                WindowsNative.SourceCopy | WindowsNative.CaptureBlt);
            WindowsNative.SelectObject(memory, previous);
            if (!copied) throw new Win32Exception();
            WindowsNative.DibHeader header = new() { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
            byte[] pixels = new byte[checked(width * height * 4)];
            if (WindowsNative.GetDIBits(memory, bitmap, 0, (uint)height, pixels, ref header, 0) != height)
                throw new Win32Exception();
            return (pixels, width, height);
        }
        finally
        {
            ClipboardNative.DeleteObject(bitmap);
            WindowsNative.DeleteDC(memory);
            WindowsNative.ReleaseDC(0, screen);
        }
    }
}

internal static partial class WindowsNative
{
    public const uint SourceCopy = 0x00CC0020, CaptureBlt = 0x40000000;
    /// <summary>DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.</summary>
    public const nint PerMonitorAwareV2 = -4;

    [StructLayout(LayoutKind.Sequential)]
    public struct ScreenRect { public int Left, Top, Right, Bottom; }

    /// <summary>BITMAPINFOHEADER; a negative Height asks for top-down rows.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DibHeader
    {
        public uint Size; public int Width, Height; public ushort Planes, BitCount;
        public uint Compression, SizeImage; public int XPelsPerMeter, YPelsPerMeter; public uint ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetWindowRect(nint window, out ScreenRect rect);
    [DllImport("user32.dll")]
    public static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint window);
    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint window, nint dc);
    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint dc, nint gdiObject);
    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern bool BitBlt(nint target, int x, int y, int width, int height, nint source, int sourceX,
        int sourceY, uint operation);
    [DllImport("gdi32.dll")]
    public static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref DibHeader header,
        uint usage);
    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint dc);
}
