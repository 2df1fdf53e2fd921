using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rallalix.Inference.Tests;

/// <summary>The built Rallalix.Inference as a child process, spoken to in JSON lines.</summary>
internal sealed class Helper : IDisposable
{
    public readonly Process Process;

    public Helper(string root, int? owner = null, params string[] more)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Rallalix.Inference")) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The arguments are the root, then the owner pid (this test process by default, so the
        // owner is alive), then any extra flags.
        foreach (var argument in new[] { root, (owner ?? Environment.ProcessId).ToString() }.Concat(more)) info.ArgumentList.Add(argument);
        Process = Process.Start(info)!;
        // Redirected stderr is read and discarded so that the child never stalls on a full stderr
        // pipe.
        Process.ErrorDataReceived += (_, _) => { };
        Process.BeginErrorReadLine();
    }

    public void Send(string type, object payload, string id = "r1") =>
        Process.StandardInput.WriteLine(JsonSerializer.Serialize(new { protocolVersion = 1, helperInstanceId = "test", messageType = type, requestId = id, payload }));

    /// <summary>The next frame of the given type; frames of other types are passed over.</summary>
    public JsonNode Next(string type)
    {
        while (true)
        {
            // Each line is waited on for at most 90 seconds. End of output throws, naming the
            // awaited type.
            var line = Process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(90)).Result ?? throw new EndOfStreamException(type);
            var frame = JsonNode.Parse(line)!;
            // Skipped frames, heartbeats among them, are lost to later calls.
            if ((string)frame["messageType"]! == type) return frame;
        }
    }

    public JsonNode Payload(string type) => Next(type)["payload"]!;

    public string Error() => (string)Payload("Error")["safeCode"]!;

    public JsonNode Hello()
    {
        Send("hello", new { ownerCreatedMonotonicNs = 0 }, "h1");
        return Next("hello");
    }

    public void Load(string model) =>
        Send("LoadModel", new { engine = "whisperCpp", modelId = "m", path = Files.Model(model) }, "l1");

    public void Transcribe(string root, string session) =>
        Send("Transcribe", new { sessionId = session, audioPath = Path.Combine(root, session, "audio.wav"), language = "en" }, "t1");

    public void Dispose()
    {
        // Kill(true) also ends the helper's child processes.
        if (!Process.HasExited) Process.Kill(true);
        Process.Dispose();
    }
}

internal static class Files
{
    /// <summary>A model from ../shared/models beside the repository.</summary>
    public static string Model(string name)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "002_Inference"))) directory = directory.Parent!;
        return Path.GetFullPath(Path.Combine(directory.FullName, "..", "shared", "models", name));
    }

    public static string Root() => Directory.CreateTempSubdirectory("rallalix-test-").FullName;

    /// <summary>16 kHz mono 16-bit PCM.</summary>
    public static byte[] Wave(short[] samples)
    {
        // BitConverter uses machine byte order, and WAV is little-endian, so this relies on a
        // little-endian host.
        var data = samples.SelectMany(BitConverter.GetBytes).ToArray();
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // 36 is 4 for "WAVE", 24 for the fmt chunk and 8 for the data chunk header.
        writer.Write("RIFF"u8); writer.Write(36 + data.Length); writer.Write("WAVE"u8);
        // The byte rate is 32000, that is 16000 samples × 2 bytes, and the block align is 2.
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(16000); writer.Write(32000); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(data.Length); writer.Write(data);
        return stream.ToArray();
    }

    /// <summary>A 220 Hz tone, on and off every half second, with a little noise.</summary>
    public static short[] Tone(double seconds)
    {
        var random = new Random(1);
        // i / 8000 switches the tone every half second. The amplitude is 8000 and the noise runs
        // from -300 to 299. Seed 1 makes the signal repeatable.
        return Enumerable.Range(0, (int)(seconds * 16000)).Select(i => (short)((i / 8000 % 2 == 0 ? 8000 * Math.Sin(2 * Math.PI * 220 * i / 16000) : 0) + random.Next(-300, 300))).ToArray();
    }

    /// <summary>Writes root/guid/audio.wav and returns the guid.</summary>
    public static string Session(string root, short[] samples)
    {
        var session = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.Combine(root, session));
        File.WriteAllBytes(Path.Combine(root, session, "audio.wav"), Wave(samples));
        return session;
    }

    /// <summary>The four Parakeet model files: ONNX files start with a field-1 tag; tokens hold a blank.</summary>
    public static string Parakeet(string root)
    {
        var directory = Directory.CreateDirectory(Path.Combine(root, "parakeet")).FullName;
        foreach (var name in new[] { "encoder", "decoder", "joiner" }) File.WriteAllBytes(Path.Combine(directory, name + ".int8.onnx"), [0x08, 0x01]);
        File.WriteAllText(Path.Combine(directory, "tokens.txt"), "<blk> 0\n<unk> 1\n▁hal 2\nlo 3\n▁welt 4\nen 5\n▁da 6\ns 7\n");
        return directory;
    }
}
