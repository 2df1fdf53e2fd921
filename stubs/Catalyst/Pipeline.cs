// Stand-in for Catalyst's Pipeline (not served here): a word tokenizer followed by the added steps.
using Mosaik.Core;

namespace Catalyst;

public interface IProcess
{
    void Process(Document document);
}

public sealed class Pipeline
{
    private readonly List<IProcess> steps = [];

    private Pipeline() { }

    public static Pipeline TokenizerFor(Language language) => new();

    public void Add(IProcess step) => steps.Add(step);

    public void ProcessSingle(Document document)
    {
        Tokenize(document);
        foreach (IProcess step in steps) step.Process(document);
    }

    /// <summary>
    /// Words are runs of letters, digits and marks, joined by an inner hyphen or apostrophe; other
    /// non-space characters are one-character tokens; '.', '!', '?' and '…' end a sentence.
    /// </summary>
    private static void Tokenize(Document document)
    {
        string text = document.Value;
        document.Spans.Clear();
        Span sentence = new(document);
        static bool Word(char c) => char.IsLetterOrDigit(c) || char.GetUnicodeCategory(c) is
            System.Globalization.UnicodeCategory.NonSpacingMark or System.Globalization.UnicodeCategory.SpacingCombiningMark;
        for (int i = 0; i < text.Length;)
        {
            if (char.IsWhiteSpace(text[i])) { i++; continue; }
            int begin = i++;
            if (Word(text[begin]))
                while (i < text.Length && (Word(text[i])
                    || text[i] is '-' or '\'' or '’' && i + 1 < text.Length && Word(text[i + 1]))) i++;
            sentence.Items.Add(new(begin, i, text[begin..i]));
            if (text[begin] is '.' or '!' or '?' or '…')
            {
                document.Spans.Add(sentence);
                sentence = new(document);
            }
        }
        if (sentence.Items.Count > 0) document.Spans.Add(sentence);
    }
}
