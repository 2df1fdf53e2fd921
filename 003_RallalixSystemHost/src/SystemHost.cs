/*
 * Takes a deep copy of every format currently on the Windows clipboard and can later put those
 * copies back. Capture enumerates the formats, duplicates each handle through Clone and keeps the
 * copies as Entry objects that the snapshot owns. Write clones each stored entry again before
 * handing it to the clipboard, so the snapshot keeps its own handles and Dispose can still free
 * them. Count enforces a shared 64 MiB budget across all formats within one Capture or one Write
 * call.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Rallalix.Contract;

namespace Rallalix.SystemHost;

internal sealed record ClipboardTicket(long Generation, Task<bool> Read);

internal sealed class ClipboardSnapshot : IDisposable
{
    /// <summary>
    /// Upper bound for any single item and for the running total that Count accumulates across
    /// formats.
    /// </summary>
    private const ulong MaxBytes = 64UL * 1024 * 1024;

    public static ClipboardSnapshot Capture()
    {
        var snapshot = new ClipboardSnapshot();
        ulong total = 0;
        uint format = 0;
        // Any failure, including a failed Clone part-way through, disposes the entries copied so
        // far before rethrowing, so a partial snapshot never leaks handles.
        try
        {
            while (true)
            {
                // EnumClipboardFormats returns 0 both at the end of the list and on error, so the
                // last error is cleared first and checked afterwards to tell them apart.
                ClipboardNative.SetLastError(0);
                format = ClipboardNative.EnumClipboardFormats(format);
                if (format == 0)
                {
                    if (Marshal.GetLastWin32Error() != 0) throw new InvalidOperationException("CLIPBOARD_ENUM_FAILED");
                    break;
                }
                // The capture is refused outright, rather than skipping the format, when it would
                // exceed 256 entries, is owner-display, or falls in the 0x0200 to 0x03ff range.
                if (snapshot.entries.Count >= 256 || format == (uint)ClipboardNative.CF.OWNERDISPLAY ||
                    (format >= 0x0200 && format <= 0x03ff)) throw new InvalidOperationException("CLIPBOARD_FORMAT_NOT_TRANSFERABLE");
                var original = ClipboardNative.GetClipboardData(format);
                if (original == 0) throw new InvalidOperationException("CLIPBOARD_BACKUP_FAILED");
                var clone = Clone(format, original, ref total);
                if (clone == 0) throw new InvalidOperationException("CLIPBOARD_BACKUP_FAILED");
                snapshot.entries.Add(new(format, clone));
            }
            return snapshot;
        }
        catch { snapshot.Dispose(); throw; }
    }

    private static void Count(ulong size, ref ulong total)
    {
        // The check is written as total > MaxBytes - size so it cannot overflow; with 60 MiB
        // already counted, a 5 MiB item fails because 60 > 59. A zero size also throws, which
        // turns failed size queries into errors.
        if (size == 0 || size > MaxBytes || total > MaxBytes - size)
            throw new InvalidOperationException("CLIPBOARD_BACKUP_LIMIT");
        total += size;
    }

    private static nint Clone(uint format, nint original, ref ulong total)
    {
        if (format is (uint)ClipboardNative.CF.BITMAP or (uint)ClipboardNative.CF.DSPBITMAP)
        {
            if (ClipboardNative.GetObject(original, Marshal.SizeOf<ClipboardNative.Bitmap>(), out var bitmap) == 0 ||
                bitmap.WidthBytes <= 0 || bitmap.Height == 0)
                throw new InvalidOperationException("CLIPBOARD_BITMAP_INVALID");
            // Height can be negative, so its absolute value is used; WidthBytes 4000 and Height
            // -300 count as 1,200,000 bytes.
            Count(checked((ulong)bitmap.WidthBytes * (ulong)Math.Abs((long)bitmap.Height)), ref total);
            // Zero width and height keep the source dimensions.
            return ClipboardNative.CopyImage(original, 0, 0, 0, ClipboardNative.LR_CREATEDIBSECTION);
        }
        if (format is (uint)ClipboardNative.CF.ENHMETAFILE or (uint)ClipboardNative.CF.DSPENHMETAFILE)
        {
            // With a zero buffer size the call returns the required byte count, which is only
            // counted here, not copied.
            Count(ClipboardNative.GetEnhMetaFileBits(original, 0, 0), ref total);
            return ClipboardNative.CopyEnhMetaFile(original, null);
        }
        if (format == (uint)ClipboardNative.CF.PALETTE)
        {
            const int LogPaletteSize = 4;
            const int PaletteEntrySize = 4;
            var count = ClipboardNative.GetPaletteEntries(original, 0, 0, 0);
            if (count == 0 || count > 0xffff) throw new InvalidOperationException("CLIPBOARD_PALETTE_INVALID");
            // Header of a 2-byte version and a 2-byte entry count, then 4 bytes per entry; 256
            // entries need 4 + 1024 = 1028 bytes.
            var byteCount = checked(LogPaletteSize + ((int)count * PaletteEntrySize));
            Count((ulong)byteCount, ref total);
            var log = Marshal.AllocHGlobal(byteCount);
            try
            {
                Marshal.WriteInt16(log, 0x0300);
                Marshal.WriteInt16(log, 2, (short)count);
                if (ClipboardNative.GetPaletteEntries(original, 0, count, log + LogPaletteSize) != count)
                    throw new InvalidOperationException("CLIPBOARD_PALETTE_FAILED");
                return ClipboardNative.CreatePalette(log);
            }
            finally { Marshal.FreeHGlobal(log); }
        }
        // The generic path copies the raw bytes of the global memory block; the cast to int below
        // cannot overflow because Count has already capped size at 64 MiB.
        var size = ClipboardNative.GlobalSize(original).ToUInt64();
        Count(size, ref total);
        var source = ClipboardNative.GlobalLock(original);
        if (source == 0) throw new InvalidOperationException("CLIPBOARD_LOCK_FAILED");
        try
        {
            var bytes = new byte[checked((int)size)];
            Marshal.Copy(source, bytes, 0, bytes.Length);
            // The copied block still holds the source metafile handle, so a separate metafile copy
            // is made and written into the new header; both the block bytes and the metafile bits
            // count toward the limit.
            if (format is (uint)ClipboardNative.CF.METAFILEPICT or (uint)ClipboardNative.CF.DSPMETAFILEPICT)
            {
                if (size < (ulong)Marshal.SizeOf<ClipboardNative.MetafilePicture>()) throw new InvalidOperationException("CLIPBOARD_METAFILE_INVALID");
                var header = Marshal.PtrToStructure<ClipboardNative.MetafilePicture>(source);
                Count(ClipboardNative.GetMetaFileBitsEx(header.Metafile, 0, 0), ref total);
                var copy = ClipboardNative.CopyMetaFile(header.Metafile, null);
                if (copy == 0) throw new InvalidOperationException("CLIPBOARD_METAFILE_FAILED");
                nint destination = 0;
                try
                {
                    header.Metafile = copy;
                    destination = ClipboardNative.Allocate(bytes);
                    var target = ClipboardNative.GlobalLock(destination);
                    if (target == 0) throw new InvalidOperationException("CLIPBOARD_LOCK_FAILED");
                    try { Marshal.StructureToPtr(header, target, false); } finally { ClipboardNative.GlobalUnlock(destination); }
                    return destination;
                }
                catch
                {
                    ClipboardNative.DeleteMetaFile(copy);
                    if (destination != 0) ClipboardNative.GlobalFree(destination);
                    throw;
                }
            }
            return ClipboardNative.Allocate(bytes);
        }
        finally { ClipboardNative.GlobalUnlock(original); }
    }

    public void Write()
    {
        // The budget restarts for each Write, so the same snapshot can be written more than once.
        ulong total = 0;
        foreach (var entry in entries)
        {
            using var clone = new Entry(entry.Format, Clone(entry.Format, entry.Handle, ref total));
            if (clone.Handle == 0 || ClipboardNative.SetClipboardData(clone.Format, clone.Handle) == 0)
                throw new InvalidOperationException("CLIPBOARD_RESTORE_FAILED");
            // After a successful SetClipboardData the clipboard owns the handle, so it is zeroed
            // to stop the using block from freeing it; on failure the clone is freed by that using
            // block.
            clone.Handle = 0;
        }
    }

    public void Dispose() { foreach (var entry in entries) entry.Dispose(); entries.Clear(); }

    private readonly List<Entry> entries = new();

    private sealed class Entry(uint format, nint handle) : IDisposable
    {
        public readonly uint Format = format;
        public nint Handle = handle;
        /// <summary>
        /// The release call is chosen by format, and for metafile pictures the embedded metafile is
        /// deleted before the block that holds it. Zeroing Handle at the end makes a second Dispose
        /// do nothing.
        /// </summary>
        public void Dispose()
        {
            if (Handle == 0) return;
            if (Format is (uint)ClipboardNative.CF.BITMAP or (uint)ClipboardNative.CF.PALETTE or (uint)ClipboardNative.CF.DSPBITMAP)
                ClipboardNative.DeleteObject(Handle);
            else if (Format is (uint)ClipboardNative.CF.ENHMETAFILE or (uint)ClipboardNative.CF.DSPENHMETAFILE)
                ClipboardNative.DeleteEnhMetaFile(Handle);
            else
            {
                if (Format is (uint)ClipboardNative.CF.METAFILEPICT or (uint)ClipboardNative.CF.DSPMETAFILEPICT)
                {
                    var data = ClipboardNative.GlobalLock(Handle);
                    if (data != 0) { ClipboardNative.DeleteMetaFile(Marshal.PtrToStructure<ClipboardNative.MetafilePicture>(data).Metafile); ClipboardNative.GlobalUnlock(Handle); }
                }
                ClipboardNative.GlobalFree(Handle);
            }
            Handle = 0;
        }
    }
}
