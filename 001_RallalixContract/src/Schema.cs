namespace Rallalix.Contract
{
    using System.Text.Json.Serialization;
    using System.Collections.Generic;

    /// <summary>
    /// The payload of every frame. Commands and replies share this one class; each message uses the
    /// members it needs, and every member left null is left out of the written JSON, because the
    /// schema has no null type.
    /// </summary>
    public class Schema
    {
        /// <summary>
        /// Schema7 also types inputMonitoring and postEvents. It is also the string form that
        /// ScreenCaptureConverter reads.
        /// </summary>
        [JsonPropertyName("accessibility")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Schema7? Accessibility { get; set; }

        [JsonPropertyName("acknowledgedMessageType")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public MessageType? AcknowledgedMessageType { get; set; }

        [JsonPropertyName("apps")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<App>? Apps { get; set; }

        /// <summary>
        /// Passes through FluffyMinMaxLengthCheckConverter on both read and write. A null value
        /// never reaches that converter; the ignore condition drops it instead.
        /// </summary>
        [JsonPropertyName("audioPath")]
        [JsonConverter(typeof(FluffyMinMaxLengthCheckConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AudioPath { get; set; }

        [JsonPropertyName("blockedGeneration2")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? BlockedGeneration2 { get; set; }

        /// <summary>
        /// Uses the same Schema24 type as App.bundleId, so consent entries and the browser list
        /// name a browser by the same values.
        /// </summary>
        [JsonPropertyName("browserConsent")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<Schema24>? BrowserConsent { get; set; }

        [JsonPropertyName("bundleIds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? BundleIds { get; set; }

        [JsonPropertyName("bytes")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? Bytes { get; set; }

        [JsonPropertyName("changed")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Changed { get; set; }

        [JsonPropertyName("code")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Code { get; set; }

        [JsonPropertyName("conflicts")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<Schema30>? Conflicts { get; set; }

        [JsonPropertyName("contextCapture")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ContextCapture? ContextCapture { get; set; }

        [JsonPropertyName("deviceId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? DeviceId { get; set; }

        [JsonPropertyName("dictationActive")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? DictationActive { get; set; }

        [JsonPropertyName("durations")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Durations? Durations { get; set; }

        [JsonPropertyName("elapsedMs")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? ElapsedMs { get; set; }

        [JsonPropertyName("empty")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Empty { get; set; }

        [JsonPropertyName("engine")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public InferenceEngine? Engine { get; set; }

        [JsonPropertyName("engines")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<InferenceEngine>? Engines { get; set; }

        [JsonPropertyName("entries")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<Entry>? Entries { get; set; }

        [JsonPropertyName("exitCode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? ExitCode { get; set; }

        [JsonPropertyName("field")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Field? Field { get; set; }

        [JsonPropertyName("gap")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? Gap { get; set; }

        [JsonPropertyName("hadActiveSession")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? HadActiveSession { get; set; }

        /// <summary>
        /// PurpleMinMaxLengthCheckConverter also guards id, modelId, pasteId, sessionId and
        /// targetHandle. Changing its limits changes all six members at once, on incoming and
        /// outgoing frames alike.
        /// </summary>
        [JsonPropertyName("helperInstanceId")]
        [JsonConverter(typeof(PurpleMinMaxLengthCheckConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? HelperInstanceId { get; set; }

        [JsonPropertyName("hotplug")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Hotplug { get; set; }

        [JsonPropertyName("hotwords")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Hotwords { get; set; }

        /// <summary>
        /// Same length check as helperInstanceId.
        /// </summary>
        [JsonPropertyName("id")]
        [JsonConverter(typeof(PurpleMinMaxLengthCheckConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Id { get; set; }

        [JsonPropertyName("inputMonitoring")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Schema7? InputMonitoring { get; set; }

        [JsonPropertyName("keyCode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? KeyCode { get; set; }

        [JsonPropertyName("keyCodes")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<long>? KeyCodes { get; set; }

        [JsonPropertyName("keyState")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public KeyState? KeyState { get; set; }

        [JsonPropertyName("kind")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Kind? Kind { get; set; }

        [JsonPropertyName("language")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Language { get; set; }

        /// <summary>
        /// These values travel as JSON strings, as do mainNs, monotonicTimeNs, peerNs, t0 and t1.
        /// No digit is lost to a reader that holds numbers as doubles, which are exact only up to
        /// 2^53 (9,007,199,254,740,992).
        /// </summary>
        [JsonPropertyName("mainMonotonicNs")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? MainMonotonicNs { get; set; }

        [JsonPropertyName("mainNs")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? MainNs { get; set; }

        [JsonPropertyName("message")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Message { get; set; }

        [JsonPropertyName("mode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Mode? Mode { get; set; }

        [JsonPropertyName("modelId")]
        [JsonConverter(typeof(PurpleMinMaxLengthCheckConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ModelId { get; set; }

        [JsonPropertyName("modifiers")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? Modifiers { get; set; }

        [JsonPropertyName("monotonicTimeNs")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? MonotonicTimeNs { get; set; }

        [JsonPropertyName("muted")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Muted { get; set; }

        [JsonPropertyName("names")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Names { get; set; }

        [JsonPropertyName("observeCorrections")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? ObserveCorrections { get; set; }

        [JsonPropertyName("owner")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Owner { get; set; }

        /// <summary>
        /// Typed long, unlike the string-typed stamps, so it must arrive as a bare JSON number.
        /// With default options a quoted value fails to parse.
        /// </summary>
        [JsonPropertyName("ownerCreatedMonotonicNs")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? OwnerCreatedMonotonicNs { get; set; }

        [JsonPropertyName("ownWindowFocused")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? OwnWindowFocused { get; set; }

        [JsonPropertyName("pasteId")]
        [JsonConverter(typeof(PurpleMinMaxLengthCheckConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PasteId { get; set; }

        /// <summary>
        /// Same FluffyMinMaxLengthCheckConverter check as audioPath.
        /// </summary>
        [JsonPropertyName("path")]
        [JsonConverter(typeof(FluffyMinMaxLengthCheckConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Path { get; set; }

        [JsonPropertyName("peerNs")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PeerNs { get; set; }

        [JsonPropertyName("percent")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Percent { get; set; }

        [JsonPropertyName("permissions")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PermissionsUnion? Permissions { get; set; }

        [JsonPropertyName("postEvents")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Schema7? PostEvents { get; set; }

        [JsonPropertyName("ready")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Ready { get; set; }

        /// <summary>
        /// A Reason string in PasteBlocked and DictatedTextVerification, a number in ProcessExit.
        /// </summary>
        [JsonPropertyName("reason")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ReasonUnion? Reason { get; set; }

        [JsonPropertyName("repeat")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Repeat { get; set; }

        [JsonPropertyName("restoreDelay")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? RestoreDelay { get; set; }

        [JsonPropertyName("routing")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Routing? Routing { get; set; }

        [JsonPropertyName("safeCode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SafeCode { get; set; }

        [JsonPropertyName("safeMessage")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SafeMessage { get; set; }

        /// <summary>
        /// This is the enum-typed status. The state member below is a plain string and gets no enum
        /// check.
        /// </summary>
        [JsonPropertyName("safeStatus")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public State? SafeStatus { get; set; }

        [JsonPropertyName("secureInput")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? SecureInput { get; set; }

        [JsonPropertyName("sequence")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? Sequence { get; set; }

        [JsonPropertyName("sessionId")]
        [JsonConverter(typeof(PurpleMinMaxLengthCheckConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SessionId { get; set; }

        [JsonPropertyName("shortcuts")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<Schema9>? Shortcuts { get; set; }

        /// <summary>
        /// Shares Schema22 with value. Which of the two a frame fills depends on its message.
        /// </summary>
        [JsonPropertyName("snapshot")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Schema22? Snapshot { get; set; }

        [JsonPropertyName("sourcePid")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? SourcePid { get; set; }

        [JsonPropertyName("stage")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Stage? Stage { get; set; }

        [JsonPropertyName("state")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? State { get; set; }

        [JsonPropertyName("status")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Result? Status { get; set; }

        [JsonPropertyName("success")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Success { get; set; }

        [JsonPropertyName("supported")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Supported { get; set; }

        [JsonPropertyName("suspended")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Suspended { get; set; }

        [JsonPropertyName("swallowed")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Swallowed { get; set; }

        [JsonPropertyName("t0")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? T0 { get; set; }

        [JsonPropertyName("t1")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? T1 { get; set; }

        [JsonPropertyName("tapEnabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? TapEnabled { get; set; }

        [JsonPropertyName("targetHandle")]
        [JsonConverter(typeof(PurpleMinMaxLengthCheckConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? TargetHandle { get; set; }

        [JsonPropertyName("text")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Text { get; set; }

        [JsonPropertyName("texts")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Texts { get; set; }

        [JsonPropertyName("timestamp")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Timestamp { get; set; }

        /// <summary>
        /// A null type drops the "type" key entirely, so a frame that needs it must have it set
        /// before writing.
        /// </summary>
        [JsonPropertyName("type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Command? Type { get; set; }

        [JsonPropertyName("useAppleScript")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? UseAppleScript { get; set; }

        [JsonPropertyName("vadEnabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? VadEnabled { get; set; }

        [JsonPropertyName("value")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Schema22? Value { get; set; }

        [JsonPropertyName("vocabulary")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Vocabulary { get; set; }

        [JsonPropertyName("volume")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Volume { get; set; }

        [JsonPropertyName("warningCodes")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? WarningCodes { get; set; }

        [JsonPropertyName("windowHandle")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? WindowHandle { get; set; }
    }

    /// <summary>
    /// Which context a capture reads. SelectedText and CursorPosition are always sent; the others
    /// count as false when absent.
    /// </summary>
    public class ContextCapture
    {
        [JsonPropertyName("application")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Application { get; set; }

        [JsonPropertyName("axTreeNames")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? AxTreeNames { get; set; }

        [JsonPropertyName("clipboard")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Clipboard { get; set; }

        /// <summary>
        /// Not nullable, so cursorPosition, enabled and selectedText are always written, false
        /// included. A missing key reads as false.
        /// </summary>
        [JsonPropertyName("cursorPosition")]
        public bool CursorPosition { get; set; }

        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("inputField")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? InputField { get; set; }

        [JsonPropertyName("ocrFallback")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? OcrFallback { get; set; }

        [JsonPropertyName("screenOcr")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? ScreenOcr { get; set; }

        [JsonPropertyName("screenshot")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Screenshot { get; set; }

        [JsonPropertyName("selectedText")]
        public bool SelectedText { get; set; }

        [JsonPropertyName("url")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Url { get; set; }
    }

    /// <summary>
    /// A context read: the target snapshot of TargetCaptured, or the value of a browser or screen
    /// capture. Only status is always present; the texts are at most 8192 UTF-16 units.
    /// </summary>
    public class Schema22
    {
        [JsonPropertyName("afterCursor")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AfterCursor { get; set; }

        [JsonPropertyName("axTreeNames")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AxTreeNames { get; set; }

        [JsonPropertyName("beforeCursor")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BeforeCursor { get; set; }

        [JsonPropertyName("clipboardText")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ClipboardText { get; set; }

        [JsonPropertyName("image")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Screenshot? Image { get; set; }

        [JsonPropertyName("inputFieldText")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? InputFieldText { get; set; }

        [JsonPropertyName("selectedText")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SelectedText { get; set; }

        /// <summary>
        /// Not nullable, so it is always written. A frame missing it reads as the enum type's
        /// default rather than failing.
        /// </summary>
        [JsonPropertyName("status")]
        public Schema22Status Status { get; set; }

        [JsonPropertyName("text")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Text { get; set; }

        [JsonPropertyName("url")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Url { get; set; }

        [JsonPropertyName("windowTitle")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? WindowTitle { get; set; }
    }

    /// <summary>
    /// The correction field of CorrectionFieldRead: its status and, when available, its text.
    /// </summary>
    public class Field
    {
        /// <summary>
        /// Same as Schema22.status: always written, and defaulted rather than rejected when
        /// missing.
        /// </summary>
        [JsonPropertyName("status")]
        public FieldStatus Status { get; set; }

        [JsonPropertyName("text")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Text { get; set; }
    }

    /// <summary>
    /// One browser of BrowserAccess: its identifier and whether context may be read from it.
    /// </summary>
    public class App
    {
        /// <summary>
        /// Not nullable, so it is always written. A missing key leaves the Schema24 default.
        /// </summary>
        [JsonPropertyName("bundleId")]
        public Schema24 BundleId { get; set; }

        [JsonPropertyName("status")]
        public BrowserStatus Status { get; set; }
    }

    /// <summary>
    /// One key of KeyNames: the virtual-key code 0 to 255 and its name, which may be empty.
    /// </summary>
    public class Entry
    {
        [JsonPropertyName("key")]
        public long Key { get; set; }

        /// <summary>
        /// Has no ignore condition, so an empty name is still written as "".
        /// </summary>
        [JsonPropertyName("text")]
        public string Text { get; set; }
    }

    /// <summary>
    /// Holds either a Reason or a number, and the nullable fields show which one is present.
    /// </summary>
    public struct ReasonUnion
    {
        /// <summary>
        /// Each implicit conversion sets exactly one of these. The converter writes Enum first when
        /// both are set and throws when neither is, so default(ReasonUnion) cannot be written.
        /// </summary>
        public Reason? Enum;
        public long? Integer;

        /// <summary>
        /// Lets a Reason or a long be assigned straight to Schema.Reason, filling the field that
        /// matches its type.
        /// </summary>
        public static implicit operator ReasonUnion(Reason Enum) => new ReasonUnion { Enum = Enum };
        public static implicit operator ReasonUnion(long Integer) => new ReasonUnion { Integer = Integer };
    }
}
