// Stand-in for Catalyst's document model (not served here): a text split into sentences (spans) of
// word tokens, each with the tag and entity type the pipeline's steps set.
using System.Collections;
using Mosaik.Core;

namespace Catalyst;

public sealed class Token(int begin, int end, string value)
{
    public int Begin { get; } = begin;
    public int End { get; } = end;
    public string Value { get; } = value;
    public string Tag { get; set; } = "";
    public string? EntityType { get; set; }
}

/// <summary>An entity: consecutive tokens of one type; Value is the text they cover.</summary>
public sealed class Tokens(string value, string entityType)
{
    public string Value { get; } = value;
    public string EntityType { get; } = entityType;
}

public sealed class Span(Document document)
{
    public List<Token> Items { get; } = [];

    public IEnumerable<Tokens> GetEntities()
    {
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].EntityType is not { } type) continue;
            int last = i;
            while (last + 1 < Items.Count && Items[last + 1].EntityType == type) last++;
            yield return new(document.Value[Items[i].Begin..Items[last].End], type);
            i = last;
        }
    }
}

public sealed class Document(string text, Language language) : IEnumerable<Span>
{
    public string Value { get; } = text;
    public Language Language { get; } = language;
    public List<Span> Spans { get; } = [];

    public IEnumerator<Span> GetEnumerator() => Spans.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
