using System.Text;
using Rallalix.Contract;

namespace Rallalix.Contract.Tests;

public class ContractTests
{
    /// <summary>
    /// Keys are in alphabetical order with no spaces, and the round-trip assertions compare strings
    /// exactly, so ToJson must write this same layout.
    /// </summary>
    private static string Frame(string type, string payload, string? id = "helper-1")
        => $"{{\"helperInstanceId\":\"{id}\",\"messageType\":\"{type}\",\"payload\":{payload},\"protocolVersion\":1,\"requestId\":\"r1\"}}";

    [Fact]
    public void ParsesAFrameIntoTypedFields()
    {
        var message = ContractMessage.FromJson(Frame("LoadModel", "{\"engine\":\"parakeet\",\"modelId\":\"m\",\"path\":\"/models/p\",\"hotwords\":true}"));
        Assert.Equal(MessageType.LoadModel, message.MessageType);
        Assert.Equal(InferenceEngine.Parakeet, message.Payload.Engine);
        Assert.Equal("/models/p", message.Payload.Path);
        Assert.True(message.Payload.Hotwords);
        Assert.Equal("r1", message.RequestId);
        Assert.Null(message.Payload.SessionId);
    }

    [Fact]
    public void WritesAFrameBackIdenticallyAndRefusesOutOfRangeIds()
    {
        var line = Frame("PasteBlocked", "{\"id\":\"p1\",\"reason\":\"targetUnreachable\"}");
        var message = ContractMessage.FromJson(line);
        Assert.Equal(line, message.ToJson());
        message.HelperInstanceId = new string('x', 257);
        Assert.ThrowsAny<Exception>(() => message.ToJson());
        message.HelperInstanceId = "";
        Assert.ThrowsAny<Exception>(() => message.ToJson());
    }

    [Fact]
    public async Task FrameReaderHandsBackFramesSkipsInvalidLinesAndStopsPastItsLimit()
    {
        // "not json" and a lone 0xFF byte, which is not valid UTF-8, each count as one invalid
        // line before the Ping frame is returned. The end of the stream then gives null.
        byte[] text = [.. Encoding.UTF8.GetBytes("not json\n"), 0xFF, (byte)'\n', .. Encoding.UTF8.GetBytes(Frame("Ping", "{\"sequence\":7}") + "\n")];
        var reader = new FrameReader(new MemoryStream(text));
        int invalid = 0;
        var message = await reader.ReadMessageAsync(() => invalid++);
        Assert.Equal(2, invalid);
        Assert.Equal(7, message!.Payload.Sequence);
        Assert.Null(await reader.ReadMessageAsync(() => invalid++));

        // An empty line comes back as "", and a last line with no newline is still returned.
        var lines = new FrameReader(new MemoryStream(Encoding.UTF8.GetBytes("ab\n\ncd")));
        Assert.Equal("ab", await lines.ReadLineAsync());
        Assert.Equal("", await lines.ReadLineAsync());
        Assert.Equal("cd", await lines.ReadLineAsync());
        Assert.Null(await lines.ReadLineAsync());

        // A five-character line over a limit of 4 throws rather than being returned.
        var large = new FrameReader(new MemoryStream(Encoding.UTF8.GetBytes("12345\n")), 4);
        await Assert.ThrowsAsync<FormatException>(() => large.ReadLineAsync());
    }

    /// <summary>
    /// Each row breaks one rule. 9007199254740992 is 2^53, one past the largest integer a double
    /// holds exactly.
    /// </summary>
    [Theory]
    [InlineData("Ping", "{\"unknown\":1}")]
    [InlineData("Hello", "{}")]
    [InlineData("BrowserUrlCaptured", "{}")]
    [InlineData("Transcribe", "{\"sessionId\":5}")]
    [InlineData("ModelProgress", "{\"safeStatus\":\"done\"}")]
    [InlineData("Ping", "{\"sequence\":3.5}")]
    [InlineData("Ping", "{\"sequence\":9007199254740992}")]
    [InlineData("PasteBlocked", "{\"reason\":{\"code\":1}}")]
    [InlineData("HelperState", "{\"permissions\":\"granted\"}")]
    [InlineData("TranscriptionResult", "{\"durations\":{\"audioMs\":-1,\"inferenceMs\":2}}")]
    [InlineData("ScreenshotCaptured", "{\"value\":{\"status\":\"available\",\"image\":{\"data\":\"\",\"mimeType\":\"image/jpeg\"}}}")]
    [InlineData("Transcribe", "{\"sessionId\":\"\"}")]
    public void RefusesWhatTheContractDoesNotAllow(string type, string payload)
    {
        // Every content refusal carries only the fixed message INVALID_FRAME.
        var error = Assert.Throws<FormatException>(() => ContractMessage.FromJson(Frame(type, payload)));
        Assert.Equal("INVALID_FRAME", error.Message);
    }

