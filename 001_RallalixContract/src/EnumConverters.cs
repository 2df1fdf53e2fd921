using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rallalix.Contract
{
    /// <summary>
    /// Maps Command to and from the MessageType wire names of the commands, which equal the member
    /// names. Matching is exact and case-sensitive, and any other string throws.
    /// </summary>
    internal class CommandConverter : JsonConverter<Command>
    {
        /// <summary>
        /// The type is compared exactly, so the serializer offers only Command itself to this
        /// converter.
        /// </summary>
        public override bool CanConvert(Type t) => t == typeof(Command);

        /// <summary>
        /// For a single string token the reader already sits on the last token of the value, so
        /// nothing needs advancing before returning.
        /// </summary>
        public override Command Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null gives a null string, which matches no case and falls to the throw below;
            // a number, bool or other non-string token makes GetString throw
            // InvalidOperationException before any case is tried.
            switch (reader.GetString())
            {
                // Names are PascalCase like the members, unlike the camelCase strings of the other
                // converters here, so "activateWindow" throws.
                case "ActivateWindow":
                    return Command.ActivateWindow;
                case "CancelCapture":
                    return Command.CancelCapture;
                case "CancelContextNames":
                    return Command.CancelContextNames;
                case "CancelPaste":
                    return Command.CancelPaste;
                case "CancelTextProcessing":
                    return Command.CancelTextProcessing;
                case "CancelTranscription":
                    return Command.CancelTranscription;
                case "CaptureKeepAlive":
                    return Command.CaptureKeepAlive;
                case "CheckStaleKeys":
                    return Command.CheckStaleKeys;
                case "ClockSyncApply":
                    return Command.ClockSyncApply;
                case "CopyText":
                    return Command.CopyText;
                case "PrepareCapture":
                    return Command.PrepareCapture;
                case "PrepareVocabulary":
                    return Command.PrepareVocabulary;
                case "ReleaseTarget":
                    return Command.ReleaseTarget;
                case "Shutdown":
                    return Command.Shutdown;
                case "StopCapture":
                    return Command.StopCapture;
                case "UnloadModel":
                    return Command.UnloadModel;
                case "UpdateDictationState":
                    return Command.UpdateDictationState;
                case "UpdateHotkeyConfig":
                    return Command.UpdateHotkeyConfig;
            }
            // This is a plain Exception rather than a JsonException, so a handler that catches
            // only JsonException does not see an unknown command.
            throw new Exception("Cannot unmarshal type Command");
        }

        public override void Write(Utf8JsonWriter writer, Command value, JsonSerializerOptions options)
        {
            // Each member needs a case here and one in Read with the same string; a string written
            // here but missing there fails to read back.
            switch (value)
            {
                case Command.ActivateWindow:
                    JsonSerializer.Serialize(writer, "ActivateWindow", options);
                    return;
                case Command.CancelCapture:
                    JsonSerializer.Serialize(writer, "CancelCapture", options);
                    return;
                case Command.CancelContextNames:
                    JsonSerializer.Serialize(writer, "CancelContextNames", options);
                    return;
                case Command.CancelPaste:
                    JsonSerializer.Serialize(writer, "CancelPaste", options);
                    return;
                case Command.CancelTextProcessing:
                    JsonSerializer.Serialize(writer, "CancelTextProcessing", options);
                    return;
                case Command.CancelTranscription:
                    JsonSerializer.Serialize(writer, "CancelTranscription", options);
                    return;
                case Command.CaptureKeepAlive:
                    JsonSerializer.Serialize(writer, "CaptureKeepAlive", options);
                    return;
                case Command.CheckStaleKeys:
                    JsonSerializer.Serialize(writer, "CheckStaleKeys", options);
                    return;
                case Command.ClockSyncApply:
                    JsonSerializer.Serialize(writer, "ClockSyncApply", options);
                    return;
                case Command.CopyText:
                    JsonSerializer.Serialize(writer, "CopyText", options);
                    return;
                case Command.PrepareCapture:
                    JsonSerializer.Serialize(writer, "PrepareCapture", options);
                    return;
                case Command.PrepareVocabulary:
                    JsonSerializer.Serialize(writer, "PrepareVocabulary", options);
                    return;
                case Command.ReleaseTarget:
                    JsonSerializer.Serialize(writer, "ReleaseTarget", options);
                    return;
                case Command.Shutdown:
                    JsonSerializer.Serialize(writer, "Shutdown", options);
                    return;
                case Command.StopCapture:
                    JsonSerializer.Serialize(writer, "StopCapture", options);
                    return;
                case Command.UnloadModel:
                    JsonSerializer.Serialize(writer, "UnloadModel", options);
                    return;
                case Command.UpdateDictationState:
                    JsonSerializer.Serialize(writer, "UpdateDictationState", options);
                    return;
                case Command.UpdateHotkeyConfig:
                    JsonSerializer.Serialize(writer, "UpdateHotkeyConfig", options);
                    return;
            }
            // Reached only by a value outside the declared members, such as an integer cast to
            // Command.
            throw new Exception("Cannot marshal type Command");
        }

        /// <summary>
        /// The converter has no fields, so this one shared instance can serve every options object
        /// and thread.
        /// </summary>
        public static readonly CommandConverter Singleton = new CommandConverter();
    }

    /// <summary>
    /// Maps InferenceEngine to and from "parakeet", "whisperCpp" and "whisperKit". Matching is
    /// exact and case-sensitive, and any other string throws.
    /// </summary>
    internal class InferenceEngineConverter : JsonConverter<InferenceEngine>
    {
        public override bool CanConvert(Type t) => t == typeof(InferenceEngine);

        public override InferenceEngine Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // "whisperCpp" and "whisperKit" keep an inner capital, so "whispercpp" or "WhisperKit"
            // throws.
            switch (reader.GetString())
            {
                case "parakeet":
                    return InferenceEngine.Parakeet;
                case "whisperCpp":
                    return InferenceEngine.WhisperCpp;
                case "whisperKit":
                    return InferenceEngine.WhisperKit;
            }
            // An engine name unknown here fails the whole value being read, not just this
            // property.
            throw new Exception("Cannot unmarshal type InferenceEngine");
        }

        public override void Write(Utf8JsonWriter writer, InferenceEngine value, JsonSerializerOptions options)
        {
            // These strings must match Read letter for letter, inner capitals included, or written
            // values will not read back.
            switch (value)
            {
                case InferenceEngine.Parakeet:
                    JsonSerializer.Serialize(writer, "parakeet", options);
                    return;
                case InferenceEngine.WhisperCpp:
                    JsonSerializer.Serialize(writer, "whisperCpp", options);
                    return;
                case InferenceEngine.WhisperKit:
                    JsonSerializer.Serialize(writer, "whisperKit", options);
                    return;
            }
            // Only an undeclared numeric value, such as a cast integer, gets here.
            throw new Exception("Cannot marshal type InferenceEngine");
        }

        public static readonly InferenceEngineConverter Singleton = new InferenceEngineConverter();
    }

    /// <summary>
    /// Maps MimeType to and from the media types "image/jpeg" and "image/png". Matching is exact
    /// and case-sensitive, and any other string throws.
    /// </summary>
    internal class MimeTypeConverter : JsonConverter<MimeType>
    {
        public override bool CanConvert(Type t) => t == typeof(MimeType);

        public override MimeType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // The media type is compared whole: upper case, added parameters such as ";
            // charset=...", or the alias "image/jpg" all throw.
            switch (reader.GetString())
            {
                case "image/jpeg":
                    return MimeType.ImageJpeg;
                case "image/png":
                    return MimeType.ImagePng;
            }
            throw new Exception("Cannot unmarshal type MimeType");
        }

        public override void Write(Utf8JsonWriter writer, MimeType value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case MimeType.ImageJpeg:
                    JsonSerializer.Serialize(writer, "image/jpeg", options);
                    return;
                case MimeType.ImagePng:
                    JsonSerializer.Serialize(writer, "image/png", options);
                    return;
            }
            // Reached only by a value outside ImageJpeg and ImagePng.
            throw new Exception("Cannot marshal type MimeType");
        }

        public static readonly MimeTypeConverter Singleton = new MimeTypeConverter();
    }

    /// <summary>
    /// Maps Schema22Status to and from the camelCase status of a context read. Matching is exact
    /// and case-sensitive, and any other string throws.
    /// </summary>
    internal class Schema22StatusConverter : JsonConverter<Schema22Status>
    {
        public override bool CanConvert(Type t) => t == typeof(Schema22Status);

        public override Schema22Status Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // "available", "protected" and "unavailable" are also FieldStatus strings, but
            // "denied" and "empty" exist only here and FieldStatusConverter rejects them.
            switch (reader.GetString())
            {
                case "available":
                    return Schema22Status.Available;
                case "denied":
                    return Schema22Status.Denied;
                case "empty":
                    return Schema22Status.Empty;
                case "protected":
                    return Schema22Status.Protected;
                case "unavailable":
                    return Schema22Status.Unavailable;
            }
            throw new Exception("Cannot unmarshal type Schema22Status");
        }

        public override void Write(Utf8JsonWriter writer, Schema22Status value, JsonSerializerOptions options)
        {
            // Write must emit exactly the strings Read accepts; a changed spelling on one side
            // breaks the round trip.
            switch (value)
            {
                case Schema22Status.Available:
                    JsonSerializer.Serialize(writer, "available", options);
                    return;
                case Schema22Status.Denied:
                    JsonSerializer.Serialize(writer, "denied", options);
                    return;
                case Schema22Status.Empty:
                    JsonSerializer.Serialize(writer, "empty", options);
                    return;
                case Schema22Status.Protected:
                    JsonSerializer.Serialize(writer, "protected", options);
                    return;
                case Schema22Status.Unavailable:
                    JsonSerializer.Serialize(writer, "unavailable", options);
                    return;
            }
            // Only a value outside the five declared members reaches this throw.
            throw new Exception("Cannot marshal type Schema22Status");
        }

        public static readonly Schema22StatusConverter Singleton = new Schema22StatusConverter();
    }

    /// <summary>
    /// Maps FieldStatus to and from the camelCase status of a correction field. Matching is exact
    /// and case-sensitive, and any other string throws.
    /// </summary>
    internal class FieldStatusConverter : JsonConverter<FieldStatus>
    {
        public override bool CanConvert(Type t) => t == typeof(FieldStatus);

        public override FieldStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // "focusChanged" is read only by this converter; Schema22StatusConverter throws on it,
            // so the two status types are not interchangeable on the wire.
            switch (reader.GetString())
            {
                case "available":
                    return FieldStatus.Available;
                case "focusChanged":
                    return FieldStatus.FocusChanged;
                case "protected":
                    return FieldStatus.Protected;
                case "unavailable":
                    return FieldStatus.Unavailable;
            }
            throw new Exception("Cannot unmarshal type FieldStatus");
        }

        public override void Write(Utf8JsonWriter writer, FieldStatus value, JsonSerializerOptions options)
        {
            // "focusChanged" keeps its inner capital on write too, matching Read.
            switch (value)
            {
                case FieldStatus.Available:
                    JsonSerializer.Serialize(writer, "available", options);
                    return;
                case FieldStatus.FocusChanged:
                    JsonSerializer.Serialize(writer, "focusChanged", options);
                    return;
                case FieldStatus.Protected:
                    JsonSerializer.Serialize(writer, "protected", options);
                    return;
                case FieldStatus.Unavailable:
                    JsonSerializer.Serialize(writer, "unavailable", options);
                    return;
            }
            throw new Exception("Cannot marshal type FieldStatus");
        }

        public static readonly FieldStatusConverter Singleton = new FieldStatusConverter();
    }

    /// <summary>
    /// Maps Kind to and from "down", "flags" and "up". Matching is exact and case-sensitive, and
    /// any other string throws.
    /// </summary>
    internal class KindConverter : JsonConverter<Kind>
    {
        public override bool CanConvert(Type t) => t == typeof(Kind);

        public override Kind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Lower case only; "Down" or "UP" throws, and a JSON null throws as well.
            switch (reader.GetString())
            {
                case "down":
                    return Kind.Down;
                case "flags":
                    return Kind.Flags;
                case "up":
                    return Kind.Up;
            }
            throw new Exception("Cannot unmarshal type Kind");
        }

        public override void Write(Utf8JsonWriter writer, Kind value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case Kind.Down:
                    JsonSerializer.Serialize(writer, "down", options);
                    return;
                case Kind.Flags:
                    JsonSerializer.Serialize(writer, "flags", options);
                    return;
                case Kind.Up:
                    JsonSerializer.Serialize(writer, "up", options);
                    return;
            }
            // Only a value outside Down, Flags and Up reaches here.
            throw new Exception("Cannot marshal type Kind");
        }

        public static readonly KindConverter Singleton = new KindConverter();
    }

    /// <summary>
    /// Maps Mode to and from "pushToTalk" and "toggle". Matching is exact and case-sensitive, and
    /// any other string throws.
    /// </summary>
    internal class ModeConverter : JsonConverter<Mode>
    {
        public override bool CanConvert(Type t) => t == typeof(Mode);

        public override Mode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // "pushToTalk" keeps its inner capitals; "pushtotalk" or "push_to_talk" throws.
            switch (reader.GetString())
            {
                case "pushToTalk":
                    return Mode.PushToTalk;
                case "toggle":
                    return Mode.Toggle;
            }
            throw new Exception("Cannot unmarshal type Mode");
        }

        public override void Write(Utf8JsonWriter writer, Mode value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case Mode.PushToTalk:
                    JsonSerializer.Serialize(writer, "pushToTalk", options);
                    return;
                case Mode.Toggle:
                    JsonSerializer.Serialize(writer, "toggle", options);
                    return;
            }
            // Only a value outside PushToTalk and Toggle reaches here.
            throw new Exception("Cannot marshal type Mode");
        }

        public static readonly ModeConverter Singleton = new ModeConverter();
    }

    /// <summary>
    /// Maps Schema33 to and from the camelCase permission names. Matching is exact and case-
    /// sensitive, and any other string throws.
    /// </summary>
    internal class Schema33Converter : JsonConverter<Schema33>
    {
        public override bool CanConvert(Type t) => t == typeof(Schema33);

        public override Schema33 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A permission name not listed here throws instead of being skipped, so it fails the
            // whole value being deserialized, not just this property.
            switch (reader.GetString())
            {
                case "accessibility":
                    return Schema33.Accessibility;
                case "microphone":
                    return Schema33.Microphone;
                case "screenCapture":
                    return Schema33.ScreenCapture;
            }
            throw new Exception("Cannot unmarshal type Schema33");
        }

        public override void Write(Utf8JsonWriter writer, Schema33 value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case Schema33.Accessibility:
                    JsonSerializer.Serialize(writer, "accessibility", options);
                    return;
                case Schema33.Microphone:
                    JsonSerializer.Serialize(writer, "microphone", options);
                    return;
                case Schema33.ScreenCapture:
                    JsonSerializer.Serialize(writer, "screenCapture", options);
                    return;
            }
            throw new Exception("Cannot marshal type Schema33");
        }

        public static readonly Schema33Converter Singleton = new Schema33Converter();
    }

    /// <summary>
    /// Maps Platform to and from "darwin" and "win32". Matching is exact and case-sensitive, and
    /// any other string throws.
    /// </summary>
    internal class PlatformConverter : JsonConverter<Platform>
    {
        public override bool CanConvert(Type t) => t == typeof(Platform);

        public override Platform Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Only these two platform strings are read; any other one, such as "linux", throws, so
            // a value naming it does not deserialize.
            switch (reader.GetString())
            {
                case "darwin":
                    return Platform.Darwin;
                case "win32":
                    return Platform.Win32;
            }
            throw new Exception("Cannot unmarshal type Platform");
        }

        public override void Write(Utf8JsonWriter writer, Platform value, JsonSerializerOptions options)
        {
            // These are the same lower-case strings Read accepts, so a written Platform reads back
            // unchanged.
            switch (value)
            {
                case Platform.Darwin:
                    JsonSerializer.Serialize(writer, "darwin", options);
                    return;
                case Platform.Win32:
                    JsonSerializer.Serialize(writer, "win32", options);
                    return;
            }
            throw new Exception("Cannot marshal type Platform");
        }

        public static readonly PlatformConverter Singleton = new PlatformConverter();
    }

    /// <summary>
    /// Maps Reason to and from its camelCase wire strings, such as "targetUnreachable". Matching is
    /// exact and case-sensitive, and any other string throws.
    /// </summary>
    internal class ReasonConverter : JsonConverter<Reason>
    {
        public override bool CanConvert(Type t) => t == typeof(Reason);

        public override Reason Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A reason string that is not listed here makes the whole value being deserialized
            // fail, not just this field.
            switch (reader.GetString())
            {
                case "cancelled":
                    return Reason.Cancelled;
                case "fieldUnavailable":
                    return Reason.FieldUnavailable;
                case "integrityLevel":
                    return Reason.IntegrityLevel;
                case "noEditableField":
                    return Reason.NoEditableField;
                case "ownWindow":
                    return Reason.OwnWindow;
                case "permissionDenied":
                    return Reason.PermissionDenied;
                case "secureInput":
                    return Reason.SecureInput;
                case "targetChanged":
                    return Reason.TargetChanged;
                case "targetExited":
                    return Reason.TargetExited;
                case "targetReplaced":
                    return Reason.TargetReplaced;
                case "targetUnreachable":
                    return Reason.TargetUnreachable;
                case "textMissing":
                    return Reason.TextMissing;
            }
            throw new Exception("Cannot unmarshal type Reason");
        }

        public override void Write(Utf8JsonWriter writer, Reason value, JsonSerializerOptions options)
        {
            // Twelve cases, one per string in Read; a new member must be added to both switches
            // with the same string.
            switch (value)
            {
                case Reason.Cancelled:
                    JsonSerializer.Serialize(writer, "cancelled", options);
                    return;
                case Reason.FieldUnavailable:
                    JsonSerializer.Serialize(writer, "fieldUnavailable", options);
                    return;
                case Reason.IntegrityLevel:
                    JsonSerializer.Serialize(writer, "integrityLevel", options);
                    return;
                case Reason.NoEditableField:
                    JsonSerializer.Serialize(writer, "noEditableField", options);
                    return;
                case Reason.OwnWindow:
                    JsonSerializer.Serialize(writer, "ownWindow", options);
                    return;
                case Reason.PermissionDenied:
                    JsonSerializer.Serialize(writer, "permissionDenied", options);
                    return;
                case Reason.SecureInput:
                    JsonSerializer.Serialize(writer, "secureInput", options);
                    return;
                case Reason.TargetChanged:
                    JsonSerializer.Serialize(writer, "targetChanged", options);
                    return;
                case Reason.TargetExited:
                    JsonSerializer.Serialize(writer, "targetExited", options);
                    return;
                case Reason.TargetReplaced:
                    JsonSerializer.Serialize(writer, "targetReplaced", options);
                    return;
                case Reason.TargetUnreachable:
                    JsonSerializer.Serialize(writer, "targetUnreachable", options);
                    return;
                case Reason.TextMissing:
                    JsonSerializer.Serialize(writer, "textMissing", options);
                    return;
            }
            // Reached only by a value outside the twelve declared members.
            throw new Exception("Cannot marshal type Reason");
        }

        public static readonly ReasonConverter Singleton = new ReasonConverter();
    }

    /// <summary>
    /// Maps Result to and from "confirmed", "mismatch" and "unobserved". Matching is exact and
    /// case-sensitive, and any other string throws.
    /// </summary>
    internal class ResultConverter : JsonConverter<Result>
    {
        public override bool CanConvert(Type t) => t == typeof(Result);

        public override Result Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Lower case only; a JSON null, "Confirmed" or any other spelling throws.
            switch (reader.GetString())
            {
                case "confirmed":
                    return Result.Confirmed;
                case "mismatch":
                    return Result.Mismatch;
                case "unobserved":
                    return Result.Unobserved;
            }
            throw new Exception("Cannot unmarshal type Result");
        }

        public override void Write(Utf8JsonWriter writer, Result value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case Result.Confirmed:
                    JsonSerializer.Serialize(writer, "confirmed", options);
                    return;
                case Result.Mismatch:
                    JsonSerializer.Serialize(writer, "mismatch", options);
                    return;
                case Result.Unobserved:
                    JsonSerializer.Serialize(writer, "unobserved", options);
                    return;
            }
            // Only a value outside Confirmed, Mismatch and Unobserved reaches here.
            throw new Exception("Cannot marshal type Result");
        }

        public static readonly ResultConverter Singleton = new ResultConverter();
    }

    /// <summary>
    /// Maps Routing to and from "currentForeground" and "recordingTarget". Matching is exact and
    /// case-sensitive, and any other string throws.
    /// </summary>
    internal class RoutingConverter : JsonConverter<Routing>
    {
        public override bool CanConvert(Type t) => t == typeof(Routing);

        public override Routing Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Both strings keep an inner capital; "currentforeground" or "recording_target"
            // throws.
            switch (reader.GetString())
            {
                case "currentForeground":
                    return Routing.CurrentForeground;
                case "recordingTarget":
                    return Routing.RecordingTarget;
            }
            throw new Exception("Cannot unmarshal type Routing");
        }

        public override void Write(Utf8JsonWriter writer, Routing value, JsonSerializerOptions options)
        {
            // Must stay in step with Read, since a string written here that Read lacks cannot be
            // read back.
            switch (value)
            {
                case Routing.CurrentForeground:
                    JsonSerializer.Serialize(writer, "currentForeground", options);
                    return;
                case Routing.RecordingTarget:
                    JsonSerializer.Serialize(writer, "recordingTarget", options);
                    return;
            }
            throw new Exception("Cannot marshal type Routing");
        }

        public static readonly RoutingConverter Singleton = new RoutingConverter();
    }

    /// <summary>
    /// Maps Schema10 shortcut actions to and from their camelCase wire strings. Matching is exact
    /// and case-sensitive, and any other string throws.
    /// </summary>
    internal class Schema10Converter : JsonConverter<Schema10>
    {
        public override bool CanConvert(Type t) => t == typeof(Schema10);

        public override Schema10 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // "mode" is read only as Schema10.Mode here; ModeConverter rejects that string, so the
            // two types do not share wire values.
            switch (reader.GetString())
            {
                case "cancel":
                    return Schema10.Cancel;
                case "history":
                    return Schema10.History;
                case "mode":
                    return Schema10.Mode;
                case "record":
                    return Schema10.Record;
                case "repaste":
                    return Schema10.Repaste;
            }
            throw new Exception("Cannot unmarshal type Schema10");
        }

        public override void Write(Utf8JsonWriter writer, Schema10 value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case Schema10.Cancel:
                    JsonSerializer.Serialize(writer, "cancel", options);
                    return;
                case Schema10.History:
                    JsonSerializer.Serialize(writer, "history", options);
                    return;
                case Schema10.Mode:
                    JsonSerializer.Serialize(writer, "mode", options);
                    return;
                case Schema10.Record:
                    JsonSerializer.Serialize(writer, "record", options);
                    return;
                case Schema10.Repaste:
                    JsonSerializer.Serialize(writer, "repaste", options);
                    return;
            }
            // Only a value outside the five declared actions reaches here.
            throw new Exception("Cannot marshal type Schema10");
        }

        public static readonly Schema10Converter Singleton = new Schema10Converter();
    }

    /// <summary>
    /// Maps Trigger to and from "key" and "modifiers". Matching is exact and case-sensitive, and
    /// any other string throws.
    /// </summary>
    internal class TriggerConverter : JsonConverter<Trigger>
    {
        public override bool CanConvert(Type t) => t == typeof(Trigger);

        public override Trigger Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // "modifiers" is plural; "modifier" or "Modifiers" throws.
            switch (reader.GetString())
            {
                case "key":
                    return Trigger.Key;
                case "modifiers":
                    return Trigger.Modifiers;
            }
            throw new Exception("Cannot unmarshal type Trigger");
        }

        public override void Write(Utf8JsonWriter writer, Trigger value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case Trigger.Key:
                    JsonSerializer.Serialize(writer, "key", options);
                    return;
                case Trigger.Modifiers:
                    JsonSerializer.Serialize(writer, "modifiers", options);
                    return;
            }
            // Only a value outside Key and Modifiers reaches here.
            throw new Exception("Cannot marshal type Trigger");
        }

        public static readonly TriggerConverter Singleton = new TriggerConverter();
    }

    /// <summary>
    /// Maps Stage to and from "clipboard", "direct" and "typing". Matching is exact and case-
    /// sensitive, and any other string throws.
    /// </summary>
    internal class StageConverter : JsonConverter<Stage>
    {
        public override bool CanConvert(Type t) => t == typeof(Stage);

        public override Stage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Lower case only; "Clipboard" or "DIRECT" throws, as does a JSON null.
            switch (reader.GetString())
            {
                case "clipboard":
                    return Stage.Clipboard;
                case "direct":
                    return Stage.Direct;
                case "typing":
                    return Stage.Typing;
            }
            throw new Exception("Cannot unmarshal type Stage");
        }

        public override void Write(Utf8JsonWriter writer, Stage value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case Stage.Clipboard:
                    JsonSerializer.Serialize(writer, "clipboard", options);
                    return;
                case Stage.Direct:
                    JsonSerializer.Serialize(writer, "direct", options);
                    return;
                case Stage.Typing:
                    JsonSerializer.Serialize(writer, "typing", options);
                    return;
            }
            // Only a value outside Clipboard, Direct and Typing reaches here.
            throw new Exception("Cannot marshal type Stage");
        }

        public static readonly StageConverter Singleton = new StageConverter();
    }

    /// <summary>
    /// Maps State to and from "loading", "ready" and "unloaded". Matching is exact and case-
    /// sensitive, and any other string throws.
    /// </summary>
    internal class StateConverter : JsonConverter<State>
    {
        public override bool CanConvert(Type t) => t == typeof(State);

        public override State Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // "unloaded" is one word; "unLoaded" or "unload" throws.
            switch (reader.GetString())
            {
                case "loading":
                    return State.Loading;
                case "ready":
                    return State.Ready;
                case "unloaded":
                    return State.Unloaded;
            }
            throw new Exception("Cannot unmarshal type State");
        }

        public override void Write(Utf8JsonWriter writer, State value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case State.Loading:
                    JsonSerializer.Serialize(writer, "loading", options);
                    return;
                case State.Ready:
                    JsonSerializer.Serialize(writer, "ready", options);
                    return;
                case State.Unloaded:
                    JsonSerializer.Serialize(writer, "unloaded", options);
                    return;
            }
            // Only a value outside Loading, Ready and Unloaded reaches here.
            throw new Exception("Cannot marshal type State");
        }

        public static readonly StateConverter Singleton = new StateConverter();
    }
}
