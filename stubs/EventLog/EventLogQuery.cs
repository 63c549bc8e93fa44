// Stands in, off Windows, for System.Diagnostics.Eventing.Reader.EventLogQuery and PathType
// (package System.Diagnostics.EventLog): a query over one event channel. Here a channel is the XML
// file "<channel>.xml", with '/' turned into '-', in the folder named by the environment variable
// GARVATOR_EVENTLOG_DIR; no folder or no file is an empty channel. The file holds <Event> elements
// in the Windows event schema, one after another (as `wevtutil qe <channel> /f:xml` prints them);
// an enclosing root element such as <Events> is allowed.
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>
/// Whether a query path names a channel or a log file.
/// </summary>
public enum PathType
{
    LogName = 1,
    FilePath = 2,
}

/// <summary>
/// Holds the channel and the XPath text. The stand-in honours the parts of the XPath the service
/// writes: the "EventID=" list, "EventRecordID&gt;N" and "timediff(@SystemTime) &lt;= ms".
/// </summary>
public class EventLogQuery
{
    private readonly HashSet<int> _eventIds;
    private readonly long? _afterRecordId;
    private readonly long? _maxAgeMs;

    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        PathType = pathType;
        Query = query;
        _eventIds = Regex.Matches(query ?? string.Empty, @"EventID\s*=\s*(\d+)")
            .Select(m => int.Parse(m.Groups[1].Value))
            .ToHashSet();
        var after = Regex.Match(query ?? string.Empty, @"EventRecordID\s*>\s*(\d+)");
        _afterRecordId = after.Success ? long.Parse(after.Groups[1].Value) : null;
        var age = Regex.Match(query ?? string.Empty, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
        _maxAgeMs = age.Success ? long.Parse(age.Groups[1].Value) : null;
    }

    /// <summary>
    /// Newest event first when true, as the Windows reader does.
    /// </summary>
    public bool ReverseDirection { get; set; }

    /// <summary>
    /// Kept for the caller; the stand-in's query never fails part-way.
    /// </summary>
    public bool TolerateQueryErrors { get; set; }

    internal string Path { get; }

    internal PathType PathType { get; }

    internal string Query { get; }

    /// <summary>
    /// The file that holds the channel's events, or null when GARVATOR_EVENTLOG_DIR is not set.
    /// </summary>
    internal string? ResolveChannelFile()
    {
        if (PathType == PathType.FilePath)
        {
            return Path;
        }

        var dir = Environment.GetEnvironmentVariable("GARVATOR_EVENTLOG_DIR");
        return string.IsNullOrWhiteSpace(dir) ? null : System.IO.Path.Combine(dir, Path.Replace('/', '-') + ".xml");
    }

    /// <summary>
    /// Whether the event passes the query's id list, record-id bound and age bound.
    /// </summary>
    internal bool Matches(EventRecord record)
    {
        return (_eventIds.Count == 0 || _eventIds.Contains(record.Id))
            && (_afterRecordId is null || (record.RecordId ?? 0) > _afterRecordId)
            && (_maxAgeMs is null || (record.TimeCreated is { } created
                && (DateTime.UtcNow - created.ToUniversalTime()).TotalMilliseconds <= _maxAgeMs));
    }

    /// <summary>
    /// Every &lt;Event&gt; element of the channel file in file order, read afresh on each call. A
    /// missing file is an empty channel; in a file caught half written, the events before the break
    /// are read and the rest on a later call.
    /// </summary>
    internal List<EventRecord> ReadChannel()
    {
        var result = new List<EventRecord>();
        var path = ResolveChannelFile();
        if (path is null || !File.Exists(path))
        {
            return result;
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
            while (reader.Read())
            {
                while (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Event")
                {
                    result.Add(new EventRecord((XElement)XNode.ReadFrom(reader)));
                }
            }
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
        {
        }

        return result;
    }
}
