namespace GarvaTor.Service.Services;

/// <summary>
/// Manages content filtering using Unbound for domain-level blocking.
/// </summary>
public sealed partial class ContentFilterManager
{
    private readonly partial record struct ContentFilterTransitionSnapshot;

    private sealed class FeedCacheDocument
    {
        /// <summary>
        /// Category keys match case-insensitively, so feed entries differing only in letter case
        /// share one cache slot.
        /// </summary>
        public Dictionary<string, FeedCacheEntry> Categories { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
