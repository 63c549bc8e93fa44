/*
 * Keeps a thread-safe set of active critical alerts, keyed by trimmed id compared without case.
 * Raise adds or refreshes an alert, Resolve removes it, and SetActive picks between the two by a
 * flag. SnapshotActive returns a sorted copy, newest update first, and ClearAll empties the set
 * and reports how many entries it removed.
 */
using System.Collections.Concurrent;

namespace GarvaTor.Service.Services;

internal sealed record CriticalAlertEntry(
    string Id,
    DateTimeOffset RaisedUtc,
    DateTimeOffset LastUpdatedUtc,
    string Action,
    string Details);

internal sealed class CriticalAlertStore
{
    /// <summary>
    /// Keys ignore case, so " Disk " and "disk" name one alert after trimming.
    /// </summary>
    private readonly ConcurrentDictionary<string, CriticalAlertEntry> _activeAlerts =
        new(StringComparer.OrdinalIgnoreCase);

    public void Raise(string id, string action, string details)
    {
        var key = (id ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // A blank action becomes "Critical Alert", and null details become empty.
        var actionText = string.IsNullOrWhiteSpace(action) ? "Critical Alert" : action.Trim();
        var detailsText = (details ?? string.Empty).Trim();
        var nowUtc = DateTimeOffset.UtcNow;

        // An existing entry keeps its first RaisedUtc and refreshes only the update time, action
        // and details.
        _activeAlerts.AddOrUpdate(
            key,
            _ => new CriticalAlertEntry(
                Id: key,
                RaisedUtc: nowUtc,
                LastUpdatedUtc: nowUtc,
                Action: actionText,
                Details: detailsText),
            (_, existing) => existing with
            {
                LastUpdatedUtc = nowUtc,
                Action = actionText,
                Details = detailsText
            });
    }

    public IReadOnlyList<CriticalAlertEntry> SnapshotActive()
    {
        // Entries with equal update times are ordered by id, so the order is stable.
        return _activeAlerts.Values
            .OrderByDescending(static x => x.LastUpdatedUtc)
            .ThenBy(static x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public void Resolve(string id)
    {
        var key = (id ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        _activeAlerts.TryRemove(key, out _);
    }

    public void SetActive(string id, string action, string details, bool active)
    {
        if (active)
        {
            Raise(id, action, details);
            return;
        }

        Resolve(id);
    }

    public int ClearAll()
    {
        var removed = 0;
        foreach (var key in _activeAlerts.Keys)
        {
            // Only removals that succeed are counted, so entries removed at the same moment by a
            // Resolve call are not counted.
            if (_activeAlerts.TryRemove(key, out _))
            {
                removed++;
            }
        }

        return removed;
    }
}
