// Stands in, off Windows, for Microsoft.Diagnostics.Tracing.Session.TraceEventSession and
// TraceEventSessionOptions (package Microsoft.Diagnostics.Tracing.TraceEvent): a real-time kernel
// session whose Source replays GARVATOR_ETW_REPLAY (see TraceEvent.cs).
using Microsoft.Diagnostics.Tracing.Parsers;

namespace Microsoft.Diagnostics.Tracing.Session;

/// <summary>
/// How a session is opened.
/// </summary>
[Flags]
public enum TraceEventSessionOptions
{
    Create = 1,
    Attach = 2,
}

/// <summary>
/// A named session; disposing it stops its source when StopOnDispose is set.
/// </summary>
public sealed class TraceEventSession : IDisposable
{
    public TraceEventSession(string sessionName, TraceEventSessionOptions options = TraceEventSessionOptions.Create)
    {
        SessionName = sessionName;
    }

    public string SessionName { get; }

    public bool StopOnDispose { get; set; }

    public ETWTraceEventSource Source { get; } = new();

    /// <summary>
    /// Turns on the kernel events of the given keywords; true as the session had none before.
    /// </summary>
    public bool EnableKernelProvider(KernelTraceEventParser.Keywords flags, KernelTraceEventParser.Keywords stackCapture = KernelTraceEventParser.Keywords.None)
    {
        var wasEnabled = Source.EnabledKeywords != KernelTraceEventParser.Keywords.None;
        Source.EnabledKeywords |= flags;
        return !wasEnabled;
    }

    public void Dispose()
    {
        if (StopOnDispose)
        {
            Source.StopProcessing();
        }
    }
}
