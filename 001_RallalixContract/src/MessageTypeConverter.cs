/*
 * Maps each message-type name on the wire to a MessageType member and back for System.Text.Json.
 * Read takes the current JSON string token and returns the member whose case matches the whole
 * text exactly and case-sensitively. Write switches on the member and emits its paired string.
 * Both directions list the same 77 names, so a value read and then written again gives back the
 * original text. Any name or member without a case raises a plain Exception. The shared Singleton
 * holds no state, so it can serve every serializer call in any order.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rallalix.Contract;

namespace Rallalix.Contract
{
    /// <summary>
    /// Most wire names equal their member names. The exceptions are "BrowserURLCaptured" and
    /// "CaptureBrowserURL", whose members spell Url, and "hello", the only name that starts with a
    /// lowercase letter.
    /// </summary>
    internal class MessageTypeConverter : JsonConverter<MessageType>
    {
        /// <summary>
        /// Matches MessageType itself only; the serializer asks this before routing a value of that
        /// type to Read or Write.
        /// </summary>
        public override bool CanConvert(Type t) => t == typeof(MessageType);

        /// <summary>
        /// typeToConvert and options are not used; the result depends only on the text of the
        /// current token.
        /// </summary>
        public override MessageType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // GetString throws InvalidOperationException for a number, boolean or other non-string
            // token. A JSON null gives null, which matches no case and falls through to the throw.
            // Comparison is ordinal, so "ack" and "Hello" fail while "Ack" and "hello" succeed.
            switch (reader.GetString())
            {
                // Cases run in ordinal order of the wire text, which is why "hello" comes last:
                // lowercase letters sort after every uppercase letter. Order does not change which
                // case matches. A repeated label does not compile, so each string selects exactly
                // one member.
                case "Ack":
                    return MessageType.Ack;
                // Example: the token "ActivateWindow" returns ActivateWindow. The token
                // "activateWindow" matches nothing and reaches the throw.
                case "ActivateWindow":
                    return MessageType.ActivateWindow;
                case "BrowserAccess":
                    return MessageType.BrowserAccess;
                case "BrowserContentCaptured":
                    return MessageType.BrowserContentCaptured;
                // The wire text keeps "URL" in capitals while the member is BrowserUrlCaptured. A
                // token spelled "BrowserUrlCaptured" is rejected. Write emits the capitalised
                // form, so the two directions stay in step.
                case "BrowserURLCaptured":
                    return MessageType.BrowserUrlCaptured;
                case "CancelCapture":
                    return MessageType.CancelCapture;
                case "CancelContextNames":
                    return MessageType.CancelContextNames;
                case "CancelPaste":
                    return MessageType.CancelPaste;
                case "CancelTextProcessing":
                    return MessageType.CancelTextProcessing;
                case "CancelTranscription":
                    return MessageType.CancelTranscription;
                case "CaptureBlock":
                    return MessageType.CaptureBlock;
                case "CaptureBrowserContent":
                    return MessageType.CaptureBrowserContent;
                // Same capitalisation rule as BrowserURLCaptured: only "CaptureBrowserURL" is
                // accepted, and the member is CaptureBrowserUrl.
                case "CaptureBrowserURL":
                    return MessageType.CaptureBrowserUrl;
                case "CaptureFailed":
                    return MessageType.CaptureFailed;
                case "CaptureKeepAlive":
                    return MessageType.CaptureKeepAlive;
                // "CaptureScreenText" sorts before "CaptureScreenshot" because uppercase T (0x54)
                // comes before lowercase s (0x73) in ordinal order. The same holds for
                // "ScreenTextCaptured" and "ScreenshotCaptured" below.
                case "CaptureScreenText":
                    return MessageType.CaptureScreenText;
                case "CaptureScreenshot":
                    return MessageType.CaptureScreenshot;
                case "CaptureStarted":
                    return MessageType.CaptureStarted;
                case "CaptureTarget":
                    return MessageType.CaptureTarget;
                case "CheckStaleKeys":
                    return MessageType.CheckStaleKeys;
                // "ClockSync", "ClockSyncApply" and "ClockSyncReply" are distinct whole strings. A
                // string switch compares full values, not prefixes, so "ClockSyncApply" never
                // lands in this case.
                case "ClockSync":
                    return MessageType.ClockSync;
                case "ClockSyncApply":
                    return MessageType.ClockSyncApply;
                case "ClockSyncReply":
                    return MessageType.ClockSyncReply;
                case "CollectGarbage":
                    return MessageType.CollectGarbage;
                case "ContextNamesExtracted":
                    return MessageType.ContextNamesExtracted;
                case "CopyText":
                    return MessageType.CopyText;
                case "CorrectionFieldRead":
                    return MessageType.CorrectionFieldRead;
                case "DictatedTextVerification":
                    return MessageType.DictatedTextVerification;
                case "Error":
                    return MessageType.Error;
                case "ExtractContextNames":
                    return MessageType.ExtractContextNames;
                case "GarbageCollected":
                    return MessageType.GarbageCollected;
                case "GetBrowserAccess":
                    return MessageType.GetBrowserAccess;
                case "GetKeyNames":
                    return MessageType.GetKeyNames;
                case "GetOutputVolume":
                    return MessageType.GetOutputVolume;
                // "GetPermissions", "Permissions" and "RequestPermissions" are three separate
                // members, and only the exact text selects each one.
                case "GetPermissions":
                    return MessageType.GetPermissions;
                case "GetSystemHotkeys":
                    return MessageType.GetSystemHotkeys;
                case "Heartbeat":
                    return MessageType.Heartbeat;
                case "HelperState":
                    return MessageType.HelperState;
                case "IsReady":
                    return MessageType.IsReady;
                case "KeyEvent":
                    return MessageType.KeyEvent;
                case "KeyNames":
                    return MessageType.KeyNames;
                case "LoadModel":
                    return MessageType.LoadModel;
                case "MicSituation":
                    return MessageType.MicSituation;
                case "ModelProgress":
                    return MessageType.ModelProgress;
                case "OutputVolume":
                    return MessageType.OutputVolume;
                case "PasteBlocked":
                    return MessageType.PasteBlocked;
                case "PasteOutcome":
                    return MessageType.PasteOutcome;
                case "PasteText":
                    return MessageType.PasteText;
                case "Permissions":
                    return MessageType.Permissions;
                case "Ping":
                    return MessageType.Ping;
                case "PrepareCapture":
                    return MessageType.PrepareCapture;
                case "PrepareVocabulary":
                    return MessageType.PrepareVocabulary;
                case "ProcessExit":
                    return MessageType.ProcessExit;
                case "ProcessText":
                    return MessageType.ProcessText;
                case "QueryReady":
                    return MessageType.QueryReady;
                case "QueryTextProcessing":
                    return MessageType.QueryTextProcessing;
                case "ReadCorrectionField":
                    return MessageType.ReadCorrectionField;
                case "ReleaseTarget":
                    return MessageType.ReleaseTarget;
                case "RequestPermissions":
                    return MessageType.RequestPermissions;
                case "ScreenTextCaptured":
                    return MessageType.ScreenTextCaptured;
                case "ScreenshotCaptured":
                    return MessageType.ScreenshotCaptured;
                case "SetBrowserAccess":
                    return MessageType.SetBrowserAccess;
                case "SetOutputVolume":
                    return MessageType.SetOutputVolume;
                case "Shutdown":
                    return MessageType.Shutdown;
                case "StaleKeys":
                    return MessageType.StaleKeys;
                case "StartCapture":
                    return MessageType.StartCapture;
                case "StopCapture":
                    return MessageType.StopCapture;
                case "SystemHotkeys":
                    return MessageType.SystemHotkeys;
                case "TargetCaptured":
                    return MessageType.TargetCaptured;
                case "TextProcessingAvailability":
                    return MessageType.TextProcessingAvailability;
                case "TextProcessingResult":
                    return MessageType.TextProcessingResult;
                case "Transcribe":
                    return MessageType.Transcribe;
                case "TranscriptionResult":
                    return MessageType.TranscriptionResult;
                case "UnloadModel":
                    return MessageType.UnloadModel;
                case "UpdateDictationState":
                    return MessageType.UpdateDictationState;
                case "UpdateHotkeyConfig":
                    return MessageType.UpdateHotkeyConfig;
                // The only lowercase wire name: "Hello" with a capital H matches no case and
                // throws. Write emits "hello" for MessageType.Hello, which keeps the round trip
                // intact.
                case "hello":
                    return MessageType.Hello;
            }
            // Reached for an unknown name, a JSON null, or a name that differs only in case. This
            // is System.Exception, not JsonException, so handlers that catch only JsonException
            // will not catch it, and the message leaves out the text that failed. A new member
            // needs a case here and a matching case in Write; otherwise only one direction works.
            throw new Exception("Cannot unmarshal type MessageType");
        }

        /// <summary>
        /// Each case passes a constant string to JsonSerializer.Serialize with the caller's
        /// options. The output is therefore a quoted JSON string such as "Ping", not a number. Any
        /// converter those options register for string also handles that text.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, MessageType value, JsonSerializerOptions options)
        {
            // A value such as (MessageType)999, or any member without a case below, skips every
            // return and reaches the throw.
            switch (value)
            {
                case MessageType.Ack:
                    JsonSerializer.Serialize(writer, "Ack", options);
                    return;
                case MessageType.ActivateWindow:
                    JsonSerializer.Serialize(writer, "ActivateWindow", options);
                    return;
                case MessageType.BrowserAccess:
                    JsonSerializer.Serialize(writer, "BrowserAccess", options);
                    return;
                case MessageType.BrowserContentCaptured:
                    JsonSerializer.Serialize(writer, "BrowserContentCaptured", options);
                    return;
                // Writes "BrowserURLCaptured" with capital URL, matching the Read case rather than
                // the member's spelling.
                case MessageType.BrowserUrlCaptured:
                    JsonSerializer.Serialize(writer, "BrowserURLCaptured", options);
                    return;
                case MessageType.CancelCapture:
                    JsonSerializer.Serialize(writer, "CancelCapture", options);
                    return;
                case MessageType.CancelContextNames:
                    JsonSerializer.Serialize(writer, "CancelContextNames", options);
                    return;
                case MessageType.CancelPaste:
                    JsonSerializer.Serialize(writer, "CancelPaste", options);
                    return;
                case MessageType.CancelTextProcessing:
                    JsonSerializer.Serialize(writer, "CancelTextProcessing", options);
                    return;
                case MessageType.CancelTranscription:
                    JsonSerializer.Serialize(writer, "CancelTranscription", options);
                    return;
                case MessageType.CaptureBlock:
                    JsonSerializer.Serialize(writer, "CaptureBlock", options);
                    return;
                case MessageType.CaptureBrowserContent:
                    JsonSerializer.Serialize(writer, "CaptureBrowserContent", options);
                    return;
                // Writes "CaptureBrowserURL" with capital URL, so Read accepts it again.
                case MessageType.CaptureBrowserUrl:
                    JsonSerializer.Serialize(writer, "CaptureBrowserURL", options);
                    return;
                case MessageType.CaptureFailed:
                    JsonSerializer.Serialize(writer, "CaptureFailed", options);
                    return;
                case MessageType.CaptureKeepAlive:
                    JsonSerializer.Serialize(writer, "CaptureKeepAlive", options);
                    return;
                case MessageType.CaptureScreenText:
                    JsonSerializer.Serialize(writer, "CaptureScreenText", options);
                    return;
                case MessageType.CaptureScreenshot:
                    JsonSerializer.Serialize(writer, "CaptureScreenshot", options);
                    return;
                case MessageType.CaptureStarted:
                    JsonSerializer.Serialize(writer, "CaptureStarted", options);
                    return;
                case MessageType.CaptureTarget:
                    JsonSerializer.Serialize(writer, "CaptureTarget", options);
                    return;
                case MessageType.CheckStaleKeys:
                    JsonSerializer.Serialize(writer, "CheckStaleKeys", options);
                    return;
                // Example: ClockSyncReply is written as "ClockSyncReply", and reading that text
                // returns ClockSyncReply because both switches use identical strings.
                case MessageType.ClockSync:
                    JsonSerializer.Serialize(writer, "ClockSync", options);
                    return;
                case MessageType.ClockSyncApply:
                    JsonSerializer.Serialize(writer, "ClockSyncApply", options);
                    return;
                case MessageType.ClockSyncReply:
                    JsonSerializer.Serialize(writer, "ClockSyncReply", options);
                    return;
                case MessageType.CollectGarbage:
                    JsonSerializer.Serialize(writer, "CollectGarbage", options);
                    return;
                case MessageType.ContextNamesExtracted:
                    JsonSerializer.Serialize(writer, "ContextNamesExtracted", options);
                    return;
                case MessageType.CopyText:
                    JsonSerializer.Serialize(writer, "CopyText", options);
                    return;
                case MessageType.CorrectionFieldRead:
                    JsonSerializer.Serialize(writer, "CorrectionFieldRead", options);
                    return;
                case MessageType.DictatedTextVerification:
                    JsonSerializer.Serialize(writer, "DictatedTextVerification", options);
                    return;
                case MessageType.Error:
                    JsonSerializer.Serialize(writer, "Error", options);
                    return;
                case MessageType.ExtractContextNames:
                    JsonSerializer.Serialize(writer, "ExtractContextNames", options);
                    return;
                case MessageType.GarbageCollected:
                    JsonSerializer.Serialize(writer, "GarbageCollected", options);
                    return;
                case MessageType.GetBrowserAccess:
                    JsonSerializer.Serialize(writer, "GetBrowserAccess", options);
                    return;
                case MessageType.GetKeyNames:
                    JsonSerializer.Serialize(writer, "GetKeyNames", options);
                    return;
                case MessageType.GetOutputVolume:
                    JsonSerializer.Serialize(writer, "GetOutputVolume", options);
                    return;
                case MessageType.GetPermissions:
                    JsonSerializer.Serialize(writer, "GetPermissions", options);
                    return;
                case MessageType.GetSystemHotkeys:
                    JsonSerializer.Serialize(writer, "GetSystemHotkeys", options);
                    return;
                case MessageType.Heartbeat:
                    JsonSerializer.Serialize(writer, "Heartbeat", options);
                    return;
                case MessageType.HelperState:
                    JsonSerializer.Serialize(writer, "HelperState", options);
                    return;
                case MessageType.IsReady:
                    JsonSerializer.Serialize(writer, "IsReady", options);
                    return;
                case MessageType.KeyEvent:
                    JsonSerializer.Serialize(writer, "KeyEvent", options);
                    return;
                case MessageType.KeyNames:
                    JsonSerializer.Serialize(writer, "KeyNames", options);
                    return;
                case MessageType.LoadModel:
                    JsonSerializer.Serialize(writer, "LoadModel", options);
                    return;
                case MessageType.MicSituation:
                    JsonSerializer.Serialize(writer, "MicSituation", options);
                    return;
                case MessageType.ModelProgress:
                    JsonSerializer.Serialize(writer, "ModelProgress", options);
                    return;
                case MessageType.OutputVolume:
                    JsonSerializer.Serialize(writer, "OutputVolume", options);
                    return;
                case MessageType.PasteBlocked:
                    JsonSerializer.Serialize(writer, "PasteBlocked", options);
                    return;
                case MessageType.PasteOutcome:
                    JsonSerializer.Serialize(writer, "PasteOutcome", options);
                    return;
                case MessageType.PasteText:
                    JsonSerializer.Serialize(writer, "PasteText", options);
                    return;
                case MessageType.Permissions:
                    JsonSerializer.Serialize(writer, "Permissions", options);
                    return;
                case MessageType.Ping:
                    JsonSerializer.Serialize(writer, "Ping", options);
                    return;
                case MessageType.PrepareCapture:
                    JsonSerializer.Serialize(writer, "PrepareCapture", options);
                    return;
                case MessageType.PrepareVocabulary:
                    JsonSerializer.Serialize(writer, "PrepareVocabulary", options);
                    return;
                case MessageType.ProcessExit:
                    JsonSerializer.Serialize(writer, "ProcessExit", options);
                    return;
                case MessageType.ProcessText:
                    JsonSerializer.Serialize(writer, "ProcessText", options);
                    return;
                case MessageType.QueryReady:
                    JsonSerializer.Serialize(writer, "QueryReady", options);
                    return;
                case MessageType.QueryTextProcessing:
                    JsonSerializer.Serialize(writer, "QueryTextProcessing", options);
                    return;
                case MessageType.ReadCorrectionField:
                    JsonSerializer.Serialize(writer, "ReadCorrectionField", options);
                    return;
                case MessageType.ReleaseTarget:
                    JsonSerializer.Serialize(writer, "ReleaseTarget", options);
                    return;
                case MessageType.RequestPermissions:
                    JsonSerializer.Serialize(writer, "RequestPermissions", options);
                    return;
                case MessageType.ScreenTextCaptured:
                    JsonSerializer.Serialize(writer, "ScreenTextCaptured", options);
                    return;
                case MessageType.ScreenshotCaptured:
                    JsonSerializer.Serialize(writer, "ScreenshotCaptured", options);
                    return;
                case MessageType.SetBrowserAccess:
                    JsonSerializer.Serialize(writer, "SetBrowserAccess", options);
                    return;
                case MessageType.SetOutputVolume:
                    JsonSerializer.Serialize(writer, "SetOutputVolume", options);
                    return;
                case MessageType.Shutdown:
                    JsonSerializer.Serialize(writer, "Shutdown", options);
                    return;
                case MessageType.StaleKeys:
                    JsonSerializer.Serialize(writer, "StaleKeys", options);
                    return;
                case MessageType.StartCapture:
                    JsonSerializer.Serialize(writer, "StartCapture", options);
                    return;
                case MessageType.StopCapture:
                    JsonSerializer.Serialize(writer, "StopCapture", options);
                    return;
                case MessageType.SystemHotkeys:
                    JsonSerializer.Serialize(writer, "SystemHotkeys", options);
                    return;
                case MessageType.TargetCaptured:
                    JsonSerializer.Serialize(writer, "TargetCaptured", options);
                    return;
                case MessageType.TextProcessingAvailability:
                    JsonSerializer.Serialize(writer, "TextProcessingAvailability", options);
                    return;
                case MessageType.TextProcessingResult:
                    JsonSerializer.Serialize(writer, "TextProcessingResult", options);
                    return;
                case MessageType.Transcribe:
                    JsonSerializer.Serialize(writer, "Transcribe", options);
                    return;
                case MessageType.TranscriptionResult:
                    JsonSerializer.Serialize(writer, "TranscriptionResult", options);
                    return;
                case MessageType.UnloadModel:
                    JsonSerializer.Serialize(writer, "UnloadModel", options);
                    return;
                case MessageType.UpdateDictationState:
                    JsonSerializer.Serialize(writer, "UpdateDictationState", options);
                    return;
                case MessageType.UpdateHotkeyConfig:
                    JsonSerializer.Serialize(writer, "UpdateHotkeyConfig", options);
                    return;
                // Written in lowercase to match the Read case. Changing either side alone would
                // make Read reject what Write produces.
                case MessageType.Hello:
                    JsonSerializer.Serialize(writer, "hello", options);
                    return;
            }
            // Thrown for enum values without a case. Every write happens inside a case that
            // returns, so nothing is written for the value before this exception.
            throw new Exception("Cannot marshal type MessageType");
        }

        /// <summary>
        /// The converter has no instance fields, so one shared instance can be registered once and
        /// reused for every call.
        /// </summary>
        public static readonly MessageTypeConverter Singleton = new MessageTypeConverter();
    }
}
