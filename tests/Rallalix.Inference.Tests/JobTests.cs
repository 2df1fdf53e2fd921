using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Rallalix.Inference.Tests;

/// <summary>One test a job, through the built helper as Program starts it.</summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary root, deleted with its contents on Dispose.
    /// </summary>
    private readonly string root = Files.Root();

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void Hello_is_answered_with_the_engines_and_a_restart_report_then_heartbeats_follow()
    {
        using var helper = new Helper(root);
        // JsonObject is used so the envelope can carry event and processExitRequestId, which Send
        // cannot add.
        helper.Process.StandardInput.WriteLine(new JsonObject { ["protocolVersion"] = 1, ["helperInstanceId"] = "test", ["messageType"] = "hello", ["requestId"] = "h1", ["payload"] = new JsonObject(), ["event"] = "Restart", ["processExitRequestId"] = "x1" }.ToJsonString());
        var hello = helper.Next("hello");
        Assert.Equal("h1", (string)hello["requestId"]!);
        Assert.Equal(["whisperCpp", "parakeet"], hello["payload"]!["engines"]!.AsArray().Select(engine => (string)engine!));
        var exit = helper.Next("ProcessExit");
        // The restart report answers under x1, naming this process as sourcePid, with reason 2.
        Assert.Equal(("x1", Environment.ProcessId, 2), ((string)exit["requestId"]!, (int)exit["payload"]!["sourcePid"]!, (int)exit["payload"]!["reason"]!));
        // monotonicTimeNs arrives as a string and is parsed as ulong.
        Assert.True(ulong.Parse((string)helper.Payload("Heartbeat")["monotonicTimeNs"]!) > 0);
    }

    [Fact]
    public void A_first_frame_other_than_hello_blocks_the_protocol()
    {
        using var helper = new Helper(root);
        helper.Send("Ping", new { });
        // A first frame other than hello gives CORRUPT_PROTOCOL, and the helper then exits.
        Assert.Equal("CORRUPT_PROTOCOL", helper.Error());
        Assert.True(helper.Process.WaitForExit(10000));

        using var broken = new Helper(root);
        broken.Process.StandardInput.WriteLine("not json");
        Assert.Equal("CORRUPT_PROTOCOL", broken.Error());
        Assert.True(broken.Process.WaitForExit(10000));
    }

    [Fact]
    public void Ping_is_acknowledged()
    {
        using var helper = new Helper(root);
        helper.Hello();
        helper.Send("Ping", new { }, "p1");
        Assert.Equal("Ping", (string)helper.Payload("Ack")["acknowledgedMessageType"]!);
    }

    [Fact]
    public void LoadModel_reports_progress_and_refuses_bad_files_and_engines_not_offered()
    {
        using var helper = new Helper(root);
        helper.Hello();
        helper.Load("synth-ggml-s32.bin");
        Assert.Equal("loading", (string)helper.Payload("ModelProgress")["safeStatus"]!);
        var ready = helper.Payload("ModelProgress");
        // percent is a fraction, so 1.0 means done.
        Assert.Equal(("ready", 1.0), ((string)ready["safeStatus"]!, (double)ready["percent"]!));
        var bad = Path.Combine(root, "bad.bin");
        File.WriteAllText(bad, "not a model");
        helper.Send("LoadModel", new { engine = "whisperCpp", modelId = "bad", path = bad });
        Assert.Equal("MODEL_LOAD_FAILED", helper.Error());
        helper.Send("LoadModel", new { engine = "whisperKit", modelId = "kit", path = bad });
        Assert.Equal("ENGINE_UNAVAILABLE", helper.Error());
    }

    [Fact]
    public void Parakeet_loads_with_hotwords_takes_vocabulary_transcribes_and_finds_no_speech_in_silence()
    {
        using var helper = new Helper(root);
        helper.Hello();
        helper.Send("LoadModel", new { engine = "parakeet", modelId = "p", path = Files.Parakeet(root), hotwords = true });
        // This passes over the "loading" progress frame.
        helper.Next("ModelProgress");
        Assert.Equal("ready", (string)helper.Payload("ModelProgress")["safeStatus"]!);
        helper.Send("PrepareVocabulary", new { vocabulary = new[] { "Rallalix", " Hal:lo " } }, "v1");
        Assert.Equal("PrepareVocabulary", (string)helper.Payload("Ack")["acknowledgedMessageType"]!);
        var session = Files.Session(root, Files.Tone(2));
        helper.Send("Transcribe", new { sessionId = session, audioPath = Path.Combine(root, session, "audio.wav"), vocabulary = new[] { "Rallalix" } });
        Assert.NotEmpty((string)helper.Payload("TranscriptionResult")["text"]!);
        // 32000 zero samples are two seconds of silence.
        helper.Transcribe(root, Files.Session(root, new short[32000]));
        Assert.Equal("NO_SPEECH", helper.Error());
    }

    [Fact]
    public void Transcribe_gives_text_and_durations_and_warns_when_the_vad_is_unavailable()
    {
        using var helper = new Helper(root);
        helper.Hello();
        helper.Load("synth-ggml-s32.bin");
        var session = Files.Session(root, Files.Tone(2));
        helper.Send("Transcribe", new { sessionId = session, audioPath = Path.Combine(root, session, "audio.wav"), language = "en", vadEnabled = true });
        var result = helper.Payload("TranscriptionResult");
        // The VAD was asked for but is unavailable. Transcription still runs and reports a
        // warning.
        Assert.Equal("VAD_UNAVAILABLE", (string)result["warningCodes"]![0]!);
        Assert.Equal(session, (string)result["sessionId"]!);
        Assert.NotEmpty((string)result["text"]!);
        // 2000 ms is 32000 samples at 16 kHz.
        Assert.Equal(2000, (double)result["durations"]!["audioMs"]!);
        Assert.True((double)result["durations"]!["inferenceMs"]! > 0);
    }

    [Fact]
    public void CancelTranscription_is_acknowledged_and_the_session_ends_cancelled()
    {
        using var helper = new Helper(root);
        helper.Hello();
        helper.Load("for-tests-ggml-tiny.bin");
        var session = Files.Session(root, Files.Tone(5));
        helper.Transcribe(root, session);
        // The cancel follows a five-second transcription at once. It is acknowledged under c1, and
        // the Error answers the Transcribe's own id, t1.
        helper.Send("CancelTranscription", new { sessionId = session }, "c1");
        Assert.Equal("CancelTranscription", (string)helper.Payload("Ack")["acknowledgedMessageType"]!);
        var error = helper.Next("Error");
        Assert.Equal(("t1", "CANCELLED"), ((string)error["requestId"]!, (string)error["payload"]!["safeCode"]!));
    }

    [Fact]
    public void After_UnloadModel_and_Shutdown_a_transcription_fails()
    {
        using var helper = new Helper(root);
        helper.Hello();
        helper.Load("for-tests-ggml-tiny.bin");
        helper.Next("ModelProgress");
        helper.Send("UnloadModel", new { });
        Assert.Equal("UnloadModel", (string)helper.Payload("Ack")["acknowledgedMessageType"]!);
        // Even after Shutdown is acknowledged, the process still answers the next Transcribe.
        helper.Send("Shutdown", new { });
        Assert.Equal("Shutdown", (string)helper.Payload("Ack")["acknowledgedMessageType"]!);
        helper.Transcribe(root, Files.Session(root, Files.Tone(1)));
        Assert.Equal("TRANSCRIPTION_FAILED", helper.Error());
    }

    [Fact]
    public void CollectGarbage_answers_only_in_test_mode()
    {
        using (var tested = new Helper(root, null, "--test-collect-garbage"))
        {
            tested.Hello();
            tested.Send("CollectGarbage", new { });
            Assert.True((long)tested.Payload("GarbageCollected")["bytes"]! > 0);
        }
        using var helper = new Helper(root);
        helper.Hello();
        helper.Send("CollectGarbage", new { });
        Assert.Equal("TEST_MODE_REQUIRED", helper.Error());
    }

    [Fact]
    public void Commands_past_a_full_queue_are_busy_and_unknown_ones_refused()
    {
        using var helper = new Helper(root);
        helper.Hello();
        helper.Send("CopyText", new { text = "x" });
        Assert.Equal("UNKNOWN_COMMAND", helper.Error());
        helper.Load("for-tests-ggml-tiny.bin");
        helper.Transcribe(root, Files.Session(root, Files.Tone(5)));
        // 70 pings sent while a five-second transcription runs must overflow the queue at least
        // once.
        for (var i = 0; i < 70; i++) helper.Send("Ping", new { }, "p" + i);
        Assert.Equal("BUSY", helper.Error());
    }

    [Fact]
    public void The_helper_exits_when_its_owner_exits()
    {
        using var owner = Process.Start("sleep", "60");
        using var helper = new Helper(root, owner.Id);
        helper.Hello();
        owner.Kill();
        Assert.True(helper.Process.WaitForExit(10000));
        Assert.Equal(0, helper.Process.ExitCode);
    }

    [Fact]
    public void The_vulkan_probe_fails_on_a_folder_without_the_runtime()
    {
        // The empty temporary root holds no runtime, so the probe exits with 1.
        using var probe = Process.Start(Path.Combine(AppContext.BaseDirectory, "Rallalix.Inference"), ["--probe-whisper-vulkan", root]);
        Assert.True(probe.WaitForExit(30000));
        Assert.Equal(1, probe.ExitCode);
    }
}
