// Stand-in for Catalyst's tagger and entity recognizer models (not served here). Their model files
// are plain UTF-8 text, '#' starting a comment line: the tagger's is a word list ("word TAG" per
// line), the recognizer's a list of cue words per entity type ("Type before|last word ..." per line).
using Mosaik.Core;

namespace Catalyst.Models;

/// <summary>
/// Tags listed words with their tag; a capitalised word is a proper noun (PROPN), except after a
/// determiner (NOUN) or as the first word of a sentence unless another unlisted capitalised word
/// follows it.
/// </summary>
public sealed class AveragePerceptronTagger(Language language, int version) : IProcess
{
    private readonly Dictionary<string, string> words = new(StringComparer.Ordinal);

    public Language Language { get; } = language;
    public int Version { get; } = version;

    public async Task LoadAsync(Stream stream)
    {
        string model = await new StreamReader(stream).ReadToEndAsync();
        foreach (string line in model.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!line.StartsWith('#') && line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var word, var tag]) words[word] = tag;
    }

    public void Process(Document document)
    {
        foreach (Span sentence in document)
        {
            bool first = true;
            for (int i = 0; i < sentence.Items.Count; i++)
            {
                Token token = sentence.Items[i];
                token.Tag = Tag(sentence.Items, i, first);
                if (char.IsLetterOrDigit(token.Value[0])) first = false;
            }
        }
    }

    private string Tag(List<Token> tokens, int i, bool first)
    {
        string value = tokens[i].Value;
        if (words.TryGetValue(value.ToLowerInvariant(), out string? tag)) return tag;
        if (!char.IsLetter(value[0])) return char.IsDigit(value[0]) ? "NUM" : "PUNCT";
        if (!char.IsUpper(value[0])) return "X";
        if (i > 0 && tokens[i - 1].Tag == "DET") return "NOUN";
        if (!first) return "PROPN";
        return i + 1 < tokens.Count && char.IsUpper(tokens[i + 1].Value[0])
            && !words.ContainsKey(tokens[i + 1].Value.ToLowerInvariant()) ? "PROPN" : "X";
    }
}

/// <summary>
/// Each run of proper nouns is an entity: of the first type whose cue word comes just before it
/// ("before") or is its last word ("last"), else of the first requested type. Types not requested
/// are not marked.
/// </summary>
public sealed class AveragePerceptronEntityRecognizer(Language language, int version, string tag,
    string[] entityTypes) : IProcess
{
    private readonly List<(string Type, bool Before, HashSet<string> Words)> cues = [];

    public Language Language { get; } = language;
    public int Version { get; } = version;
    public string Tag { get; } = tag;

    public async Task LoadAsync(Stream stream)
    {
        string model = await new StreamReader(stream).ReadToEndAsync();
        foreach (string line in model.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!line.StartsWith('#') && line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var type, var place, .. var list])
                cues.Add((type, place == "before", new(list, StringComparer.Ordinal)));
    }

    public void Process(Document document)
    {
        foreach (Span sentence in document)
        {
            List<Token> tokens = sentence.Items;
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Tag != "PROPN") continue;
                int last = i;
                while (last + 1 < tokens.Count && tokens[last + 1].Tag == "PROPN") last++;
                string? previous = i > 0 ? tokens[i - 1].Value.ToLowerInvariant() : null;
                string type = cues.FirstOrDefault(cue => cue.Before
                    ? previous is not null && cue.Words.Contains(previous)
                    : cue.Words.Contains(tokens[last].Value)).Type ?? entityTypes[0];
                if (entityTypes.Contains(type))
                    for (int j = i; j <= last; j++) tokens[j].EntityType = type;
                i = last;
            }
        }
    }
}
