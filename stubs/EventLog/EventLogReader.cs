// Stands in, off Windows, for System.Diagnostics.Eventing.Reader.EventLogReader (package
// System.Diagnostics.EventLog): reads the events of a channel file (see EventLogQuery.cs) that
// match the query, in file order or, with ReverseDirection, newest first.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>
/// Reads the channel file when the first event is asked for, so each new reader sees the events
/// appended since the last one.
/// </summary>
public class EventLogReader : IDisposable
{
    private readonly EventLogQuery _query;
    private Queue<EventRecord>? _pending;

    public EventLogReader(EventLogQuery eventQuery)
    {
        _query = eventQuery;
    }

    /// <summary>
    /// The next matching event, or null once none is left.
    /// </summary>
    public EventRecord? ReadEvent()
    {
        if (_pending is null)
        {
            var events = _query.ReadChannel().Where(_query.Matches);
            _pending = new Queue<EventRecord>(_query.ReverseDirection ? events.Reverse() : events);
        }

        return _pending.TryDequeue(out var record) ? record : null;
    }

    public void Dispose()
    {
    }
}
