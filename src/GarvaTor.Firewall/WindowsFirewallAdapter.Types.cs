using System.Runtime.InteropServices;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter
{
    /// <summary>
    /// A rule request after TryParseRuleRequest: every field validated and normalised, scopes and
    /// ports as "*" or a canonical list, ProfileToken as P1, P2 or P3.
    /// </summary>
    internal sealed partial record ParsedRuleRequest(
        ParsedIdentity Identity,
        RuleAction Action,
        RuleDirection Direction,
        RuleProtocol Protocol,
        string LocalScopeNormalized,
        string RemoteScopeNormalized,
        string LocalPortsNormalized,
        string RemotePortsNormalized,
        string ProfileToken);

    /// <summary>
    /// The application a rule is bound to: a program path (normalised for comparison), a service
    /// name, the System process, or any application.
    /// </summary>
    internal sealed record ParsedIdentity(IdentityKind Kind, string Value);

    internal enum IdentityKind
    {
        Any,
        Program,
        Service,
        System
    }

    /// <summary>
    /// NET_FW_ACTION values, so a cast to int is what the COM rule's Action property expects.
    /// </summary>
    internal enum RuleAction
    {
        Block = 0,
        Allow = 1
    }

    /// <summary>
    /// NET_FW_RULE_DIRECTION values, written to and compared with the COM rule's Direction.
    /// </summary>
    internal enum RuleDirection
    {
        Inbound = 1,
        Outbound = 2
    }

    /// <summary>
    /// NET_FW_IP_PROTOCOL values (IP protocol numbers, 256 for any), written to the COM rule's
    /// Protocol.
    /// </summary>
    internal enum RuleProtocol
    {
        Icmp = 1,
        Tcp = 6,
        Udp = 17,
        Any = 256
    }

    /// <summary>
    /// MIB_TCP_STATE values; only the two this class reads or writes are named.
    /// </summary>
    private enum TcpConnectionState
    {
        Established = 5,
        DeleteTcb = 12
    }

    /// <summary>
    /// TCP_TABLE_CLASS for GetExtendedTcpTable; the owner-PID table of all connections is the one
    /// used.
    /// </summary>
    private enum TcpTableClass
    {
        OwnerPidAll = 5
    }

    /// <summary>
    /// MIB_TCPROW as SetTcpEntry takes it: addresses as in the table, ports in network byte order
    /// in the low 16 bits. Setting State to DeleteTcb resets the connection.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MibTcpRow
    {
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
    }
}
