/*
 * Inserts text into a captured target's automation element by rewriting its whole value, replacing
 * the selected range and writing the result with SetValue. The work runs inside
 * DirectPasteAttempt.Run with a write-marking callback and a predicate naming automation, COM and
 * access exceptions; Classify then compares intended, old and read-back values.
 */
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Rallalix.SystemHost;

internal static class DirectPaste
{
    public static DirectPasteResult Insert(TargetRegistry registry, CapturedTarget target, string text,
        Func<bool>? beginInjection = null) =>
        registry.Blocked(target) is null && target.Element is { } element
            ? DirectPasteAttempt.Run(markWriting =>
        {
            if (!element.Current.IsEnabled || !DirectPasteAttempt.Allowed(element.Current.FrameworkId) ||
                !element.TryGetCurrentPattern(ValuePattern.Pattern, out object? valuePattern))
                return DirectPasteResult.Unavailable;
            ValuePattern value = (ValuePattern)valuePattern;
            if (value.Current.IsReadOnly) return DirectPasteResult.Unavailable;
            string current = value.Current.Value;
            string next, tail = "";
            // An empty field needs no selection: the value becomes the text.
            if (current.Length == 0) next = text;
            else if (current.Length > 262_144 ||
                     !element.TryGetCurrentPattern(TextPattern.Pattern, out object? textPattern))
                return DirectPasteResult.Unavailable;
            else
            {
                TextPattern textValue = (TextPattern)textPattern;
                TextPatternRange[] selections = textValue.GetSelection();
                // Reading 262,145 characters lets text longer than the value show up as a
                // mismatch.
                if (selections.Length != 1 || textValue.DocumentRange.GetText(262_145) != current)
                    return DirectPasteResult.Unavailable;
                TextPatternRange head = textValue.DocumentRange.Clone();
                head.MoveEndpointByRange(TextPatternRangeEndpoint.End, selections[0], TextPatternRangeEndpoint.Start);
                TextPatternRange rest = textValue.DocumentRange.Clone();
                rest.MoveEndpointByRange(TextPatternRangeEndpoint.Start, selections[0], TextPatternRangeEndpoint.End);
                tail = rest.GetText(262_145);
                // For "abcdef" with "cd" selected and text "X", head is "ab", tail is "ef" and
                // next is "abXef".
                next = head.GetText(262_145) + text + tail;
            }
            // Blocking and the value are checked again just before writing, so a change since the
            // first read gives Unavailable.
            if (registry.Blocked(target) is not null || value.Current.Value != current)
                return DirectPasteResult.Unavailable;
            // A veto from beginInjection writes nothing.
            if (beginInjection != null && !beginInjection()) return DirectPasteResult.Unchanged;
            markWriting();
            value.SetValue(next);
            DirectPasteResult result = DirectPasteAttempt.Classify(next, current, value.Current.Value);
            if (result != DirectPasteResult.Unchanged) PlaceCaret(element, tail);
            return result;
        }, error => error is ElementNotAvailableException or ElementNotEnabledException
                    or UnauthorizedAccessException or COMException or InvalidOperationException)
            : DirectPasteResult.Unavailable;

    private static void PlaceCaret(AutomationElement element, string tail)
    {
        // Caret errors other than out-of-memory are ignored, so the already-written result is
        // still returned.
        try { InsertedCaret.Place(element, tail); }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }
}
