using System.Text.Json;

namespace Rallalix.SystemHost.Tests;

// Names extraction runs here through the host's own Handle. The browser and screen reads need UI
// Automation or WinRT: only the browser replies without a captured target are followed here (the
// screen handlers' code loads UI Automation's types, which Linux lacks).
public class ContextNamesTests
{
    private static string[] Names(JsonElement frame) => frame.GetProperty("payload").GetProperty("names")
        .EnumerateArray().Select(name => name.GetString()!).ToArray();

    /// <summary>
    /// Serializing gives a JSON array with the texts' quotes and non-ASCII letters escaped, ready
    /// to splice into the hand-built frame.
    /// </summary>
    private static string Texts(params string[] texts) => JsonSerializer.Serialize(texts);

    /// <summary>
    /// For "xx" the same English text yields no names and the payload's empty flag is true; a known
    /// language sets it false.
    /// </summary>
    [Theory]
    [InlineData("en", "Yesterday Ada Lovelace wrote to Charles Babbage.", "Ada Lovelace")]
    [InlineData("de", "Gestern traf Angela Merkel den Präsidenten in Berlin.", "Angela Merkel")]
    [InlineData("xx", "Yesterday Ada Lovelace wrote to Charles Babbage.", null)]
    public void ExtractContextNamesAnswersTheNamesOfTheText(string language, string text, string? name)
    {
        var host = new HostSession();
        host.Send("ExtractContextNames", $"{{\"sessionId\":\"s\",\"texts\":{Texts(text)},\"language\":\"{language}\"}}", "n");
        var frame = host.Next("ContextNamesExtracted");
        Assert.Equal("n", frame.GetProperty("requestId").GetString());
        Assert.Equal(name is null, frame.GetProperty("payload").GetProperty("empty").GetBoolean());
        if (name is null) Assert.Empty(Names(frame));
        else Assert.Contains(name, Names(frame));
        host.Close();
    }

    [Fact]
    public void CancelContextNamesDropsTheRunningExtraction()
    {
        var host = new HostSession();
        // 15000 copies keep the extraction busy long enough for the cancel to land; the reply that
        // still comes carries no names.
        var texts = Texts(Enumerable.Repeat("Ada Lovelace wrote to Charles Babbage in London.", 15000).ToArray());
        host.Send("ExtractContextNames", $"{{\"sessionId\":\"s\",\"texts\":{texts},\"language\":\"en\"}}", "n");
        host.Send("CancelContextNames", "{\"sessionId\":\"s\"}", "c");
        Assert.Empty(Names(host.Next("ContextNamesExtracted")));
        // The Ack may come before the result (then skipped by Next) or after it: a second cancel
        // makes sure one is read.
        host.Send("CancelContextNames", "{\"sessionId\":\"s\"}", "c2");
        Assert.Contains(host.Next("Ack").GetProperty("requestId").GetString(), new[] { "c", "c2" });
        host.Close();
    }

    [Fact]
    public async Task NamesSkipOneLetterPartsStopAt256AndAreOrdinallySorted()
    {
        // 300 distinct three-digit names plus "Émile B Zola" exceed the 256 cap.
        var many = string.Join(" and ", Enumerable.Range(0, 300).Select(i => $"Kim{i:D3}"));
        var names = await new ContextNames().Extract(["Yes, Émile B Zola met " + many + "."], "en", () => false);
        Assert.NotNull(names);
        Assert.Equal(256, names.Length);
        // Ordinally "É" (U+00C9) sorts after every "Kim" name, so this name stays only if the cap
        // takes the first 256 in text order and sorts afterwards.
        Assert.Contains("Émile B Zola", names);
        // The lone "B" is one letter and is not kept on its own, though it stays inside the longer
        // name.
        Assert.DoesNotContain("B", names);
        Assert.Equal(names.Order(StringComparer.Ordinal), names);
    }

    [Theory]
    [InlineData("CaptureBrowserURL", "BrowserURLCaptured")]
    [InlineData("CaptureBrowserContent", "BrowserContentCaptured")]
    public void ACaptureForAnUnknownHandleIsUnavailable(string command, string reply)
    {
        var host = new HostSession();
        host.Send(command, "{\"sessionId\":\"s\",\"targetHandle\":\"h\",\"browserConsent\":[\"chrome.exe\"]}", "b");
        var payload = host.Next(reply).GetProperty("payload");
        Assert.Equal("s", payload.GetProperty("sessionId").GetString());
        Assert.Equal("unavailable", payload.GetProperty("value").GetProperty("status").GetString());
        host.Close();
    }

    /// <summary>
    /// The element answers property 30002 with the process id, 30005 with the name, the property
    /// equal to flag with true and any other with false; it never has a pattern.
    /// </summary>
    private sealed class Element(string name, int processId = 5, int flag = 0, params Element[] children) : IUIAutomationElement
    {
        public readonly Element[] Children = children;
        public Element? Next;
        public object? GetCurrentPropertyValue(int property) =>
            property == 30002 ? processId : property == 30005 ? name : property == flag;
        public object? GetCurrentPattern(int pattern) => null;
        public void SetFocus() { }
        public void GetRuntimeId() { }
        public void FindFirst() { }
        public void FindAll() { }
        public void FindFirstBuildCache() { }
        public void FindAllBuildCache() { }
        public void BuildUpdatedCache() { }
        public void GetCurrentPropertyValueEx() { }
        public void GetCachedPropertyValue() { }
        public void GetCachedPropertyValueEx() { }
        public void GetCurrentPatternAs() { }
        public void GetCachedPatternAs() { }
    }

    private sealed class Walker : IUIAutomationTreeWalker
    {
        public IUIAutomationElement? GetFirstChildElement(IUIAutomationElement element)
        {
            var children = ((Element)element).Children;
            // Siblings are linked only when a parent's first child is asked for, so the read must
            // walk down before it walks across.
            for (int i = 1; i < children.Length; i++) children[i - 1].Next = children[i];
            return children.FirstOrDefault();
        }
        public IUIAutomationElement? GetNextSiblingElement(IUIAutomationElement element) => ((Element)element).Next;
        public void GetParentElement() { }
        public void GetLastChildElement() { }
    }

    [Fact]
    public void TreeNamesKeepTheTargetsVisibleNamesOfTwoOrMoreCharactersNotAllDigits()
    {
        // "7" is all digits, "X" one letter, " OK " is trimmed, "123" drops while its sibling
        // "Save" stays, "Other" has another process id, the two flagged elements drop and the
        // repeated "Editor" appears once. Kept names follow depth-first order, joined by "\n".
        var root = new Element("Editor", children: [
            new("7"), new("X"), new(" OK ", children: [new("123"), new("Save")]), new("Other", processId: 6),
            new("Secret", flag: 30019), new("Hidden", flag: 30022), new("Editor")]);
        Assert.Equal("Editor\nOK\nSave", ContextTreeNames.Read(new Walker(), root, 5, () => true));
        // A tree with nothing to keep gives null, not an empty string.
        Assert.Null(ContextTreeNames.Read(new Walker(), new Element("1"), 5, () => true));
    }
}
