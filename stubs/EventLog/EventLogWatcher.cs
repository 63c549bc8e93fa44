// Stands in, off Windows, for System.Diagnostics.Eventing.Reader.EventLogWatcher and
// EventRecordWrittenEventArgs (package System.Diagnostics.EventLog): raises EventRecordWritten for
// each event appended to the channel file (see EventLogQuery.cs) after the watcher is enabled.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>
/// Carries one newly written event.
/// </summary>
public sealed class EventRecordWrittenEventArgs : EventArgs
{
    internal EventRecordWrittenEventArgs(EventRecord eventRecord)
    {
        EventRecord = eventRecord;
    }

    public EventRecord? EventRecord { get; }
}

/// <summary>
/// Reads the channel file afresh once a second while enabled. Events whose EventRecordID is above
/// the highest one present when the watcher was enabled are raised in file order, only those the
/// query matches (its "EventID=" list).
/// </summary>
public class EventLogWatcher : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private readonly EventLogQuery _query;
    private readonly object _sync = new();
    private Timer? _timer;
    private long _lastRecordId;

    public EventLogWatcher(EventLogQuery eventQuery)
    {
        _query = eventQuery;
    }

    public event EventHandler<EventRecordWrittenEventArgs>? EventRecordWritten;

    public bool Enabled
    {
        get
        {
            lock (_sync)
            {
                return _timer is not null;
            }
        }
        set
        {
            lock (_sync)
            {
                if (value == (_timer is not null))
                {
                    return;
                }

                if (!value)
                {
                    _timer!.Dispose();
                    _timer = null;
                    return;
                }

                // Events already in the channel are not reported, only those written after this.
                _lastRecordId = _query.ReadChannel().Select(x => x.RecordId ?? 0).DefaultIfEmpty(0).Max();
                _timer = new Timer(_ => Poll(), null, PollInterval, Timeout.InfiniteTimeSpan);
            }
        }
    }

    public void Dispose()
    {
        Enabled = false;
    }

    private void Poll()
    {
        List<EventRecord> fresh;
        lock (_sync)
        {
            if (_timer is null)
            {
                return;
            }

            fresh = _query.ReadChannel().Where(x => (x.RecordId ?? 0) > _lastRecordId).ToList();
            if (fresh.Count > 0)
            {
                _lastRecordId = fresh.Max(x => x.RecordId ?? 0);
            }
        }

        try
        {
            foreach (var record in fresh.Where(_query.Matches))
            {
                EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record));
            }
        }
        finally
        {
            lock (_sync)
            {
                _timer?.Change(PollInterval, Timeout.InfiniteTimeSpan);
            }
        }
    }
}
