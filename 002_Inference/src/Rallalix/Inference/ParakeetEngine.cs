using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SherpaOnnx;

namespace Rallalix.Inference;

/// <summary>Resident Parakeet transducer, decoded natively in-process through sherpa-onnx.</summary>
internal sealed partial class ParakeetEngine : IDisposable
{
    private const long MaxModelFileBytes = 2L * 1024 * 1024 * 1024;
    private const long MaxTokenFileBytes = 4L << 20;
    private const int HotwordActivePaths = 8;
    // Bonus per matched hotword token.
    private const float HotwordScore = 2;
    private OfflineRecognizer? recognizer;
    private nint handle;
    private string[]? files;
    private string? bpeVocab;
    private bool beam;
    private string provider = "cpu";

    private static readonly string[] ModelFiles = ["encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt"];

    [DllImport("sherpa-onnx-c-api", EntryPoint = "SherpaOnnxCreateOfflineStreamWithHotwords")]
    private static extern nint SherpaOnnxCreateOfflineStreamWithHotwords(nint recognizer, [MarshalAs(UnmanagedType.LPUTF8Str)] string? hotwords);

    public bool IsLoaded => recognizer != null;

    /// <summary>Leaves two cores free, with at least one and at most six threads.</summary>
    public static int Threads(int processors) => Math.Clamp(processors - 2, 1, 6);

    /// <summary>Full paths of the model files in a fully qualified directory; links, reparse points and empty or oversized files are refused.</summary>
    public static string[] ResolveModelFiles(string directory)
    {
        if (!Path.IsPathFullyQualified(directory)) throw new FormatException("INVALID_MODEL_PATH");
        var root = new DirectoryInfo(directory);
        if (!IsPlain(root)) throw new FileNotFoundException("MODEL_DIRECTORY_UNAVAILABLE");
        return ModelFiles.Select(name =>
        {
            var info = new FileInfo(Path.Combine(root.FullName, name));
            if (!IsPlain(info)) throw new FileNotFoundException("MODEL_FILE_UNAVAILABLE");
            if (info.Length == 0 || info.Length > MaxModelFileBytes) throw new InvalidDataException("MODEL_FILE_SIZE");
            return info.FullName;
        }).ToArray();
    }

    // Cloud Files placeholders are genuine NTFS reparse points; resolving one would hydrate downloads.
    private static bool IsPlain(FileSystemInfo entry) =>
        entry.Exists && !entry.Attributes.HasFlag(FileAttributes.ReparsePoint) && entry.LinkTarget is null;

