// Stands in, off Windows, for Microsoft.Diagnostics.Tracing.TraceEvent, TraceEventID,
// TraceEventOpcode and ETWTraceEventSource (package Microsoft.Diagnostics.Tracing.TraceEvent): the
// event source of a kernel session (see TraceEventSession.cs). Process() replays the file named by
// the environment variable GARVATOR_ETW_REPLAY, one network event a line
// "<kind> <pid> <source address> <source port> <destination address> <destination port> <size>",
// kind TcpIpSend, TcpIpRecv, UdpIpSend or UdpIpRecv; blank lines and lines starting with '#' are
// skipped. It reads the file from its start, then follows it (tail -f) until StopProcessing; while
// there is no file it raises nothing and waits.
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing;

/// <summary>
/// An event's id within its provider.
/// </summary>
public enum TraceEventID : ushort
{
    Illegal = 0xFFFF,
}

/// <summary>
/// An event's opcode; the kernel network events use 10 (send) and 11 (receive).
/// </summary>
public enum TraceEventOpcode : byte
{
    Info = 0,
}

/// <summary>
/// One decoded event: header fields plus its payload by name.
/// </summary>
public abstract class TraceEvent
{
    public int ProcessID { get; internal init; }

    public TraceEventID ID { get; internal init; }

    public TraceEventOpcode Opcode { get; internal init; }

    public string EventName { get; internal init; } = string.Empty;

    public DateTime TimeStamp { get; internal init; }

    public abstract string[] PayloadNames { get; }

    public abstract object PayloadValue(int index);
}

/// <summary>
/// The event source of a session: raises the kernel parser's events from the replay file.
/// </summary>
public sealed class ETWTraceEventSource : IDisposable
{
    private static readonly TimeSpan FollowInterval = TimeSpan.FromMilliseconds(100);
    private readonly ManualResetEventSlim _stopped = new(false);

    internal ETWTraceEventSource()
    {
    }

    public KernelTraceEventParser Kernel { get; } = new();

    /// <summary>
    /// Keywords the session enabled; network events are raised only with NetworkTCPIP.
    /// </summary>
    internal KernelTraceEventParser.Keywords EnabledKeywords { get; set; }

    /// <summary>
    /// Blocks, raising events on this thread, until StopProcessing is called.
    /// </summary>
    public bool Process()
    {
        var path = Environment.GetEnvironmentVariable("GARVATOR_ETW_REPLAY");
        long offset = 0;
        while (!_stopped.IsSet)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                offset = ReplayFrom(path, offset);
            }

            _stopped.Wait(FollowInterval);
        }

        return true;
    }

    public void StopProcessing() => _stopped.Set();

    public void Dispose() => _stopped.Set();

    /// <summary>
    /// Raises the complete lines written past offset and returns the offset after the last one; a
    /// line still being written is left for the next pass.
    /// </summary>
    private long ReplayFrom(string path, long offset)
    {
        byte[] bytes;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            if (stream.Length <= offset)
            {
                return stream.Length < offset ? 0 : offset;
            }

            stream.Position = offset;
            bytes = new byte[stream.Length - offset];
            stream.ReadExactly(bytes);
        }

        var end = Array.LastIndexOf(bytes, (byte)'\n');
        if (end < 0)
        {
            return offset;
        }

        foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
        {
            if (_stopped.IsSet)
            {
                break;
            }

            if ((EnabledKeywords & KernelTraceEventParser.Keywords.NetworkTCPIP) != 0)
            {
                Raise(line.Trim());
            }
        }

        return offset + end + 1;
    }

    private void Raise(string line)
    {
        var fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length != 7 || fields[0].StartsWith('#')
            || !int.TryParse(fields[1], CultureInfo.InvariantCulture, out var pid)
            || !IPAddress.TryParse(fields[2], out var saddr) || !int.TryParse(fields[3], CultureInfo.InvariantCulture, out var sport)
            || !IPAddress.TryParse(fields[4], out var daddr) || !int.TryParse(fields[5], CultureInfo.InvariantCulture, out var dport)
            || !int.TryParse(fields[6], CultureInfo.InvariantCulture, out var size))
        {
            return;
        }

        var now = DateTime.Now;
        switch (fields[0])
        {
            case "TcpIpSend":
                Kernel.RaiseTcpIpSend(new TcpIpSendTraceData(pid, saddr, sport, daddr, dport, size, now));
                break;
            case "TcpIpRecv":
                Kernel.RaiseTcpIpRecv(new TcpIpTraceData(pid, saddr, sport, daddr, dport, size, now));
                break;
            case "UdpIpSend":
                Kernel.RaiseUdpIpSend(new UdpIpTraceData(pid, saddr, sport, daddr, dport, size, now, send: true));
                break;
            case "UdpIpRecv":
                Kernel.RaiseUdpIpRecv(new UdpIpTraceData(pid, saddr, sport, daddr, dport, size, now, send: false));
                break;
        }
    }
}
