// Stands in, off Windows, for System.Diagnostics.Eventing.Reader.EventLogQuery and PathType
// (package System.Diagnostics.EventLog): a query over one event channel. Here a channel is the XML
// file "<channel>.xml", with '/' turned into '-', in the folder named by the environment variable
// GARVATOR_EVENTLOG_DIR; no folder or no file is an empty channel.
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
/// Holds the channel and the XPath text. The stand-in honours the query's "EventID=" list.
/// </summary>
public class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        PathType = pathType;
        Query = query;
    }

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
}