    /// <summary>Format checks before native load: each ONNX file starts with a protobuf field-1 tag, and the tokens file is small, well-formed and holds a blank token.</summary>
    public static void ValidateModelContents(string[] files)
    {
        // Only the three ONNX files get the first-byte check; the fourth entry is the tokens file,
        // checked line by line below.
        foreach (var file in files.Take(3))
        {
            using var stream = File.OpenRead(file);
            if (stream.ReadByte() != 0x08) throw new InvalidDataException("MODEL_FILE_FORMAT");
        }
        var tokens = files[3];
        if (new FileInfo(tokens).Length > MaxTokenFileBytes) throw new InvalidDataException("TOKENS_FILE_SIZE");
        var blank = false;
        foreach (var line in File.ReadLines(tokens))
        {
            var parts = line.Split([' ', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries);
            // Each line is either a lone id or a token and a non-negative id; a blank line or
            // three fields fails the whole file.
            if (parts.Length is > 2 or 0 || !int.TryParse(parts[^1], out var id) || id < 0) throw new InvalidDataException("TOKENS_FILE_FORMAT");
            blank |= parts.Length == 2 && parts[0] == "<blk>";
        }
        if (!blank) throw new InvalidDataException("TOKENS_FILE_FORMAT");
    }

    /// <summary>Match input: trimmed, whitespace-collapsed, case-sensitive, deduplicated. Colons and slashes become spaces.</summary>
    public static string[] Hotwords(IEnumerable<string> vocabulary) =>
        vocabulary.Select(word => WhitespaceRun().Replace(word.Replace(':', ' ').Replace('/', ' '), " ").Trim())
            .Where(word => word.Length != 0).Distinct().ToArray();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRun();

    /// <summary>Writes the token table as a bbpe vocab: token, tab, score (0 for special tokens, otherwise the negated id).</summary>
    public static void WriteBpeVocab(string tokens, string target)
    {
        var lines = new List<string>();
        foreach (var line in File.ReadLines(tokens))
        {
            // Only the last space or tab splits the line, so the token keeps everything before it.
            var split = line.TrimEnd().LastIndexOfAny([' ', '\t']);
            if (split <= 0) continue;
            var token = line[..split];
            if (token is "<blk>") continue;
            var id = int.Parse(line[(split + 1)..].Trim(), CultureInfo.InvariantCulture);
            // Example: "▁the 12" becomes "▁the\t-12", while "<unk> 0" becomes "<unk>\t0".
            lines.Add(FormattableString.Invariant($"{token}\t{(token.StartsWith('<') && token.EndsWith('>') ? 0 : -id)}"));
        }
        File.WriteAllLines(target, lines);
    }

    // Fixed preference order.
    private static readonly (string Name, string Wire)[] GpuProviders = [("cuda", "CUDAExecutionProvider"), ("directml", "DmlExecutionProvider")];

    /// <summary>The first preferred GPU provider the runtime reports, or null.</summary>
    public static string? GpuProvider(IEnumerable<string> available) =>
        GpuProviders.FirstOrDefault(gpu => available.Contains(gpu.Wire)).Name;

    /// <summary>Opens on the GPU provider if there is one, falling back to CPU when that fails; returns the backend used.</summary>
    internal static string OpenPreferringGpu(string? gpu, Action<string> open)
    {
        // No GPU provider reported means CPU is opened directly, and a CPU failure here
        // propagates.
        if (gpu is null) { open("cpu"); return "cpu:runtimeUnavailable"; }
        try { open(gpu); return gpu; }
        catch (Exception ex)
        {
            Console.Error.WriteLine("INFERENCE_PARAKEET_GPU_FAILED:" + ex.GetType().Name);
            open("cpu");
            return "cpu:gpuInitFailed";
        }
    }

    public void Load(string directory, bool withHotwords = false)
    {
        // Unload first resets the provider, the mode and the temporary vocab file, so nothing from
        // an earlier model survives.
        Unload();
        files = ResolveModelFiles(directory);
        ValidateModelContents(files);
        // A GPU backend decodes once here, so a provider that fails at run time falls back to CPU.
        var backend = OpenPreferringGpu(GpuProvider(Sherpa.AvailableProviders()), candidate =>
        {
            provider = candidate;
            // Switch falls back to greedy on its own when the hotword build fails, so a load with
            // hotwords can still end in greedy mode.
            if (withHotwords) Switch(true); else Create(false);
            if (candidate == "cpu") Warm();
            else Decode(recognizer!, handle, "", new float[16000]);
        });
        Console.Error.WriteLine("PARAKEET_BACKEND:" + backend);
    }

    /// <summary>Runs one silent decode so the first real request does not pay for graph compilation; failures are only logged.</summary>
    private void Warm()
    {
        try { Decode(recognizer!, handle, "", new float[16000]); }
        catch (Exception ex) { Console.Error.WriteLine("INFERENCE_PARAKEET_WARMUP_FAILED:" + ex.GetType().Name); }
    }

    // Native construction reports no errors, so the model files are validated first.
    private void Create(bool withHotwords)
    {
        var paths = files!;
        // Files are checked again on every rebuild because they may have changed on disk since
        // Load.
        ValidateModelContents(paths);
        if (withHotwords && bpeVocab is null)
        {
            // A fresh name per instance keeps engines from overwriting each other's vocab file;
            // Unload deletes it.
            var target = Path.Combine(Path.GetTempPath(), $"rallalix-parakeet-{Guid.NewGuid():N}.vocab");
            try { WriteBpeVocab(paths[3], target); }
            catch { DeleteQuietly(target); throw; }
            bpeVocab = target;
        }
        recognizer?.Dispose();
        recognizer = null;
        handle = default;
        var config = new OfflineRecognizerConfig();
        var (directory, chain, vocab) = NativePaths(paths, bpeVocab);
        config.ModelConfig.Transducer.Encoder = chain[0];
        config.ModelConfig.Transducer.Decoder = chain[1];
        config.ModelConfig.Transducer.Joiner = chain[2];
        config.ModelConfig.Tokens = chain[3];
        config.ModelConfig.ModelType = "nemo_transducer";
        config.ModelConfig.NumThreads = Threads(Environment.ProcessorCount);
        config.ModelConfig.Provider = provider;
        config.DecodingMethod = "greedy_search";
        if (withHotwords)
        {
            // Hotwords need beam search and a BPE vocabulary.
            config.DecodingMethod = "modified_beam_search";
            config.MaxActivePaths = HotwordActivePaths;
            config.HotwordsScore = HotwordScore;
            config.ModelConfig.ModelingUnit = "bpe";
            config.ModelConfig.BpeVocab = vocab;
        }
        // Chained files resolve relative to the working directory.
        var next = Sherpa.InDirectory(directory, () => new OfflineRecognizer(config));
        var nextHandle = Sherpa.Handle(next);
        // A zero handle is how the native side reports a rejected model, because the constructor
        // does not throw.
        if (nextHandle == 0) { next.Dispose(); throw new InvalidDataException("MODEL_REJECTED"); }
        recognizer = next;
        handle = nextHandle;
        // The mode is recorded only after the new recognizer is confirmed, so a failed rebuild
        // leaves the flag unchanged.
        beam = withHotwords;
        Console.Error.WriteLine(withHotwords ? "INFERENCE_PARAKEET_MODE beam" : "INFERENCE_PARAKEET_MODE greedy");
    }

    /// <summary>Paths relative to the model directory, which is the working directory while the recognizer is created; the vocab is optional.</summary>
    public static (string Directory, string[] Chain, string? Vocab) NativePaths(string[] files, string? vocab)
    {
        var directory = Path.GetDirectoryName(files[0])!;
        // Example: files in C:\m with the vocab at C:\t\x.vocab give chain entries such as
        // "encoder.int8.onnx" and a vocab of "..\t\x.vocab".
        return (directory, files.Select(file => Path.GetRelativePath(directory, file)).ToArray(), vocab is null ? null : Path.GetRelativePath(directory, vocab));
    }

    /// <summary>Switches between greedy and hotword beam decoding; false when the switch failed.</summary>
    public bool EnsureMode(bool withHotwords, CancellationToken cancellation)
    {
        if (withHotwords == beam) return true;
        cancellation.ThrowIfCancellationRequested();
        return Switch(withHotwords);
    }

    /// <summary>Switches mode ahead of the first decode and warms the new graph. A failed switch keeps or restores a working recognizer.</summary>
    public void PrepareMode(bool withHotwords)
    {
        if (recognizer is null || withHotwords == beam) return;
        if (Switch(withHotwords)) Warm();
    }

    private bool Switch(bool withHotwords)
    {
        try { Create(withHotwords); return true; }
        catch (Exception ex)
        {
            Console.Error.WriteLine("INFERENCE_PARAKEET_MODE_SWITCH_FAILED:" + ex.GetType().Name);
            // A failed Create has already disposed the previous recognizer, so the other mode is
            // rebuilt to keep one in place; if that also throws, the exception propagates.
            if (recognizer is null) Create(!withHotwords);
            return false;
        }
    }

    /// <summary>Audio shorter than 1600 samples is treated as no speech.</summary>
    public static void RequireDecodableLength(int samples)
    {
        // 1600 samples is 100 ms at the 16 kHz rate used throughout.
        if (samples < 1600) throw new NoSpeechException();
    }

    /// <summary>Appends one second of trailing silence.</summary>
    public static float[] Padded(ReadOnlySpan<float> samples)
    {
        // 16000 zero samples add one second at 16 kHz after the copied audio.
        var padded = new float[samples.Length + 16000];
        samples.CopyTo(padded.AsSpan());
        return padded;
    }

    public void Unload()
    {
        recognizer?.Dispose();
        recognizer = null;
        handle = default;
        beam = false;
        provider = "cpu";
        files = null;
        if (bpeVocab is not null) DeleteQuietly(bpeVocab);
        bpeVocab = null;
    }

    public static void DeleteQuietly(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("INFERENCE_PARAKEET_VOCAB_DELETE_FAILED:" + ex.GetType().Name);
        }
    }

