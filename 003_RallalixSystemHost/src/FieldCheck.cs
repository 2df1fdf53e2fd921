/*
 * Builds the missing-text failure pair, with the result depending on readByTarget.
 */
namespace Rallalix.SystemHost;

internal static class FieldCheck
{
    public static (string Result, string FailureReason) TextMissing(bool readByTarget) =>
        (readByTarget ? "unobserved" : "mismatch", "textMissing");
}
