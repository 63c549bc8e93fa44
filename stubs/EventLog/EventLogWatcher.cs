// Stands in, off Windows, for System.Diagnostics.Eventing.Reader.EventLogWatcher and
// EventRecordWrittenEventArgs (package System.Diagnostics.EventLog): raises EventRecordWritten for
// each event appended to the channel file (see EventLogQuery.cs) after the watcher is enabled.
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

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
/// the highest one present when the watcher was enabled are raised in file order, only those whose
/// EventID is in the query's "EventID=" list when it has one.
/// </summary>
public class EventLogWatcher : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private readonly EventLogQuery _query;
    private readonly HashSet<int> _eventIds;
    private readonly object _sync = new();
    private Timer? _timer;
    private long _lastRecordId;

    public EventLogWatcher(EventLogQuery eventQuery)
    {
        _query = eventQuery;
        _eventIds = Regex.Matches(eventQuery.Query ?? string.Empty, @"EventID\s*=\s*(\d+)")
            .Select(m => int.Parse(m.Groups[1].Value))
            .ToHashSet();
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
                _lastRecordId = ReadEvents().Select(x => x.RecordId).DefaultIfEmpty(0).Max();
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
        List<(long RecordId, int EventId, string Xml)> fresh;
        lock (_sync)
        {
            if (_timer is null)
            {
                return;
            }

            fresh = ReadEvents().Where(x => x.RecordId > _lastRecordId).ToList();
            if (fresh.Count > 0)
            {
                _lastRecordId = fresh.Max(x => x.RecordId);
            }
        }

        try
        {
            foreach (var item in fresh.Where(x => _eventIds.Count == 0 || _eventIds.Contains(x.EventId)))
            {
                EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(new EventRecord(item.Xml)));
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

    /// <summary>
    /// Every &lt;Event&gt; element of the channel file, with or without an enclosing root element.
    /// A missing file is an empty channel; in a file caught half written, the events before the
    /// break are read and the rest on a later poll.
    /// </summary>
    private List<(long RecordId, int EventId, string Xml)> ReadEvents()
    {
        var result = new List<(long, int, string)>();
        var path = _query.ResolveChannelFile();
        if (path is null || !File.Exists(path))
        {
            return result;
        }

        try
        {
            using var reader = XmlReader.Create(path, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
            while (reader.Read())
            {
                while (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Event")
                {
                    var element = (XElement)XNode.ReadFrom(reader);
                    var system = element.Elements().FirstOrDefault(x => x.Name.LocalName == "System");
                    long.TryParse(system?.Elements().FirstOrDefault(x => x.Name.LocalName == "EventRecordID")?.Value, out var recordId);
                    int.TryParse(system?.Elements().FirstOrDefault(x => x.Name.LocalName == "EventID")?.Value, out var eventId);
                    result.Add((recordId, eventId, element.ToString(SaveOptions.DisableFormatting)));
                }
            }
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
        {
        }

        return result;
    }
}
