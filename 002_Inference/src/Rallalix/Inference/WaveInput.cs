/*
 * Opens a session's WAV file, checks that the handle really points at root/sessionId/audio.wav,
 * and validates it as mono 16 kHz 16-bit PCM, recording where the data chunk lies. The returned
 * object owns the stream. ReadSamples later seeks to that chunk, reads it whole, restores the
 * stream position and converts the bytes to floats.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace Rallalix.Inference;

internal sealed class WaveInput : IDisposable
{
    public const int SampleRate = 16000;
    private long dataOffset;
    private long dataBytes;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(Microsoft.Win32.SafeHandles.SafeFileHandle file, StringBuilder path, uint length, uint flags);

    public WaveInput(FileStream stream, long dataOffset, long dataBytes)
    {
        this.dataOffset = dataOffset;
        this.dataBytes = dataBytes;
        Stream = stream;
    }

    public FileStream Stream { get; }
    /// <summary>
    /// 16000 samples per second at 2 bytes each is 32 bytes per millisecond, so 64000 data bytes
    /// give 2000 ms.
    /// </summary>
    public double AudioMs => dataBytes / 32.0;
    public void Dispose() => Stream.Dispose();

    public float[] ReadSamples()
    {
        // A byte array cannot be longer than int.MaxValue.
        if (dataBytes > int.MaxValue) throw new FormatException("AUDIO_MEMORY_BUDGET");
        var pcm = new byte[dataBytes];
        var old = Stream.Position;
        try
        {
            Stream.Position = dataOffset;
            Stream.ReadExactly(pcm);
        }
        finally { Stream.Position = old; }
        return ToSamples(pcm);
    }

    public static float[] ToSamples(ReadOnlySpan<byte> pcm)
    {
        var result = new float[pcm.Length / 2];
        // Dividing by 32768 maps -32768..32767 onto -1.0..about 0.99997. An odd trailing byte is
        // dropped by the integer halving.
        for (var i = 0; i < result.Length; i++) result[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm[(i * 2)..]) / 32768.0f;
        return result;
    }

    public static WaveInput Open(string root, string sessionId, string path)
    {
        // A parsable GUID holds no path separators or dots, so it cannot step outside root.
        if (!Guid.TryParse(sessionId, out _)) throw new FormatException("INVALID_AUDIO_SESSION");
        var expected = Path.GetFullPath(Path.Combine(root, sessionId, "audio.wav"));
        if (!string.Equals(expected, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) throw new FormatException("INVALID_AUDIO_PATH");
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var builder = new StringBuilder(32768);
            // If the buffer is too small, the call returns the size it needs rather than the
            // length written, hence the check against capacity.
            var length = GetFinalPathNameByHandleW(stream.SafeFileHandle, builder, (uint)builder.Capacity, 0);
            if (length == 0 || length >= builder.Capacity) throw new IOException("AUDIO_PATH_UNAVAILABLE");
            var actual = builder.ToString();
            // The \\?\ and \\?\UNC\ prefixes are stripped so the result compares with GetFullPath
            // output; \\?\UNC\srv\share becomes \\srv\share.
            if (actual.StartsWith("\\\\?\\UNC\\", StringComparison.Ordinal)) actual = "\\\\" + actual[8..];
            else if (actual.StartsWith("\\\\?\\", StringComparison.Ordinal)) actual = actual[4..];
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase)) throw new FormatException("AUDIO_PATH_ESCAPED");
            var limit = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            // 44 bytes is the smallest valid file: a 12-byte RIFF header, a 24-byte fmt chunk and
            // an 8-byte data header. The length must also fit the 32-bit RIFF size field.
            if (stream.Length < 44 || stream.Length > uint.MaxValue || stream.Length > limit / 4) throw new FormatException("AUDIO_MEMORY_BUDGET");
            Span<byte> head = stackalloc byte[16];
            stream.ReadExactly(head[..12]);
            if (!head[..4].SequenceEqual("RIFF"u8) || !head[8..12].SequenceEqual("WAVE"u8) || BinaryPrimitives.ReadUInt32LittleEndian(head[4..8]) != stream.Length - 8) throw new FormatException("INVALID_AUDIO_RIFF");
            var formatSeen = false;
            long dataBytes = 0, dataOffset = 0;
            // Chunks other than fmt and data are skipped unread.
            while (stream.Position + 8 <= stream.Length)
            {
                stream.ReadExactly(head[..8]);
                var size = BinaryPrimitives.ReadUInt32LittleEndian(head[4..8]);
                var body = stream.Position;
                if (size > stream.Length - body) throw new FormatException("INVALID_AUDIO_CHUNK");
                if (head[..4].SequenceEqual("fmt "u8))
                {
                    if (formatSeen || size < 16) throw new FormatException("INVALID_AUDIO_FORMAT");
                    stream.ReadExactly(head);
                    // Fields checked: PCM tag 1, one channel, 16000 Hz, 32000 bytes/s, block align
                    // 2, 16 bits. Any extra fmt bytes are skipped below.
                    if (BinaryPrimitives.ReadUInt16LittleEndian(head) != 1 || BinaryPrimitives.ReadUInt16LittleEndian(head[2..]) != 1 || BinaryPrimitives.ReadUInt32LittleEndian(head[4..]) != 16000 || BinaryPrimitives.ReadUInt32LittleEndian(head[8..]) != 32000 || BinaryPrimitives.ReadUInt16LittleEndian(head[12..]) != 2 || BinaryPrimitives.ReadUInt16LittleEndian(head[14..]) != 16) throw new FormatException("INVALID_AUDIO_FORMAT");
                    formatSeen = true;
                }
                else if (head[..4].SequenceEqual("data"u8))
                {
                    // The size must be even because each sample is two bytes, and a second data
                    // chunk is rejected.
                    if (dataBytes != 0 || size == 0 || (size & 1) != 0) throw new FormatException("INVALID_AUDIO_DATA");
                    dataBytes = size;
                    dataOffset = body;
                }
                // Odd-sized chunks carry one pad byte, so a size of 5 advances 6 bytes.
                stream.Position = checked(body + size + (size & 1));
            }
            // Landing exactly on the end rejects trailing bytes too short to form a chunk header.
            if (!formatSeen || dataBytes == 0 || stream.Position != stream.Length) throw new FormatException("INVALID_AUDIO_WAVE");
            stream.Position = 0;
            return new WaveInput(stream, dataOffset, dataBytes);
        }
        catch { stream.Dispose(); throw; }
    }
}
