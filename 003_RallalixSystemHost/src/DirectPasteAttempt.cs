/*
 * Runs a paste operation and sorts its outcome into a DirectPasteResult. The operation gets a
 * callback that it calls once writing begins. If a handled exception occurs after that point the
 * result is Uncertain, and before it the result is Unchanged. Classify compares the text read back
 * with the expected and previous values.
 */
namespace Rallalix.SystemHost;

internal static class DirectPasteAttempt
{
    internal static DirectPasteResult Run(Func<Action, DirectPasteResult> operation, Func<Exception, bool> handled)
    {
        var writing = false;
        try
        {
            return operation(() => writing = true);
        }
        catch (Exception error) when (handled(error))
        {
            return writing ? DirectPasteResult.Uncertain : DirectPasteResult.Unchanged;
        }
    }

    internal static bool Allowed(string frameworkId) => frameworkId is not ("Chrome" or "Gecko");

    internal static bool MayHaveDelivered(DirectPasteResult result) => result is DirectPasteResult.Success or DirectPasteResult.Wrong or DirectPasteResult.Uncertain;

    internal static bool Sent(DirectPasteResult result) => result is DirectPasteResult.Success or DirectPasteResult.Wrong;

    /// <summary>
    /// Example: expected "ab", previous "a": actual "ab" gives Success, "a" gives Unchanged, and
    /// "b" gives Uncertain.
    /// </summary>
    internal static DirectPasteResult Classify(string expected, string previous, string actual) =>
        actual == expected ? DirectPasteResult.Success : actual == previous ? DirectPasteResult.Unchanged : DirectPasteResult.Uncertain;
}