    public void Dispose() => Unload();

    public async Task<(string Text, double AudioMs, double InferenceMs)> Transcribe(string root, string sessionId, string path, string[] vocabulary, Func<float[], float[]>? prepare, CancellationToken cancellation)
    {
        if (this.recognizer is null) throw new InvalidOperationException("MODEL_UNAVAILABLE");
        var hotwords = string.Join('\n', Hotwords(vocabulary));
        using var audio = WaveInput.Open(root, sessionId, path);
        var samples = audio.ReadSamples();
        if (prepare is not null) samples = prepare(samples);
        RequireDecodableLength(samples.Length);
        // When the switch to beam decoding fails, hotwords are cleared so the request still runs
        // on the recognizer that is left, without a hotword stream.
        if (!EnsureMode(hotwords.Length != 0, cancellation)) hotwords = "";
        // The recognizer and its native handle are captured once, so every segment of this request
        // decodes on the same instance even if the fields are replaced later.
        var recognizer = this.recognizer;
        var native = handle;
        var started = Stopwatch.GetTimestamp();
        Console.Error.WriteLine("INFERENCE_PARAKEET_STARTED");
        // Texts are gathered per segment and joined with single spaces; empty segment results are
        // dropped, and if every segment is empty the request counts as no speech.
        var texts = new List<string>();
        foreach (var (start, length) in AudioSegments.Plan(samples))
        {
            cancellation.ThrowIfCancellationRequested();
            // Segment buffers are copies, so wave readers cannot close before native feature buffers.
            var segment = Padded(samples.AsSpan(start, length));
            // The decode itself is not cancellable; cancellation is only checked between segments
            // and after the last one.
            var text = await Task.Run(() => Decode(recognizer!, native, hotwords, segment), CancellationToken.None);
            if (text.Length != 0) texts.Add(text);
        }
        cancellation.ThrowIfCancellationRequested();
        if (texts.Count == 0) throw new NoSpeechException();
        return (string.Join(' ', texts), audio.AudioMs, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    private static string Decode(OfflineRecognizer recognizer, nint native, string hotwords, float[] samples)
    {
        using var stream = hotwords.Length == 0 ? recognizer.CreateStream() : HotwordStream(native, hotwords);
        stream.AcceptWaveform(16000, samples);
        recognizer.Decode(stream);
        return stream.Result.Text.Trim();
    }

    private static OfflineStream HotwordStream(nint native, string hotwords)
    {
        // The hotword list is newline-separated UTF-8, one phrase per line, as joined in
        // Transcribe.
        var stream = SherpaOnnxCreateOfflineStreamWithHotwords(native, hotwords);
        if (stream == 0) throw new InvalidOperationException("HOTWORDS_REJECTED");
        // The wrapper exposes no public constructor taking a raw stream pointer, so one is found
        // by reflection; the wrapper then owns the stream and frees it on dispose.
        return (OfflineStream)Activator.CreateInstance(typeof(OfflineStream), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, [stream], null)!;
    }

}

/// <summary>Process-wide helpers around the sherpa-onnx and ONNX Runtime native libraries.</summary>
internal static class Sherpa
{
    private const uint OrtApiVersion = 28;
    // Slot indices in the OrtApi function table.
    private const int ReleaseStatusSlot = 93;
    private const int GetAvailableProvidersSlot = 125;
    private const int ReleaseAvailableProvidersSlot = 126;

    [DllImport("onnxruntime", EntryPoint = "OrtGetApiBase")]
    private static extern nint OrtGetApiBase();

    private static readonly System.Lazy<bool> runtime = new(() =>
    {
        if (!NativeLibrary.TryLoad("sherpa-onnx-c-api", typeof(Sherpa).Assembly, DllImportSearchPath.AssemblyDirectory, out var handle)) return false;
        NativeLibrary.Free(handle);
        return true;
    });

    public static bool IsRuntimeAvailable() => runtime.Value;

    /// <summary>Execution providers the loaded ONNX Runtime reports; empty when it cannot be loaded.</summary>
    public static string[] AvailableProviders()
    {
        try
        {
            // The version requested must not be newer than the loaded runtime supports, or GetApi
            // returns zero and no providers are reported.
            var api = Marshal.GetDelegateForFunctionPointer<GetApi>(Marshal.ReadIntPtr(OrtGetApiBase())).Invoke(OrtApiVersion);
            if (api == 0) return [];
            var release = Entry<ReleaseStatus>(ReleaseStatusSlot);
            var status = Entry<GetAvailableProviders>(GetAvailableProvidersSlot)(out var providers, out var length);
            if (status != 0) { release(status); return []; }
            try { return Enumerable.Range(0, length).Select(index => Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(providers, index * nint.Size)) ?? "").ToArray(); }
            finally { var code = Entry<ReleaseAvailableProviders>(ReleaseAvailableProvidersSlot)(providers, length); if (code != 0) release(code); }

            T Entry<T>(int index) => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(api, index * nint.Size));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return []; }
    }

