// Stands in, off Windows, for Microsoft.Diagnostics.Tracing.Parsers.KernelTraceEventParser
// (package Microsoft.Diagnostics.Tracing.TraceEvent): the kernel keywords and the four IPv4
// network events the service subscribes to, raised by the session's source (see TraceEvent.cs).
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing.Parsers;

/// <summary>
/// Kernel provider events by name.
/// </summary>
public sealed class KernelTraceEventParser
{
    /// <summary>
    /// Kernel event groups a session can enable.
    /// </summary>
    [Flags]
    public enum Keywords : long
    {
        None = 0,
        NetworkTCPIP = 0x10000,
    }

    public event Action<TcpIpSendTraceData>? TcpIpSend;

    public event Action<TcpIpTraceData>? TcpIpRecv;

    public event Action<UdpIpTraceData>? UdpIpSend;

    public event Action<UdpIpTraceData>? UdpIpRecv;

    internal void RaiseTcpIpSend(TcpIpSendTraceData data) => TcpIpSend?.Invoke(data);

    internal void RaiseTcpIpRecv(TcpIpTraceData data) => TcpIpRecv?.Invoke(data);

    internal void RaiseUdpIpSend(UdpIpTraceData data) => UdpIpSend?.Invoke(data);

    internal void RaiseUdpIpRecv(UdpIpTraceData data) => UdpIpRecv?.Invoke(data);
}
