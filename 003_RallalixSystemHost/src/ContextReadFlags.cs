/*
 * Encodes the five context-read choices as a five-character token and parses it back, so they
 * travel inside the space-separated worker request line.
 */
namespace Rallalix.SystemHost;

/// <summary>Order is sel, cursor, app, input, AX.</summary>
internal readonly record struct ContextReadFlags(
    bool SelectedText, bool CursorPosition, bool Application, bool InputField, bool AxTreeNames)
{
    /// <summary>
    /// SelectedText plus Application gives "s-a--".
    /// </summary>
    public string Format() => $"{(SelectedText ? 's' : '-')}{(CursorPosition ? 'c' : '-')}" +
        $"{(Application ? 'a' : '-')}{(InputField ? 'f' : '-')}{(AxTreeNames ? 't' : '-')}";

    /// <summary>
    /// Any other length or character gives null.
    /// </summary>
    public static ContextReadFlags? Parse(string value) => value.Length == 5 && value[0] is '-' or 's'
        && value[1] is '-' or 'c' && value[2] is '-' or 'a' && value[3] is '-' or 'f'
        && value[4] is '-' or 't'
        ? new(value[0] == 's', value[1] == 'c', value[2] == 'a', value[3] == 'f', value[4] == 't')
        : null;

    public bool Any => SelectedText || CursorPosition || Application || InputField || AxTreeNames;
}
