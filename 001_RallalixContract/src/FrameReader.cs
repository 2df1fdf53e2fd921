namespace Rallalix.Contract;
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

public sealed class FrameReader
{
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting, so malformed bytes surface as an error
    /// rather than garbled text.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly Stream input;
    private readonly int maximumBytes;
    private readonly byte[] pending = new byte[4096];
    private int offset;
    private int count;
    public FrameReader(Stream input, int maximumBytes = 1048576) { this.input = input; this.maximumBytes = maximumBytes; }
    public async Task<string?> ReadLineAsync()
    {
        using var frame = new MemoryStream();
        while (true) {
            // End of stream returns the partial last line if any bytes were buffered, and null
            // only when nothing remains.
            if (offset == count) { count = await input.ReadAsync(pending); offset = 0; if (count == 0) return frame.Length == 0 ? null : Utf8.GetString(frame.ToArray()); }
            byte value = pending[offset++];
            // The newline itself is consumed and never stored, and a blank line yields an empty
            // string.
            if (value == (byte)'\n') return Utf8.GetString(frame.ToArray());
            // Checked before writing, so a line may hold exactly maximumBytes bytes before its
            // newline.
            if (frame.Length >= maximumBytes) throw new FormatException("Frame exceeds byte limit");
            frame.WriteByte(value);
        }
    }
    public async Task<ContractMessage?> ReadMessageAsync(Action invalid)
    {
        while (true) {
            // A line that is not valid UTF-8 has been read whole before decoding fails, so it is
            // skipped like any other bad line.
            string? line;
            try { line = await ReadLineAsync(); }
            catch (DecoderFallbackException) { invalid(); continue; }
            if (line is null) return null;
            // A bad line calls invalid and the loop moves on, while a line over the byte limit
            // throws out of ReadLineAsync uncaught.
            try { return ContractMessage.FromJson(line); }
            catch (Exception exception) when (exception is FormatException or JsonException) { invalid(); }
        }
    }
}