    [Fact]
    public void RefusesFramesOutsideTheEnvelope()
    {
        Assert.Equal("INVALID_FRAME", Assert.Throws<FormatException>(() => ContractMessage.FromJson(
            "{\"protocolVersion\":2,\"helperInstanceId\":\"h\",\"messageType\":\"Ping\",\"payload\":{}}")).Message);
        Assert.Equal("INVALID_FRAME", Assert.Throws<FormatException>(() => ContractMessage.FromJson(
            "{\"protocolVersion\":1,\"helperInstanceId\":\"h\",\"messageType\":\"Ping\",\"payload\":{},\"event\":\"Restart\"}")).Message);
        // About 1 MiB of text (1 << 20 characters) gives FRAME_TOO_LARGE, not INVALID_FRAME.
        Assert.Equal("FRAME_TOO_LARGE", Assert.Throws<FormatException>(() => ContractMessage.FromJson(
            Frame("CopyText", $"{{\"text\":\"{new string('a', 1 << 20)}\"}}"))).Message);
    }

    [Fact]
    public void UnionsTakeEitherFormAndRoundTrip()
    {
        foreach (var payload in new[] { "{\"reason\":\"cancelled\"}", "{\"reason\":2}",
            "{\"permissions\":{\"accessibility\":\"granted\",\"inputMonitoring\":\"unavailable\"}}", "{\"permissions\":[\"microphone\"]}" })
        {
            var line = Frame("HelperState", payload);
            Assert.Equal(line, ContractMessage.FromJson(line).ToJson());
        }
        var hello = ContractMessage.FromJson(Frame("hello", "{\"engines\":[\"whisperCpp\",\"parakeet\"]}"));
        Assert.Equal([InferenceEngine.WhisperCpp, InferenceEngine.Parakeet], hello.Payload.Engines);
        // The integer form of the reason union is read through Integer.
        Assert.Equal(2, ContractMessage.FromJson(Frame("ProcessExit", "{\"reason\":2}")).Payload.Reason!.Value.Integer);
    }

    [Fact]
    public void ConvertersRefuseOutOfRangeValuesOnWrite()
    {
        var message = ContractMessage.FromJson(Frame("TranscriptionResult", "{\"durations\":{\"audioMs\":1,\"inferenceMs\":2}}"));
        // 86400001 ms is one past 24 hours, 257 is one past 256 and 4097 is one past 4096. Limits
        // are checked on writing as well as reading.
        message.Payload.Durations!.AudioMs = 86400001;
        Assert.ThrowsAny<Exception>(() => message.ToJson());
        message.Payload.Durations = null;
        message.Payload.SessionId = new string('s', 257);
        Assert.ThrowsAny<Exception>(() => message.ToJson());
        message.Payload.SessionId = null;
        message.Payload.Path = new string('p', 4097);
        Assert.ThrowsAny<Exception>(() => message.ToJson());
    }

    [Fact]
    public void ValidatorRulesForOneOfConstAndEnum()
    {
        // A value that matches two oneOf alternatives is refused as one that matches none.
        ContractValidation.Validate(Frame("ProcessExit", "{\"reason\":2}"));
        Assert.Throws<FormatException>(() => ContractValidation.Validate(Frame("ProcessExit", "{\"reason\":\"2\"}")));
        // protocolVersion as a string is refused, and so is a frame with no payload.
        Assert.Throws<FormatException>(() => ContractValidation.Validate(
            "{\"protocolVersion\":\"1\",\"helperInstanceId\":\"h\",\"messageType\":\"Ping\",\"payload\":{}}"));
        Assert.Throws<FormatException>(() => ContractValidation.Validate(
            "{\"protocolVersion\":1,\"helperInstanceId\":\"h\",\"messageType\":\"Ping\"}"));
        // 3.0 counts as an integer here, while 3.5 is refused.
        ContractValidation.Validate(Frame("Ping", "{\"sequence\":3.0}"));
    }

    [Fact]
    public void ForcedCollectionRunsOnlyInTestMode()
    {
        // Outside test mode nothing is collected and the result is null.
        Assert.Null(ForcedCollection.Collect(false));
        Assert.True(ForcedCollection.Collect(true) >= 0);
    }
}
