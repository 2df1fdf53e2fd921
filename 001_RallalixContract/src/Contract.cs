/*
 * Declares the enumerations that name every value used by the contract's messages: commands,
 * message types, permission and capture states, failure reasons and input kinds. Members are
 * listed alphabetically, and each enum uses the default int numbering by position.
 */
namespace Rallalix.Contract;

/// <summary>
/// Underlying values follow declaration order, so Denied is 0 and Unavailable is 3. Inserting or
/// reordering a member renumbers every later one in any enum of this file.
/// </summary>
public enum Schema7 { Denied, Granted, NotDetermined, Unavailable }

public enum Schema22Status { Available, Denied, Empty, Protected, Unavailable }

public enum Schema33 { Accessibility, Microphone, ScreenCapture }

/// <summary>
/// Every name here also appears in MessageType, but the numbers differ: Command.ActivateWindow is 0
/// while MessageType.ActivateWindow is 1. Converting between the two by cast gives the wrong
/// member; convert by name.
/// </summary>
public enum Command { ActivateWindow, CancelCapture, CancelContextNames, CancelPaste, CancelTextProcessing, CancelTranscription, CaptureKeepAlive, CheckStaleKeys, ClockSyncApply, CopyText, PrepareCapture, PrepareVocabulary, ReleaseTarget, Shutdown, StopCapture, UnloadModel, UpdateDictationState, UpdateHotkeyConfig }

public enum State { Loading, Ready, Unloaded }

public enum Platform { Darwin, Win32 }

public enum Schema10 { Cancel, History, Mode, Record, Repaste }

public enum InferenceEngine { Parakeet, WhisperCpp, WhisperKit }

/// <summary>
/// Ack is 0 and ActivateWindow is 1, so a new type added in alphabetical place shifts the values of
/// all types after it.
/// </summary>
public enum MessageType { Ack, ActivateWindow, BrowserAccess, BrowserContentCaptured, BrowserUrlCaptured, CancelCapture, CancelContextNames, CancelPaste, CancelTextProcessing, CancelTranscription, CaptureBlock, CaptureBrowserContent, CaptureBrowserUrl, CaptureFailed, CaptureKeepAlive, CaptureScreenText, CaptureScreenshot, CaptureStarted, CaptureTarget, CheckStaleKeys, ClockSync, ClockSyncApply, ClockSyncReply, CollectGarbage, ContextNamesExtracted, CopyText, CorrectionFieldRead, DictatedTextVerification, Error, ExtractContextNames, GarbageCollected, GetBrowserAccess, GetKeyNames, GetOutputVolume, GetPermissions, GetSystemHotkeys, Heartbeat, Hello, HelperState, IsReady, KeyEvent, KeyNames, LoadModel, MicSituation, ModelProgress, OutputVolume, PasteBlocked, PasteOutcome, PasteText, Permissions, Ping, PrepareCapture, PrepareVocabulary, ProcessExit, ProcessText, QueryReady, QueryTextProcessing, ReadCorrectionField, ReleaseTarget, RequestPermissions, ScreenTextCaptured, ScreenshotCaptured, SetBrowserAccess, SetOutputVolume, Shutdown, StaleKeys, StartCapture, StopCapture, SystemHotkeys, TargetCaptured, TextProcessingAvailability, TextProcessingResult, Transcribe, TranscriptionResult, UnloadModel, UpdateDictationState, UpdateHotkeyConfig }

public enum Schema24 { ChromeExe, ComAppleSafari, ComBraveBrowser, ComGoogleChrome, ComGoogleChromeCanary, ComMicrosoftEdgemac, ComOperasoftwareOpera, ComVivaldiVivaldi, CompanyThebrowserBrowser, FirefoxExe, MsedgeExe, OrgChromiumChromium }

public enum BrowserStatus { Allowed, BrowserSettingMissing, NoOpenPage, NotAllowed, Unknown }

public enum CaptureFailure { CaptureFailed, DeviceDisconnected, MainUnavailable }

public enum Routing { CurrentForeground, RecordingTarget }

public enum FieldStatus { Available, FocusChanged, Protected, Unavailable }

public enum Configuration { Automatic, Manual, Uia }

public enum Result { Confirmed, Mismatch, Unobserved }

/// <summary>
/// Alphabetical like the rest: Cancelled is 0 and TextMissing is 11.
/// </summary>
public enum Reason { Cancelled, FieldUnavailable, IntegrityLevel, NoEditableField, OwnWindow, PermissionDenied, SecureInput, TargetChanged, TargetExited, TargetReplaced, TargetUnreachable, TextMissing }

/// <summary>
/// Down is 0, Flags is 1 and Up is 2.
/// </summary>
public enum Kind { Down, Flags, Up }

public enum Mode { PushToTalk, Toggle }

public enum Stage { Clipboard, Direct, Typing }

public enum Trigger { Key, Modifiers }

public enum MimeType { ImageJpeg, ImagePng }
