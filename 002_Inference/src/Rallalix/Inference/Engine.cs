/*
 * Loads a Whisper model through Whisper.net, preferring the Vulkan runtime when the probe reports
 * it and retrying on CPU when GPU setup throws, then transcribes session audio with that one
 * factory. Load must run before Transcribe, which otherwise throws MODEL_UNAVAILABLE. Each
 * Transcribe builds and disposes its own processor, while Unload or Dispose releases the factory.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Whisper.net;
using Whisper.net.LibraryLoader;
using Whisper.net.Logger;

namespace Rallalix.Inference
{
    internal sealed class Engine : IDisposable
    {
        /// <summary>
        /// Lazy, so the probe (or an injected check) runs once, at the first Load.
        /// </summary>
        private readonly Lazy<bool> vulkanAvailable;
        private WhisperFactory? factory;

        internal Engine(Func<bool>? vulkanAvailable = null) =>
            this.vulkanAvailable =
                new Lazy<bool>(vulkanAvailable ?? (() => VulkanProbe.Available(LibraryDirectory)));

        /// <summary>
        /// For example, 16 processors give 8 threads and 0 gives 1.
        /// </summary>
        public static int Threads(int processors) => Math.Clamp(processors, 1, 8);

        /// <summary>
        /// Opens with the GPU first; if that throws while Vulkan is the loaded runtime, it reopens
        /// on CPU. Failures under any other runtime propagate. A successful open is labelled by
        /// which runtime loaded and whether the log reported no usable device.
        /// </summary>
        internal static (T Factory, string Backend) OpenPreferringGpu<T>(
            Func<bool, T> open,
            Func<RuntimeLibrary?> loaded,
            Func<bool> noGpuDevice)
        {
            T preferred;
            try
            {
                preferred = open(true);
            }
            catch when (loaded() == RuntimeLibrary.Vulkan)
            {
                return (open(false), "cpu:gpuInitFailed");
            }

            return (
                preferred,
                loaded() != RuntimeLibrary.Vulkan
                    ? "cpu:runtimeUnavailable"
                    : noGpuDevice() ? "cpu:noDevice" : "vulkan");
        }

        internal static string LibraryDirectory =>
            Path.Combine(
                AppContext.BaseDirectory,
                "whisper");

        internal static string RuntimeName =>
            RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? "win-arm64"
                : "win-x64";

        internal static List<RuntimeLibrary> RuntimeOrder(
            bool vulkan) =>
            vulkan
                ? [RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu]
                : [RuntimeLibrary.Cpu];

        public void Load(string path)
        {
            // The old factory is released first, so a failed load leaves no model and Transcribe
            // then throws.
            Unload();
            RuntimeOptions.LibraryPath =
                Path.Combine(
                    LibraryDirectory,
                    "whisper.dll");
            // Without Vulkan only the CPU runtime is listed, so the GPU attempt runs on CPU and
            // reports cpu:runtimeUnavailable.
            RuntimeOptions.RuntimeLibraryOrder = RuntimeOrder(vulkanAvailable.Value);
            var noGpuDevice = false;
            var (opened, backend) = OpenPreferringGpu(gpu =>
            {
                // Reset on each attempt so only the log of the open that finally succeeds decides
                // the noDevice label; the logger is removed when Open returns.
                noGpuDevice = false;
                using var diagnostics = LogProvider.AddLogger((_, message) =>
                {
                    if (message?.Contains("whisper_backend_init_gpu: no GPU found") == true ||
                        message?.Contains("whisper_backend_init_gpu: failed to initialize") == true)
                    {
                        noGpuDevice = true;
                    }
                });

                return Open(path, gpu);
            }, () => RuntimeOptions.LoadedLibrary, () => noGpuDevice);
            factory = opened;
            // The chosen backend label goes to standard error, e.g. WHISPER_BACKEND:vulkan.
            Console.Error.WriteLine("WHISPER_BACKEND:" + backend);
        }

        internal static WhisperFactoryOptions FactoryOptions(bool gpu) =>
            new()
            {
                UseGpu = gpu,
                UseFlashAttention = true,
                DelayInitialization = false
            };

        private static WhisperFactory Open(string path, bool gpu)
        {
            var value = WhisperFactory.FromPath(path, FactoryOptions(gpu));
            try
            {
                // Building a throwaway processor makes load errors surface here, inside the
                // fallback logic; the factory is disposed before the error is rethrown.
                using var builder = value.CreateBuilder().Build();
            }
            catch
            {
                value.Dispose();
                throw;
            }

            return value;
        }

        public void Unload()
        {
            factory?.Dispose();
            factory = null;
        }

        public void Dispose() => Unload();

        public async Task<(string Text, double AudioMs, double InferenceMs)> Transcribe(
            string root,
            string sessionId,
            string path,
            string language,
            string[] vocabulary,
            Func<float[], float[]>? prepare,
            CancellationToken cancellation)
        {
            if (factory is null)
            {
                throw new InvalidOperationException("MODEL_UNAVAILABLE");
            }

            using var audio = WaveInput.Open(root, sessionId, path);
            var builder = factory.CreateBuilder()
                .WithNoContext().WithThreads(Threads(Environment.ProcessorCount));
            // A null or "auto" language turns on detection; any other value is passed as is.
            if (language is null || language == "auto")
            {
                builder.WithLanguageDetection();
            }
            else
            {
                builder.WithLanguage(language);
            }

            if (vocabulary.Length != 0)
            {
                // Vocabulary becomes the prompt, e.g. ["alpha", "beta"] gives "alpha, beta".
                builder.WithPrompt(string.Join(", ", vocabulary));
            }

            var processor = builder.Build();
            var text = new System.Text.StringBuilder();
            var started = Stopwatch.GetTimestamp();
            try
            {
                // With prepare, all samples are read and transformed before processing; otherwise
                // the audio is streamed.
                var segments = prepare is null
                    ? processor.ProcessAsync(audio.Stream, cancellation)
                    : processor.ProcessAsync(prepare(audio.ReadSamples()), cancellation);
                await foreach (var segment in segments)
                {
                    text.Append(segment.Text);
                }
            }
            finally
            {
                await processor.DisposeAsync();
            }

            // Makes a cancelled run throw instead of returning partial text if the segment loop
            // ended quietly.
            cancellation.ThrowIfCancellationRequested();
            // The inference time covers processing only, not opening the audio or building the
            // processor.
            return (
                text.ToString().Trim(),
                audio.AudioMs,
                Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
    }
}
