// Stand-in for the sherpa-onnx .NET wrapper (not served here), with only the members the Inference
// helper calls. The recognizer calls this folder's native stand-in sherpa-onnx-c-api; the voice
// activity detector finds speech by frame energy in managed code.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public class OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer { get; set; } = new();
    public string Tokens { get; set; } = "";
    public string ModelType { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public string ModelingUnit { get; set; } = "";
    public string? BpeVocab { get; set; }
}

public class OfflineRecognizerConfig
{
    public OfflineModelConfig ModelConfig { get; set; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
    public int MaxActivePaths { get; set; } = 4;
    public float HotwordsScore { get; set; } = 1.5f;
}

public class OfflineRecognizerResult
{
    public string Text { get; init; } = "";
}

public class OfflineRecognizer : IDisposable
{
    // A zero handle means the native side refused the model.
    private HandleRef _handle;

    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        // NumThreads, Provider, ModelType, ModelingUnit, MaxActivePaths and HotwordsScore are
        // ignored in this stub, unlike sherpa-onnx, whose wrapper passes the whole config to
        // native code.
        _handle = new(this, Native.SherpaOnnxCreateOfflineRecognizer(model.Transducer.Encoder, model.Transducer.Decoder, model.Transducer.Joiner, model.Tokens, config.DecodingMethod, model.BpeVocab));
    }

    public OfflineStream CreateStream() => new(Native.SherpaOnnxCreateOfflineStream(_handle.Handle));

    public void Decode(OfflineStream stream) => Native.SherpaOnnxDecodeOfflineStream(_handle.Handle, stream.Handle);

    public void Dispose()
    {
        Native.SherpaOnnxDestroyOfflineRecognizer(_handle.Handle);
        _handle = new(this, 0);
    }
}

public class OfflineStream : IDisposable
{
    private HandleRef _handle;

    // Takes ownership of a native stream.
    public OfflineStream(IntPtr handle) => _handle = new(this, handle);

    internal IntPtr Handle => _handle.Handle;

    public void AcceptWaveform(int sampleRate, float[] samples) => Native.SherpaOnnxAcceptWaveformOffline(_handle.Handle, sampleRate, samples, samples.Length);

    public OfflineRecognizerResult Result => new() { Text = Marshal.PtrToStringUTF8(Native.SherpaOnnxOfflineStreamResultText(_handle.Handle)) ?? "" };

    public void Dispose()
    {
        Native.SherpaOnnxDestroyOfflineStream(_handle.Handle);
        _handle = new(this, 0);
    }
}

public class SileroVadModelConfig
{
    public string Model { get; set; } = "";
    public float Threshold { get; set; } = 0.5f;
    public float MinSpeechDuration { get; set; } = 0.25f;
    public float MinSilenceDuration { get; set; } = 0.5f;
    public float MaxSpeechDuration { get; set; } = 20;
    public int WindowSize { get; set; } = 512;
}

public class VadModelConfig
{
    public SileroVadModelConfig SileroVad { get; set; } = new();
    public int SampleRate { get; set; } = 16000;
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
}

public class SpeechSegment
{
    public int Start { get; init; }
    public float[] Samples { get; init; } = [];
}

public class VoiceActivityDetector : IDisposable
{
    private readonly VadModelConfig config;
    private readonly Queue<SpeechSegment> ready = new();
    private readonly List<float> pending = [], speech = [];
    private HandleRef _handle;
    private int position, speechStart, silence;

    // The model path resolves against the working directory; a missing model gives a zero handle.
    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        this.config = config;
        // bufferSizeInSeconds is ignored in this stub, unlike sherpa-onnx, which passes it to the
        // native detector to size its buffer.
        _handle = new(this, File.Exists(config.SileroVad.Model) ? GCHandle.ToIntPtr(GCHandle.Alloc(this, GCHandleType.Weak)) : 0);
    }

    public void AcceptWaveform(float[] samples)
    {
        pending.AddRange(samples);
        var window = config.SileroVad.WindowSize;
        while (pending.Count >= window)
        {
            Window(pending.GetRange(0, window));
            pending.RemoveRange(0, window);
        }
    }

    // A window's speech score is its RMS against a speaking level of 0.05 (about -26 dBFS).
    private void Window(List<float> samples)
    {
        var rms = Math.Sqrt(samples.Sum(sample => (double)sample * sample) / samples.Count);
        var rate = config.SampleRate;
        if (Math.Min(1, rms / 0.05) > config.SileroVad.Threshold)
        {
            if (speech.Count == 0) speechStart = position;
            silence = 0;
            speech.AddRange(samples);
        }
        else if (speech.Count != 0)
        {
            silence += samples.Count;
            speech.AddRange(samples);
            if (silence >= config.SileroVad.MinSilenceDuration * rate) Close();
        }
        position += samples.Count;
        if (speech.Count >= config.SileroVad.MaxSpeechDuration * rate) Close();
    }

    // Ends the open segment without its trailing silence; one shorter than the minimum is dropped.
    private void Close()
    {
        var length = speech.Count - silence;
        if (length >= config.SileroVad.MinSpeechDuration * config.SampleRate) ready.Enqueue(new() { Start = speechStart, Samples = speech.GetRange(0, length).ToArray() });
        speech.Clear();
        silence = 0;
    }

    public void Flush()
    {
        if (pending.Count != 0) Window([.. pending]);
        pending.Clear();
        if (speech.Count != 0) Close();
    }

    public bool IsEmpty() => ready.Count == 0;

    public SpeechSegment Front() => ready.Peek();

    public void Pop() => ready.Dequeue();

    public void Reset()
    {
        ready.Clear();
        pending.Clear();
        speech.Clear();
        position = speechStart = silence = 0;
    }

    public void Dispose()
    {
        if (_handle.Handle != 0) GCHandle.FromIntPtr(_handle.Handle).Free();
        _handle = new(this, 0);
    }
}

internal static class Native
{
    private const string Library = "sherpa-onnx-c-api";

    [DllImport(Library)]
    internal static extern IntPtr SherpaOnnxCreateOfflineRecognizer([MarshalAs(UnmanagedType.LPUTF8Str)] string encoder, [MarshalAs(UnmanagedType.LPUTF8Str)] string decoder, [MarshalAs(UnmanagedType.LPUTF8Str)] string joiner, [MarshalAs(UnmanagedType.LPUTF8Str)] string tokens, [MarshalAs(UnmanagedType.LPUTF8Str)] string decodingMethod, [MarshalAs(UnmanagedType.LPUTF8Str)] string? bpeVocab);

    [DllImport(Library)]
    internal static extern void SherpaOnnxDestroyOfflineRecognizer(IntPtr recognizer);

    [DllImport(Library)]
    internal static extern IntPtr SherpaOnnxCreateOfflineStream(IntPtr recognizer);

    [DllImport(Library)]
    internal static extern void SherpaOnnxDestroyOfflineStream(IntPtr stream);

    [DllImport(Library)]
    internal static extern void SherpaOnnxAcceptWaveformOffline(IntPtr stream, int sampleRate, float[] samples, int length);

    [DllImport(Library)]
    internal static extern void SherpaOnnxDecodeOfflineStream(IntPtr recognizer, IntPtr stream);

    [DllImport(Library)]
    internal static extern IntPtr SherpaOnnxOfflineStreamResultText(IntPtr stream);
}
