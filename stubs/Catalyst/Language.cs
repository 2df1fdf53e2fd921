// Stand-in for Mosaik.Core (not served here): only the language values ContextNames uses.
namespace Mosaik.Core;

public enum Language { Unknown, English, German, French, Spanish }
