namespace Rallalix.SystemHost;

/// <summary>
/// How a direct UI Automation insert ended: Unavailable and Unchanged wrote nothing, Success and
/// Wrong wrote a value (the expected one or another), Uncertain may have written part of it.
/// </summary>
internal enum DirectPasteResult { Unavailable, Unchanged, Success, Wrong, Uncertain }
