/*
 * Reads a field's text through UI Automation and compares it with the text read before a paste to
 * decide whether that paste is confirmed. Read returns null for a missing element, a password
 * field, a field with neither pattern, text over 256 KiB, or one of the listed automation
 * exceptions. Observe returns anonymous status objects for the verification event.
 */
using System.Windows.Automation;

namespace Rallalix.SystemHost;

internal static class PasteVerification
{
    public static string? Read(CapturedTarget target)
    {
        var element = target.Element; if (element is null) return null;
        try
        {
            if (element.Current.IsPassword) return null;
            string? value = null;
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
            {
                var current = ((ValuePattern)pattern).Current;
                value = current.Value;
            }
            else if (element.TryGetCurrentPattern(TextPattern.Pattern, out pattern))
                value = ((TextPattern)pattern).DocumentRange.GetText(256 * 1024 + 1);
            return value?.Length <= 256 * 1024 ? value : null;
        }
        catch (Exception exception) when (exception is ElementNotAvailableException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or InvalidOperationException) { return null; }
    }

    private static int Count(string value, string text)
    {
        // Counts non-overlapping ordinal matches. For example, "aaaa" searched for "aa" gives 2.
        int count = 0, index = 0; while ((index = value.IndexOf(text, index, StringComparison.Ordinal)) >= 0) { count++; index += text.Length; }
        return count;
    }

    public static object? Observe(string id, string text, string? before, CapturedTarget target, TargetRegistry registry, bool readByTarget = false)
    {
        // permissionDenied and integrityLevel both map to permissionDenied. Every other block
        // reason maps to targetChanged.
        var blocked = registry.Blocked(target); if (blocked is not null) return new { id, status = "unobserved", reason = blocked is "permissionDenied"or"integrityLevel" ? "permissionDenied" : "targetChanged" };
        string? after = Read(target);
        if (before is null || after is null || text.Contains("{{TAB}}", StringComparison.Ordinal)) return new { id, status = "unobserved", reason = "fieldUnavailable" };
        if (text.Length == 0 || !after.Contains(text, StringComparison.Ordinal))
        {
            var (status, reason) = FieldCheck.TextMissing(readByTarget);
            return new { id, status, reason };
        }
        // Exact text presence alone is not attribution; accept it only when the
        // readable field changed in a way consistent with this insertion.
        if (after == before || Count(after, text) <= Count(before, text))
            return new { id, status = "unobserved", reason = "fieldUnavailable" };
        // For example, text "hi" with before "hi" and after "hi hi" raises the count from 1 to 2,
        // so the paste is confirmed.
        return new { id, status = "confirmed" };
    }
}
