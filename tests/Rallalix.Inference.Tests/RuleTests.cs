using System.Text;
using Whisper.net.LibraryLoader;

namespace Rallalix.Inference.Tests;

/// <summary>The rules the jobs rest on, in-process.</summary>
public class RuleTests : IDisposable
{
    private readonly string root = Files.Root();

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// An odd body is padded with one byte, while the size field keeps the unpadded length.
    /// </summary>
    private static byte[] Chunk(string id, byte[] body) =>
        [.. Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes(body.Length), .. body, .. body.Length % 2 == 1 ? new byte[1] : []];

    private static byte[] Riff(params byte[][] chunks)
    {
        var body = chunks.SelectMany(chunk => chunk).ToArray();
        // The RIFF size counts "WAVE" plus every chunk.
        return [.. "RIFF"u8, .. BitConverter.GetBytes(body.Length + 4), .. "WAVE"u8, .. body];
    }

    private static byte[] Format(short channels) =>
        Chunk("fmt ", [.. BitConverter.GetBytes((short)1), .. BitConverter.GetBytes(channels), .. BitConverter.GetBytes(16000), .. BitConverter.GetBytes(32000), .. BitConverter.GetBytes((short)2), .. BitConverter.GetBytes((short)16)]);

    [Theory]
    [InlineData("riff", "INVALID_AUDIO_RIFF")]
    [InlineData("stereo", "INVALID_AUDIO_FORMAT")]
    [InlineData("odd", "INVALID_AUDIO_DATA")]
    [InlineData("nodata", "INVALID_AUDIO_WAVE")]
    [InlineData("chunk", "INVALID_AUDIO_CHUNK")]
    [InlineData("short", "AUDIO_MEMORY_BUDGET")]
    public void WaveInput_refuses_malformed_files(string fault, string code)
    {
        var session = Guid.NewGuid().ToString();
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(root, session)).FullName, "audio.wav");
        byte[] bytes = fault switch
        {
            "riff" => [.. "RIFX"u8, .. Riff(Format(1), Chunk("data", new byte[64]))[4..]],
            "stereo" => Riff(Format(2), Chunk("data", new byte[64])),
            "odd" => Riff(Format(1), Chunk("data", new byte[63])),
            "nodata" => Riff(Format(1), Chunk("LIST", new byte[64])),
            "chunk" => [.. Riff(Format(1), Chunk("data", new byte[64]))[..^10]],
            _ => Riff(Format(1))[..20],
        };
        // This rewrites the RIFF size to match the cut file, so only the chunk check can fail.
        if (fault == "chunk") Array.Copy(BitConverter.GetBytes(bytes.Length - 8), 0, bytes, 4, 4);
        File.WriteAllBytes(path, bytes);
        Assert.Equal(code, Assert.ThrowsAny<Exception>(() => WaveInput.Open(root, session, path)).Message);
    }

    [Fact]
    public void WaveInput_reads_a_session_file_and_refuses_paths_outside_the_session()
    {
        var session = Files.Session(root, [16384, -32768, 0, 1]);
        var path = Path.Combine(root, session, "audio.wav");
        using (var audio = WaveInput.Open(root, session, path))
        {
            // 4 samples at 16 samples per millisecond give 0.25 ms.
            Assert.Equal(4 / 16.0, audio.AudioMs);
            // Samples are scaled by 1/32768: 16384 becomes 0.5 and -32768 becomes -1.
            Assert.Equal([0.5f, -1f, 0f, 1 / 32768f], audio.ReadSamples());
        }
        Assert.Equal("INVALID_AUDIO_SESSION", Assert.Throws<FormatException>(() => WaveInput.Open(root, "session", path)).Message);
        var other = Files.Session(root, [1, 2]);
        Assert.Equal("INVALID_AUDIO_PATH", Assert.Throws<FormatException>(() => WaveInput.Open(root, other, path)).Message);
        // A link in the session folder that leads elsewhere is caught by the opened handle's path.
        var linked = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.Combine(root, linked));
        File.CreateSymbolicLink(Path.Combine(root, linked, "audio.wav"), path);
        Assert.Equal("AUDIO_PATH_ESCAPED", Assert.Throws<FormatException>(() => WaveInput.Open(root, linked, Path.Combine(root, linked, "audio.wav"))).Message);
    }

    [Fact]
    public void AudioSegments_cut_long_audio_at_the_quietest_frame_before_each_minute()
    {
        var random = new Random(2);
        // This is 150 seconds of noise, with 1600 samples (0.1 s) of silence at 55 s and at 110 s.
        var samples = Enumerable.Range(0, 150 * 16000).Select(_ => (float)random.NextDouble() - 0.5f).ToArray();
        Array.Clear(samples, 55 * 16000, 1600);
        Array.Clear(samples, 110 * 16000, 1600);
        // Cuts fall mid-silence: 880800 is 55 × 16000 + 800, and 1760800 is 110 × 16000 + 800. The
        // last segment runs from there to 2400000. Audio of 30 seconds stays whole.
        Assert.Equal([(0, 880800), (880800, 880000), (1760800, 639200)], AudioSegments.Plan(samples));
        Assert.Equal([(0, 30 * 16000)], AudioSegments.Plan(samples.AsSpan(0, 30 * 16000)));
    }

    [Fact]
    public void Parakeet_model_contents_are_checked_before_loading()
    {
        var files = new[] { "encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt" }.Select(name => Path.Combine(Files.Parakeet(root), name)).ToArray();
        ParakeetEngine.ValidateModelContents(files);
        // A tokens file without <blk> is refused.
        File.WriteAllText(files[3], "<unk> 0\n▁a 1\n");
        Assert.Equal("TOKENS_FILE_FORMAT", Assert.Throws<InvalidDataException>(() => ParakeetEngine.ValidateModelContents(files)).Message);
        File.WriteAllBytes(files[1], [0x0a]);
        // The tokens file is still bad, yet the model file error is reported, so model files are
        // checked first.
        Assert.Equal("MODEL_FILE_FORMAT", Assert.Throws<InvalidDataException>(() => ParakeetEngine.ValidateModelContents(files)).Message);
    }

    [Fact]
    public void Parakeet_hotwords_vocab_and_native_paths()
    {
        // ':' and '/' become spaces, runs of whitespace collapse, and blank or repeated entries
        // are dropped in order.
        Assert.Equal(["Hal lo", "a b c", "x"], ParakeetEngine.Hotwords([" Hal:lo ", "a/b \t c", "Hal lo", " ", "x"]));
        var tokens = Path.Combine(root, "tokens.txt");
        File.WriteAllText(tokens, "<blk> 0\n<unk> 1\n▁the 12\n");
        ParakeetEngine.WriteBpeVocab(tokens, tokens + ".vocab");
        // <blk> is left out and each score is the negated id: 12 gives -12.
        Assert.Equal(["<unk>\t0", "▁the\t-12"], File.ReadAllLines(tokens + ".vocab"));
        var (directory, chain, vocab) = ParakeetEngine.NativePaths(["/m/encoder.int8.onnx", "/m/tokens.txt"], "/t/x.vocab");
        // The vocab path is relative to the model directory.
        Assert.Equal(("/m", "../t/x.vocab"), (directory, vocab));
        Assert.Equal(["encoder.int8.onnx", "tokens.txt"], chain);
    }

    [Fact]
    public void Parakeet_opens_on_the_gpu_provider_and_falls_back_to_cpu()
    {
        // CUDA is chosen even though DirectML is listed first.
        Assert.Equal("cuda", ParakeetEngine.GpuProvider(["CPUExecutionProvider", "DmlExecutionProvider", "CUDAExecutionProvider"]));
        var opened = new List<string>();
        Assert.Equal("cpu:runtimeUnavailable", ParakeetEngine.OpenPreferringGpu(null, opened.Add));
        // A failed GPU open falls back to cpu and is labelled gpuInitFailed.
        Assert.Equal("cpu:gpuInitFailed", ParakeetEngine.OpenPreferringGpu("cuda", provider => { opened.Add(provider); if (provider != "cpu") throw new InvalidOperationException(); }));
        Assert.Equal(["cpu", "cuda", "cpu"], opened);
    }

    [Fact]
    public void SilenceRemoval_keeps_padded_merged_speech_unless_too_little_goes()
    {
        var samples = Enumerable.Range(0, 48000).Select(i => (float)i).ToArray();
        // Spans are (start, length) and arrive unsorted. Each is padded by 1920 samples: 10000 -
        // 1920 = 8080 and 12500 + 1920 = 14420. The 500-sample gap lies inside the padding, so the
        // two spans merge.
        var kept = SilenceRemoval.KeepSpeech(samples, [(11500, 1000), (10000, 1000)]);
        Assert.Equal(Enumerable.Range(8080, 6340).Select(i => (float)i), kept);
        // Padding leaves only 160 samples to remove, so the input array itself comes back.
        Assert.Same(samples, SilenceRemoval.KeepSpeech(samples, [(2000, 44000)]));
        // A span past the end keeps nothing, which means no speech.
        Assert.Throws<NoSpeechException>(() => SilenceRemoval.KeepSpeech(samples, [(60000, 10)]));
    }

    [Theory]
    [InlineData(false, RuntimeLibrary.Vulkan, false, "vulkan")]
    [InlineData(false, RuntimeLibrary.Vulkan, true, "cpu:noDevice")]
    [InlineData(false, RuntimeLibrary.Cpu, false, "cpu:runtimeUnavailable")]
    [InlineData(true, RuntimeLibrary.Vulkan, false, "cpu:gpuInitFailed")]
    public void Whisper_opens_with_the_gpu_first_and_labels_the_backend(bool gpuFails, RuntimeLibrary loaded, bool noDevice, string backend)
    {
        var tries = new List<bool>();
        var (factory, label) = Engine.OpenPreferringGpu(gpu => { tries.Add(gpu); if (gpu && gpuFails) throw new InvalidOperationException(); return gpu; }, () => loaded, () => noDevice);
        Assert.Equal((!gpuFails, backend), (factory, label));
        // The CPU is tried only after the GPU attempt throws.
        Assert.Equal(gpuFails ? [true, false] : [true], tries);
    }

    [Fact]
    public void Whisper_gpu_failure_without_vulkan_propagates_and_cpu_is_the_last_runtime()
    {
        // Without a Vulkan runtime loaded, a GPU failure is rethrown.
        Assert.Throws<InvalidOperationException>(() => Engine.OpenPreferringGpu<bool>(_ => throw new InvalidOperationException(), () => RuntimeLibrary.Cpu, () => false));
        Assert.Equal([RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu], Engine.RuntimeOrder(true));
        Assert.Equal([RuntimeLibrary.Cpu], Engine.RuntimeOrder(false));
    }

    [Fact]
    public void VulkanProbe_opens_present_dependencies_in_order_then_whisper()
    {
        foreach (var name in new[] { "whisper", "ggml-whisper", "ggml-base-whisper" }) File.WriteAllText(Path.Combine(root, name + ".dll"), "");
        var opened = new List<string>();
        Assert.True(VulkanProbe.Opens(root, path => { opened.Add(Path.GetFileName(path)); return true; }));
        // Dependencies open before whisper.dll, base first.
        Assert.Equal(["ggml-base-whisper.dll", "ggml-whisper.dll", "whisper.dll"], opened);
        // Any failed open makes the probe fail.
        Assert.False(VulkanProbe.Opens(root, path => !path.EndsWith("ggml-whisper.dll")));
        File.Delete(Path.Combine(root, "whisper.dll"));
        // Without whisper.dll the probe fails even though every open would succeed.
        Assert.False(VulkanProbe.Opens(root, _ => true));
    }

    [Fact]
    public void Parakeet_is_advertised_only_with_its_runtime()
    {
        Assert.Equal(["whisperCpp"], InferenceHost.AdvertisedEngines(false));
        Assert.Equal(["whisperCpp", "parakeet"], InferenceHost.AdvertisedEngines(true));
    }
}
