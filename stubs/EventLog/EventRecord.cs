// Stands in, off Windows, for System.Diagnostics.Eventing.Reader.EventRecord (package
// System.Diagnostics.EventLog): one event read from a channel file (see EventLogQuery.cs), kept as
// its <Event> XML in the Windows event schema. System/EventID, EventRecordID,
// TimeCreated@SystemTime and Execution@ProcessID give the properties below.
using System.Globalization;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>
/// One event of a channel file.
/// </summary>
public class EventRecord : IDisposable
{
    private readonly XElement _element;

    internal EventRecord(XElement element)
    {
        _element = element;
        var system = Child(element, "System");
        Id = int.TryParse(Child(system, "EventID")?.Value, out var id) ? id : 0;
        RecordId = long.TryParse(Child(system, "EventRecordID")?.Value, out var recordId) ? recordId : null;
        ProcessId = int.TryParse(Child(system, "Execution")?.Attribute("ProcessID")?.Value, out var pid) ? pid : null;
        // Windows reports the creation time in local time.
        TimeCreated = DateTime.TryParse(Child(system, "TimeCreated")?.Attribute("SystemTime")?.Value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var created)
            ? created.ToLocalTime()
            : null;
    }

    public int Id { get; }

    public long? RecordId { get; }

    public int? ProcessId { get; }

    public DateTime? TimeCreated { get; }

    public string ToXml() => _element.ToString(SaveOptions.DisableFormatting);

    /// <summary>
    /// The rendered message, which only an event carrying RenderingInfo/Message has here; Windows
    /// also gives null when the provider has no message for the event.
    /// </summary>
    public string? FormatDescription() => Child(Child(_element, "RenderingInfo"), "Message")?.Value;

    public void Dispose()
    {
    }

    private static XElement? Child(XElement? parent, string localName)
        => parent?.Elements().FirstOrDefault(x => x.Name.LocalName == localName);
}
