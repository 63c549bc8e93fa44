// Stands in, off Windows, for Microsoft.Diagnostics.Tracing.Parsers.Kernel.TcpIpSendTraceData,
// TcpIpTraceData and UdpIpTraceData (package Microsoft.Diagnostics.Tracing.TraceEvent): one IPv4
// TCP or UDP send or receive, built from a replay line (see TraceEvent.cs). ID carries the
// Microsoft-Windows-Kernel-Network event id of the kind (TCP 10/11, UDP 42/43, send/receive).
using System.Net;

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel;

/// <summary>
/// The fields the three network events share.
/// </summary>
public abstract class IpTraceData : TraceEvent
{
    private static readonly string[] Names = ["PID", "size", "daddr", "saddr", "dport", "sport"];

    private protected IpTraceData(int pid, IPAddress source, int sourcePort, IPAddress destination, int destinationPort, int bytes, DateTime timeStamp, int id, bool send, string task)
    {
        ProcessID = pid;
        saddr = source;
        sport = sourcePort;
        daddr = destination;
        dport = destinationPort;
        size = bytes;
        TimeStamp = timeStamp;
        ID = (TraceEventID)id;
        Opcode = (TraceEventOpcode)(send ? 10 : 11);
        EventName = task + (send ? "/Send" : "/Recv");
    }

    public IPAddress saddr { get; }

    public int sport { get; }

    public IPAddress daddr { get; }

    public int dport { get; }

    public int size { get; }

    public override string[] PayloadNames => Names;

    public override object PayloadValue(int index) => index switch
    {
        0 => ProcessID,
        1 => size,
        2 => daddr,
        3 => saddr,
        4 => dport,
        5 => sport,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };
}

/// <summary>
/// A TCP send.
/// </summary>
public sealed class TcpIpSendTraceData : IpTraceData
{
    internal TcpIpSendTraceData(int pid, IPAddress source, int sourcePort, IPAddress destination, int destinationPort, int bytes, DateTime timeStamp)
        : base(pid, source, sourcePort, destination, destinationPort, bytes, timeStamp, 10, send: true, "TcpIp")
    {
    }
}

/// <summary>
/// A TCP receive.
/// </summary>
public sealed class TcpIpTraceData : IpTraceData
{
    internal TcpIpTraceData(int pid, IPAddress source, int sourcePort, IPAddress destination, int destinationPort, int bytes, DateTime timeStamp)
        : base(pid, source, sourcePort, destination, destinationPort, bytes, timeStamp, 11, send: false, "TcpIp")
    {
    }
}

/// <summary>
/// A UDP send or receive.
/// </summary>
public sealed class UdpIpTraceData : IpTraceData
{
    internal UdpIpTraceData(int pid, IPAddress source, int sourcePort, IPAddress destination, int destinationPort, int bytes, DateTime timeStamp, bool send)
        : base(pid, source, sourcePort, destination, destinationPort, bytes, timeStamp, send ? 42 : 43, send, "UdpIp")
    {
    }
}
