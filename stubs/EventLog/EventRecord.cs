// Stands in, off Windows, for System.Diagnostics.Eventing.Reader.EventRecord (package
// System.Diagnostics.EventLog): one event read from a channel file (see EventLogQuery.cs), kept as
// its <Event> XML in the Windows event schema.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>
/// One event of a channel file.
/// </summary>
public class EventRecord : IDisposable
{
    private readonly string _xml;

    internal EventRecord(string xml)
    {
        _xml = xml;
    }

    public string ToXml() => _xml;

    public void Dispose()
    {
    }
}