    // The managed wrappers keep their native handle in a private _handle field.
    public static nint Handle(object wrapper) =>
        ((HandleRef)wrapper.GetType().GetField("_handle", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(wrapper)!).Handle;

    /// <summary>Runs <paramref name="create"/> with the working directory set to <paramref name="directory"/>. SetCurrentDirectory is process-wide.</summary>
    public static T InDirectory<T>(string directory, Func<T> create)
    {
        var previous = Directory.GetCurrentDirectory();
        // The directory change is process-wide, so other threads resolving relative paths
        // meanwhile see this directory.
        Directory.SetCurrentDirectory(directory);
        try { return create(); }
        finally { Directory.SetCurrentDirectory(previous); }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint GetApi(uint version);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void ReleaseStatus(nint status);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint GetAvailableProviders(out nint providers, out int length);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint ReleaseAvailableProviders(nint providers, int length);
}

internal sealed class NoSpeechException : Exception
{
    public NoSpeechException() : base("NO_SPEECH") { }
}

/// <summary>Removes long non-speech stretches with a Silero voice activity detector before decoding.</summary>
internal sealed class SilenceRemoval : IDisposable
{
    private const int SampleRate = 16000;
    private const int Window = 512;
    // 120 ms of context kept on each side of detected speech.
    private const int Padding = SampleRate * 120 / 1000;
    // Below this many removed samples the original audio is kept.
    private const int MinRemoved = 8000;
    public const string ModelSha256 = "9e2449e1087496d8d4caba907f23e0bd3f78d91fa552479bb9c23ac09cbb1fd6";
    private VoiceActivityDetector? detector;

    // Relative to modelDirectory; the detector is created inside that directory.
    private const string ModelFile = "silero_vad.onnx";

    private static readonly string modelDirectory = Path.Combine(AppContext.BaseDirectory, "vad");

    public static string ModelPath => Path.Combine(modelDirectory, ModelFile);

    // The model is checked against its pinned hash before use.
    public static bool IsAvailable()
    {
        if (!File.Exists(ModelPath) || !Sherpa.IsRuntimeAvailable()) return false;
        using var stream = File.OpenRead(ModelPath);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream)) == ModelSha256;
    }

