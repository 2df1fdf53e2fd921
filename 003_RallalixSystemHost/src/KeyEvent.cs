using Rallalix.Contract;

namespace Rallalix.SystemHost;

/// <summary>
/// One keyboard event as the hook saw it: the virtual key 0-255, the modifier mask after the event
/// and whether the hook swallowed it. Timestamp is MainClock time in nanoseconds.
/// </summary>
internal readonly record struct KeyEvent(
    ulong Sequence,
    Kind Kind,
    int KeyCode,
    int Modifiers,
    bool Repeat,
    bool Swallowed,
    ulong Timestamp);
