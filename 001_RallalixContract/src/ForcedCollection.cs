namespace Rallalix.Contract;

using System;

/// <summary>
/// The test-mode garbage collection that both helpers offer.
/// </summary>
public static class ForcedCollection
{
    /// <summary>
    /// Null when test mode is off. Otherwise forces a full, blocking, compacting collection, lets
    /// pending finalizers run, and returns the bytes left in generation 2 after it.
    /// </summary>
    public static long? Collect(bool testMode)
    {
        if (!testMode) return null;
        GC.Collect(2, GCCollectionMode.Forced, true, true);
        GC.WaitForPendingFinalizers();
        GC.Collect(2, GCCollectionMode.Forced, true, true);
        return GC.GetGCMemoryInfo(GCKind.FullBlocking).GenerationInfo[2].SizeAfterBytes;
    }
}