    /// <summary>Falls back to the untrimmed audio when detection fails; cancellation propagates.</summary>
    public (float[] Samples, bool Unavailable) Process(float[] samples, CancellationToken cancellation)
    {
        List<(int Start, int Length)> segments;
        try { segments = Detect(samples, cancellation); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // File specifics never leave the process.
            Console.Error.WriteLine("VAD_UNAVAILABLE:" + ex.GetType().Name);
            // The detector is dropped, so the next call builds it again and re-checks the model
            // hash.
            Unload();
            return (samples, true);
        }
        var speech = KeepSpeech(samples, segments);
        Console.Error.WriteLine($"VAD_SAMPLES:{samples.Length}:{speech.Length}");
        return (speech, false);
    }

    /// <summary>Pads each segment, merges overlapping ranges, and keeps the audio unchanged when too little would be removed.</summary>
    public static float[] KeepSpeech(float[] samples, IReadOnlyList<(int Start, int Length)> segments)
    {
        var ranges = new List<(int Start, int End)>();
        foreach (var (start, length) in segments.OrderBy(segment => segment.Start))
        {
            var from = Math.Clamp(start - Padding, 0, samples.Length);
            // Clamping to from keeps every range non-negative even when a segment lies past the
            // end of the audio.
            var to = Math.Clamp(start + length + Padding, from, samples.Length);
            // Segments are sorted first, so checking only the last range is enough to merge every
            // overlap.
            if (ranges.Count != 0 && from <= ranges[^1].End) ranges[^1] = (ranges[^1].Start, Math.Max(ranges[^1].End, to));
            else ranges.Add((from, to));
        }
        var kept = ranges.Sum(range => range.End - range.Start);
        // No detected speech, or only empty segments, is reported as no speech instead of yielding
        // empty audio.
        if (kept == 0) throw new NoSpeechException();
        // Example: 48000 samples with 44000 kept would remove 4000, below 8000, so the audio is
        // returned untouched.
        if (samples.Length - kept < MinRemoved) return samples;
        var output = new float[kept];
        var written = 0;
        foreach (var (from, to) in ranges) { Array.Copy(samples, from, output, written, to - from); written += to - from; }
        return output;
    }

