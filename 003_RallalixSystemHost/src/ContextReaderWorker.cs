/*
 * Acts as the child side of the context reader: it reads request lines from standard input until
 * the stream ends and writes one JSON object line back for each. A request is validated, guarded
 * by a watchdog that ends the process, and answered only when the named window is foreground,
 * still matches its registered identity, and the focused automation element belongs to its
 * process. The requested fields then share a 0.4 s budget, and whatever was collected before it
 * ran out is returned.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Rallalix.SystemHost;

internal static class ContextReaderWorker
{
    public const int ProcessTimeoutExitCode = 70;
    public const int TimeoutMilliseconds = 1_500;

    private const int Start = 0;
    private const int End = 1;
    private const int Character = 0;

    [DllImport("ntdll.dll", EntryPoint = "RtlZeroMemory")]
    private static extern void RtlZeroMemory(nint destination, nuint length);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);

    public static int Run(string[] args)
    {
        // Any argument count other than one exits with code 64 before reading.
        if (args.Length != 1) return 64;
        // Without a UI Automation client (Wine has none) every request is answered unavailable.
        IUIAutomation? automation = null;
        try { automation = NativeUia.Create(); }
        catch (COMException) { }
        StreamWriter output = new(Console.OpenStandardOutput(), new UTF8Encoding(false));
        // Each reply ends with a bare '\n' and is flushed at once so the parent's line read
        // completes.
        while (Console.In.ReadLine() is { } line)
        {
            output.Write(JsonSerializer.Serialize(Answer(automation, line)));
            output.Write('\n');
            output.Flush();
        }
        return 0;
    }

    internal static Dictionary<string, object> Answer(IUIAutomation? automation, string line)
    {
        Dictionary<string, object> unavailable = new() { ["status"] = "unavailable" };
        string[] parts = line.Split(' ');
        // Malformed requests get "unavailable": four or five parts, numeric window and start time,
        // process id above 1, valid flags, and a fifth part only if it is the crash argument.
        if (parts.Length is < 4 or > 5 || !long.TryParse(parts[0], out long window)
            || !int.TryParse(parts[1], out int processId) || processId <= 1
            || !long.TryParse(parts[2], out long startedAt)
            || parts.Length == 5 && parts[4] != ContextReader.CrashArgument
            || ContextReadFlags.Parse(parts[3]) is not { } flags)
            return unavailable;

        using System.Threading.Timer watchdog = new(_ => Environment.Exit(ProcessTimeoutExitCode), null,
            TimeoutMilliseconds, Timeout.Infinite);
        if (parts.Length == 5) RtlZeroMemory(16, 4);
        // The watchdog above exits with code 70 if this answer takes over 1,500 ms; disposing it
        // on return cancels that.
        TargetIdentity identity = new(processId, startedAt, (nint)window);
        if (automation is null || TargetNative.GetForegroundWindow() != identity.Window
            || TargetRegistry.Identity(identity.Window) != identity)
            return unavailable;
        try { return Read(automation, identity, flags); }
        catch (Exception error) when (error is not OutOfMemoryException) { return unavailable; }
    }

    private static Dictionary<string, object> Read(IUIAutomation automation, TargetIdentity identity,
        ContextReadFlags flags)
    {
        IUIAutomationElement? focused = automation.GetFocusedElement();
        // The focused element's process id must equal the requested one.
        if (focused is null || NativeUia.Property<int>(focused, 30002) != identity.ProcessId)
            return new() { ["status"] = "unavailable" };
        // When this boolean property is set the reply is only "protected", with no text read.
        if (NativeUia.Property<bool>(focused, 30019)) return new() { ["status"] = "protected" };

        // Every step checks CanRead against one deadline, so a slow field drops later fields
        // rather than delaying the reply.
        long deadline = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * 0.4);
        bool CanRead() => Stopwatch.GetTimestamp() < deadline;

        // Status stays "empty" unless a field is added; each added field sets "available".
        Dictionary<string, object> answer = new() { ["status"] = "empty" };
        IUIAutomationTextPattern? text = flags.SelectedText || flags.CursorPosition || flags.InputField
            ? NativeUia.Pattern<IUIAutomationTextPattern>(focused, 10014) : null;

        // Selection and cursor text need exactly one selection range.
        if ((flags.SelectedText || flags.CursorPosition) && text?.GetSelection() is { Length: 1 } selections
            && selections.GetElement(0) is { } selection)
        {
            if (flags.SelectedText && CanRead() && selection.GetText(8192) is { Length: > 0 } selected)
            {
                answer["selectedText"] = selected;
                answer["status"] = "available";
            }
            if (flags.CursorPosition && CanRead())
            {
                // A copy of the selection is collapsed to its start, then its start is moved back
                // up to 8,192 characters to cover the text before the caret.
                IUIAutomationTextRange before = selection.Clone();
                before.MoveEndpointByRange(End, selection, Start);
                before.MoveEndpointByUnit(Start, Character, -8192);
                if (CanRead())
                {
                    // Unlike the other fields this one is stored even when empty, still marking
                    // the reply available.
                    answer["beforeCursor"] = before.GetText(8192) ?? "";
                    answer["status"] = "available";
                }
                if (CanRead())
                {
                    IUIAutomationTextRange after = selection.Clone();
                    after.MoveEndpointByRange(Start, selection, End);
                    after.MoveEndpointByUnit(End, Character, 8192);
                    if (CanRead() && after.GetText(8192) is { Length: > 0 } following)
                    {
                        answer["afterCursor"] = following;
                        answer["status"] = "available";
                    }
                }
            }
        }

        // Asking for the application marks the reply available even when no title is read.
        if (flags.Application && CanRead())
        {
            answer["status"] = "available";
            if (CanRead() && automation.ElementFromHandle(identity.Window) is { } windowElement)
                answer["windowTitle"] =
                    ContextClipboard.Bound(NativeUia.Property<string>(windowElement, 30005) ?? "");
        }

        if (flags.InputField && CanRead())
        {
            // The text pattern's document text is preferred; the value pattern is used when that
            // yields null.
            string? fieldText = text?.DocumentRange?.GetText(8192)
                ?? NativeUia.Pattern<IUIAutomationValuePattern>(focused, 10002)?.CurrentValue;
            if (fieldText is { Length: > 0 })
            {
                answer["inputFieldText"] = ContextClipboard.Bound(fieldText);
                answer["status"] = "available";
            }
        }

        if (flags.AxTreeNames && CanRead() && !Chromium(identity.Window)
            && automation.ElementFromHandle(identity.Window) is { } root
            && ContextTreeNames.Read(automation.ControlViewWalker, root, identity.ProcessId, CanRead) is { } names)
        {
            answer["axTreeNames"] = names;
            answer["status"] = "available";
        }
        return answer;
    }

    internal static bool Chromium(nint window)
    {
        StringBuilder name = new(64);
        // A zero return means failure and counts as not Chromium.
        return GetClassName(window, name, name.Capacity) > 0
            && name.ToString().StartsWith("Chrome_WidgetWin_", StringComparison.Ordinal);
    }
}
