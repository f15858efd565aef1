namespace Scribe.Common.Windows.Utilities;

/// <summary>
/// Bounds the cost of reading a Microsoft Office title bar: recently
/// resolved Office window assets are reused instead of being re-read on every
/// mouse-move, per-MUT property read hits back off instead of being re-read at a
/// fixed cadence forever, and assets for Office windows that have closed are
/// evicted instead of accumulating for the life of the process. Per-process
/// bookkeeping container owned by the single-threaded
/// <c>WindowsApplicationUnderTest</c> message queue - not a process-wide static,
/// and not separately synchronized.
/// </summary>
internal class OfficeAssetCache
{
    /// <summary>Assets retained for recently resolved Office windows.</summary>
    internal const int Capacity = 8;

    internal static readonly TimeSpan InitialBackoff = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    /// <summary>Regular cadence for refreshing an already-resolved asset.</summary>
    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(500);

    private readonly Dictionary<nint, (int failures, DateTimeOffset notBefore)> backoffs = new();
    private readonly List<(nint Window, string Title, Dictionary<string, string> Asset, DateTimeOffset LastResolved)> entries = [];
    private readonly TimeProvider timeProvider;

    internal OfficeAssetCache(TimeProvider timeProvider)
    {
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// Stores a freshly resolved asset, most recently used first, evicting the
    /// least recently used entries once the cache is full.
    /// </summary>
    internal void Add(nint window, string title, Dictionary<string, string> asset)
    {
        // A successful resolve clears any backoff, so the next failure starts again at the initial
        // one-second wait.
        this.backoffs.Remove(window);
        // At most one entry per window; a title change replaces the old entry rather than adding a
        // second one.
        this.entries.RemoveAll(e => e.Window == window);
        this.entries.Insert(0, (window, title, asset, this.timeProvider.GetUtcNow()));

        if (this.entries.Count > Capacity)
        {
            // Entries are ordered most recent first, so trimming the tail drops the least recently
            // used; with Capacity 8, a ninth add removes one.
            this.entries.RemoveRange(Capacity, this.entries.Count - Capacity);
        }
    }

    /// <summary>
    /// Returns the cached asset for the given window and title, refreshing its
    /// recency, or null if none is cached.
    /// </summary>
    internal Dictionary<string, string>? Get(nint window, string title)
    {
        var index = this.entries.FindIndex(e => e.Window == window && e.Title == title);
        if (index < 0)
        {
            return null;
        }

        var entry = this.entries[index];
        this.entries.RemoveAt(index);
        this.entries.Insert(0, entry);
        return entry.Asset;
    }

    /// <summary>
    /// Whether a read is due for this window and title: not backed off, and
    /// either no cache entry exists at all or it is older than the regular
    /// refresh interval.
    /// </summary>
    internal bool IsReadDue(nint window, string title)
    {
        var now = this.timeProvider.GetUtcNow();
        // A pending backoff wins over everything else, even when no cache entry exists for the
        // window.
        if (this.backoffs.TryGetValue(window, out var backoff) && now < backoff.notBefore)
        {
            return false;
        }

        var index = this.entries.FindIndex(e => e.Window == window && e.Title == title);
        // Lookup matches on title as well, so a window whose title changed counts as uncached and
        // is read at once.
        return index < 0 || now - this.entries[index].LastResolved >= RefreshInterval;
    }

    /// <summary>
    /// A busy or cancelled read defers the next read by the regular cadence,
    /// without counting as a failure.
    /// </summary>
    internal void RecordBusy(nint window)
    {
        var failures = this.backoffs.TryGetValue(window, out var backoff) ? backoff.failures : 0;
        // Keeps the existing failure count, so a busy read neither resets nor extends the
        // exponential backoff; the next real failure continues from where it left off.
        this.backoffs[window] = (failures, this.timeProvider.GetUtcNow() + RefreshInterval);
    }

    /// <summary>
    /// Records a read failure, exponentially backing off further reads (bounded
    /// by <see cref="MaxBackoff"/>) so an open platform-blocking dialog owned by
    /// the same window does not cause a per-MUT property read every mouse-move
    /// or polling tick for the entire time it stays open.
    /// </summary>
    internal void RecordFailure(nint window)
    {
        var failures = this.backoffs.TryGetValue(window, out var backoff) ? backoff.failures + 1 : 1;
        // The shift is capped at 16 so the tick value cannot overflow before the Min clamps it;
        // waits run 1s, 2s, 4s, 8s, 16s, then stay at 30s from the sixth consecutive failure on.
        var wait = TimeSpan.FromTicks(Math.Min(InitialBackoff.Ticks << Math.Min(failures - 1, 16), MaxBackoff.Ticks));
        this.backoffs[window] = (failures, this.timeProvider.GetUtcNow() + wait);
    }

    /// <summary>
    /// Drops every entry and backoff whose window <paramref name="isWindow"/>
    /// no longer reports as an existing window handle, bounding the cache's
    /// lifetime to the application's instead of accumulating one entry per
    /// Office window ever opened.
    /// </summary>
    internal void RemoveClosedWindows(Func<nint, bool> isWindow)
    {
        this.entries.RemoveAll(e => !isWindow(e.Window));

        // The keys are copied with ToList first because removing from a dictionary while
        // enumerating its keys throws.
        foreach (var window in this.backoffs.Keys.Where(w => !isWindow(w)).ToList())
        {
            this.backoffs.Remove(window);
        }
    }
}