    private List<(int Start, int Length)> Detect(float[] samples, CancellationToken cancellation)
    {
        if (detector is null)
        {
            // A rejected model leaves a zero native handle instead of throwing.
            if (!IsAvailable()) throw new FileNotFoundException("VAD_MODEL_UNAVAILABLE");
            var config = new VadModelConfig();
            config.SileroVad.Model = ModelFile;
            config.SileroVad.Threshold = 0.5f;
            config.SileroVad.MinSpeechDuration = 0.15f;
            config.SileroVad.MinSilenceDuration = 0.75f;
            config.SileroVad.MaxSpeechDuration = 20;
            config.SileroVad.WindowSize = Window;
            config.SampleRate = SampleRate;
            config.NumThreads = 1;
            config.Provider = "cpu";
            // The 60 is passed through as the detector's buffer argument and is used only here.
            var next = Sherpa.InDirectory(modelDirectory, () => new VoiceActivityDetector(config, 60));
            if (Sherpa.Handle(next) == 0) { next.Dispose(); throw new InvalidDataException("VAD_MODEL_REJECTED"); }
            detector = next;
        }
        var vad = detector;
        // Reset clears state from the previous recording, as the detector is reused across calls.
        vad.Reset();
        var segments = new List<(int Start, int Length)>();
        void Drain()
        {
            while (!vad.IsEmpty())
            {
                var speech = vad.Front();
                segments.Add((speech.Start, speech.Samples.Length));
                vad.Pop();
            }
        }
        // The final window can be shorter than 512 samples; Flush then emits any speech still
        // buffered.
        for (var offset = 0; offset < samples.Length; offset += Window)
        {
            cancellation.ThrowIfCancellationRequested();
            vad.AcceptWaveform(samples[offset..Math.Min(offset + Window, samples.Length)]);
            Drain();
        }
        vad.Flush();
        Drain();
        return segments;
    }

