using System.Runtime.InteropServices;

namespace Rallalix.SystemHost;

/// <summary>
/// Clipboard, global-memory and GDI calls for reading, backing up and writing the clipboard.
/// </summary>
internal static partial class ClipboardNative
{
    public enum CF : uint
    {
        TEXT = 1,
        BITMAP = 2,
        METAFILEPICT = 3,
        PALETTE = 9,
        UNICODETEXT = 13,
        ENHMETAFILE = 14,
        OWNERDISPLAY = 0x0080,
        DSPBITMAP = 0x0082,
        DSPMETAFILEPICT = 0x0083,
        DSPENHMETAFILE = 0x008E,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Bitmap
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public ushort Planes;
        public ushort BitsPixel;
        public nint Bits;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MetafilePicture
    {
        public int Mode;
        public int Width;
        public int Height;
        public nint Metafile;
    }

    public const uint LR_CREATEDIBSECTION = 0x2000;
    private const uint GMEM_MOVEABLE = 0x0002;

    private static int ownWindowlessReads;

    /// <summary>
    /// True while this process itself holds the clipboard open without a window, so a delayed
    /// render requested meanwhile is not taken for the paste target's read.
    /// </summary>
    public static bool OwnWindowlessRead => Volatile.Read(ref ownWindowlessReads) != 0;

    public static void BeginOwnWindowlessRead() => Interlocked.Increment(ref ownWindowlessReads);

    public static void EndOwnWindowlessRead() => Interlocked.Decrement(ref ownWindowlessReads);

    /// <summary>
    /// A movable global block holding a copy of bytes, or 0 when it cannot be had.
    /// </summary>
    public static nint Allocate(byte[] bytes)
    {
        nint block = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes.Length);
        if (block == 0) return 0;
        nint target = GlobalLock(block);
        if (target == 0) { GlobalFree(block); return 0; }
        try { Marshal.Copy(bytes, 0, target, bytes.Length); }
        finally { GlobalUnlock(block); }
        return block;
    }

    /// <summary>
    /// Puts bytes on the open clipboard under format; the clipboard owns the block afterwards.
    /// </summary>
    public static void Set(uint format, byte[] bytes)
    {
        nint block = Allocate(bytes);
        if (block == 0) throw new InvalidOperationException("CLIPBOARD_ALLOCATE_FAILED");
        if (SetClipboardData(format, block) == 0)
        {
            GlobalFree(block);
            throw new InvalidOperationException("CLIPBOARD_SET_FAILED");
        }
    }

    [DllImport("kernel32.dll")]
    public static extern void SetLastError(uint code);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool OpenClipboard(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint EnumClipboardFormats(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetClipboardData(uint format, nint data);

    [DllImport("user32.dll")]
    public static extern nint GetClipboardOwner();

    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    public static extern nint GetOpenClipboardWindow();

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "RegisterClipboardFormatW")]
    public static extern uint RegisterClipboardFormat(string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalLock(nint block);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalUnlock(nint block);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nuint GlobalSize(nint block);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalFree(nint block);

    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
    public static extern int GetObject(nint gdiObject, int size, out Bitmap bitmap);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint gdiObject);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint CopyImage(nint image, uint type, int width, int height, uint flags);

    [DllImport("gdi32.dll")]
    public static extern uint GetEnhMetaFileBits(nint metafile, uint size, nint buffer);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CopyEnhMetaFileW")]
    public static extern nint CopyEnhMetaFile(nint metafile, string? file);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteEnhMetaFile(nint metafile);

    [DllImport("gdi32.dll")]
    public static extern uint GetMetaFileBitsEx(nint metafile, uint size, nint buffer);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CopyMetaFileW")]
    public static extern nint CopyMetaFile(nint metafile, string? file);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteMetaFile(nint metafile);

    [DllImport("gdi32.dll")]
    public static extern uint GetPaletteEntries(nint palette, uint start, uint count, nint entries);

    [DllImport("gdi32.dll")]
    public static extern nint CreatePalette(nint logPalette);
}
