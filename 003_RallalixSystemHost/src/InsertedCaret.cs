/*
 * Puts the caret just before a known tail at the end of a UI Automation text element. For each
 * candidate length from TailUnits, it collapses the document range to its end and moves back by
 * that length. It then checks that the text there equals the tail, and finally collapses to that
 * point and selects it.
 */
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Rallalix.SystemHost;

internal static class InsertedCaret
{
    public static bool Place(AutomationElement element, string tail)
    {
        if (!element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern)) return false;
        var document = ((TextPattern)pattern).DocumentRange;
        foreach (var backward in TailUnits(tail))
        {
            var range = document.Clone();
            range.MoveEndpointByRange(TextPatternRangeEndpoint.Start, range, TextPatternRangeEndpoint.End);
            // Skips the candidate if the move falls short, for example when the document is
            // shorter than the tail.
            if (backward > 0 && range.MoveEndpointByUnit(TextPatternRangeEndpoint.Start,
                    TextUnit.Character, -backward) != -backward) continue;
            // Reading one more character than the tail rejects a range that holds extra text.
            if (range.GetText(tail.Length + 1) != tail) continue;
            range.MoveEndpointByRange(TextPatternRangeEndpoint.End, range, TextPatternRangeEndpoint.Start);
            range.Select();
            return true;
        }
        return false;
    }
    /// <summary>Exact length first, then the length with each CRLF counted
    /// as a single unit.</summary>
    internal static IEnumerable<int> TailUnits(string tail)
    {
        yield return tail.Length;
        // Example: "a\r\nb" has length 4 and splits into 2 parts, so the lengths tried are 4 and
        // then 3.
        var terminal = tail.Split("\r\n", StringSplitOptions.None).Length - 1;
        if (terminal > 0) yield return tail.Length - terminal;
    }
}