    public void Unload()
    {
        detector?.Dispose();
        detector = null;
    }

    public void Dispose() => Unload();
}

/// <summary>Checks in a separate process whether the Vulkan whisper runtime loads.</summary>
internal static class VulkanProbe
{
    internal const string Argument = "--probe-whisper-vulkan";

    /// <summary>Load order of the runtime's dependencies; <c>whisper.dll</c> is opened after them.</summary>
    internal static readonly IReadOnlyList<string> DependencyOrder =
    [
        "ggml-base-whisper", "ggml-cpu-whisper", "ggml-blas-whisper", "ggml-metal-whisper",
        "ggml-cuda-whisper", "ggml-vulkan-whisper", "ggml-whisper", "whisper.coreml"
    ];

    [DllImport("kernel32.dll", EntryPoint = "SetErrorMode")]
    private static extern uint SetErrorMode(uint mode); // SEM_FAILCRITICALERRORS|SEM_NOGPFAULTERRORBOX|SEM_NOOPENFILEERRORBOX

    /// <summary>The Vulkan runtime's folder under the given directory.</summary>
    internal static string Folder(string directory) => Path.Combine(directory, "runtimes", "vulkan", Engine.RuntimeName);

    /// <summary>Opens each present dependency in order, then <c>whisper.dll</c>, which must exist.</summary>
    internal static bool Opens(string folder, Func<string, bool> open)
    {
        foreach (var name in DependencyOrder)
        {
            var path = Path.Combine(folder, name + ".dll");
            // Dependencies that are absent are skipped, but one that exists and fails to open
            // fails the whole probe.
            if (File.Exists(path) && !open(path)) return false;
        }
        var whisper = Path.Combine(folder, "whisper.dll");
        return File.Exists(whisper) && open(whisper);
    }

    internal static int Run(string directory)
    {
        // No error dialogs for critical errors, faults or missing files.
        SetErrorMode(0x0001 | 0x0002 | 0x8000);
        return Opens(Folder(directory), path => NativeLibrary.TryLoad(path, typeof(VulkanProbe).Assembly, default, out _)) ? 0 : 1;
    }

    /// <summary>Loads the Vulkan runtime in a child process so a crash there cannot take this one down. Outside the inference executable the probe is skipped and reports true.</summary>
    internal static bool Available(string directory)
    {
        var image = Environment.ProcessPath;
        // Any other host executable would not handle the probe argument, so the probe is skipped
        // there.
        if (image is null || !string.Equals(Path.GetFileName(image), "Rallalix.Inference.exe", StringComparison.OrdinalIgnoreCase)) return true;
        if (!Directory.Exists(Folder(directory))) return false;

        var info = new ProcessStartInfo(image) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Argument);
        info.ArgumentList.Add(directory);
        Process? child;
        try { child = Process.Start(info); }
        catch (System.ComponentModel.Win32Exception) { return false; }
        if (child is null) return false;
        using var process = child;
        // Drain the pipes so a full buffer cannot block the child.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Closing stdin keeps a child that reads input from waiting on this process.
        process.StandardInput.Close();
        // A child that hangs is killed together with its descendants.
        if (!process.WaitForExit(TimeSpan.FromSeconds(15)))
        {
            try { process.Kill(true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            // The short second wait lets the killed process be reaped before it is disposed.
            process.WaitForExit(TimeSpan.FromSeconds(2));
            return false;
        }

        return process.ExitCode == 0;
    }
}
