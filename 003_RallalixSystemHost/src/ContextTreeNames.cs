/*
 * Collects distinct accessible names from a breadth-first walk of the window's automation tree,
 * returning them sorted and newline-joined, or null when none qualify.
 */
namespace Rallalix.SystemHost;

internal static class ContextTreeNames
{
    internal static string? Read(IUIAutomationTreeWalker walker, IUIAutomationElement root, int processId,
        Func<bool> canRead)
    {
        Queue<(IUIAutomationElement Element, int Depth)> pending = new();
        pending.Enqueue((root, 0));
        SortedSet<string> names = new(StringComparer.Ordinal);
        // At most 200 dequeued elements, skipped ones included, and only while the caller's budget
        // lasts.
        for (int visited = 0; pending.Count > 0 && visited < 200 && canRead(); visited++)
        {
            (IUIAutomationElement element, int depth) = pending.Dequeue();
            // Elements of other processes or with either boolean property set are skipped along
            // with their subtrees.
            if (!canRead() || NativeUia.Property<int>(element, 30002) != processId
                || NativeUia.Property<bool>(element, 30019) || NativeUia.Property<bool>(element, 30022)) continue;
            if (!canRead()) break;
            string name = (NativeUia.Property<string>(element, 30005) ?? "").Trim();
            // Needs two or more text elements and not all digits: "OK" stays, "42" and "7" do not.
            if (System.Globalization.StringInfo.ParseCombiningCharacters(name).Length > 1
                && !name.All(char.IsNumber)) names.Add(ContextClipboard.Bound(name));
            // Only depths 0 to 2 enqueue children, at most 20 each.
            if (depth >= 3 || !canRead()) continue;
            IUIAutomationElement? child = walker.GetFirstChildElement(element);
            for (int siblings = 0; child is not null && siblings < 20 && canRead();
                 child = walker.GetNextSiblingElement(child), siblings++)
            {
                pending.Enqueue((child, depth + 1));
                if (!canRead()) break;
            }
        }
        return names.Count == 0 ? null : ContextClipboard.Bound(string.Join("\n", names));
    }
}
