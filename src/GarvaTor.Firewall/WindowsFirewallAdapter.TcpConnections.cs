using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter
{
    /// <summary>
    /// Resets the established IPv4 TCP connections a rule covers, so traffic the rule no longer
    /// allows does not go on over connections opened before. A connection matches when its owner
    /// is the rule's app (System is pid 4, a service its host process, a rule without an app any
    /// process), its port is in the rule's ports (local for inbound rules, remote for outbound) and
    /// its remote address is in the rule's scope. UDP and ICMP rules close nothing. Resetting needs
    /// an elevated process; a refused reset makes the result fail with the count of those closed.
    /// </summary>
    private static (bool Success, string Message, int ClosedCount) CloseMatchingTcpConnectionsCore(
        FirewallRuleInfo rule,
        CancellationToken cancellationToken)
    {
        var protocol = NormalizeProtocolFromPowerShell(rule.Protocol);
        if (protocol is not ("TCP" or "All"))
        {
            return (true, $"No TCP connections to close for a {protocol} rule.", 0);
        }

        var identity = AppIdentity.NormalizeForStorage(rule.AppIdentity);
        Func<int, bool> ownerMatches;
        if (string.IsNullOrWhiteSpace(identity) || identity.Equals("any", StringComparison.OrdinalIgnoreCase) || identity == "*")
        {
            ownerMatches = _ => true;
        }
        else if (identity.Equals("system", StringComparison.OrdinalIgnoreCase))
        {
            ownerMatches = pid => pid == 4;
        }
        else if (identity.StartsWith("svc:", StringComparison.OrdinalIgnoreCase))
        {
            var (ok, stdout) = RunPowerShellScript(
                "$ErrorActionPreference='Stop';" +
                "[string](@(Get-CimInstance Win32_Service | Where-Object { $_.Name -eq " + PsQuote(NormalizeServiceName(identity)) + " }) | Select-Object -First 1 -ExpandProperty ProcessId)",
                cancellationToken,
                timeoutMs: 30_000);
            if (!ok)
            {
                return (false, stdout, 0);
            }

            // A stopped service has process id 0 and owns no connections.
            if (!int.TryParse(stdout, out var servicePid) || servicePid <= 0)
            {
                return (true, "Service is not running; no TCP connections to close.", 0);
            }

            ownerMatches = pid => pid == servicePid;
        }
        else
        {
            var programPath = NormalizeProgramPathForCompare(AppIdentity.GetRuleTarget(identity));
            var pathByPid = new Dictionary<int, string>();
            ownerMatches = pid =>
            {
                if (!pathByPid.TryGetValue(pid, out var path))
                {
                    try
                    {
                        using var process = Process.GetProcessById(pid);
                        path = NormalizeProgramPathForCompare(process.MainModule?.FileName ?? string.Empty);
                    }
                    catch
                    {
                        // Exited, or a protected process this service cannot inspect.
                        path = string.Empty;
                    }

                    pathByPid[pid] = path;
                }

                return path.Equals(programPath, StringComparison.OrdinalIgnoreCase);
            };
        }

        var inbound = (rule.Direction ?? string.Empty).Trim().StartsWith("In", StringComparison.OrdinalIgnoreCase);
        int closed = 0, failed = 0;
        uint lastError = 0;
        foreach (var row in ReadActiveTcpConnections())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (row.State != TcpConnectionState.Established
                || !PortInList(inbound ? row.LocalPort : row.RemotePort, rule.Ports)
                || !AddressInScope(row.RemoteAddress, rule.Scope)
                || !ownerMatches(row.OwningPid))
            {
                continue;
            }

            var entry = new MibTcpRow
            {
                State = (uint)TcpConnectionState.DeleteTcb,
                LocalAddr = BinaryPrimitives.ReadUInt32LittleEndian(row.LocalAddress.GetAddressBytes()),
                LocalPort = BinaryPrimitives.ReverseEndianness((ushort)row.LocalPort),
                RemoteAddr = BinaryPrimitives.ReadUInt32LittleEndian(row.RemoteAddress.GetAddressBytes()),
                RemotePort = BinaryPrimitives.ReverseEndianness((ushort)row.RemotePort)
            };
            var result = SetTcpEntry(ref entry);
            if (result == 0)
            {
                closed++;
            }
            else
            {
                failed++;
                lastError = result;
            }
        }

        return failed == 0
            ? (true, $"Closed {closed} matching TCP connection(s).", closed)
            : (false, $"Closed {closed} matching TCP connection(s); {failed} could not be closed ({new Win32Exception((int)lastError).Message}).", closed);
    }

    /// <summary>
    /// The IPv4 TCP table with owning process ids (MIB_TCPTABLE_OWNER_PID: a row count, then rows
    /// of state, local address, local port, remote address, remote port, pid). The table can grow
    /// between the size query and the read, so a too-small buffer is retried.
    /// </summary>
    private static List<ActiveTcpConnectionRow> ReadActiveTcpConnections()
    {
        const int AfInet = 2;
        const uint ErrorInsufficientBuffer = 122;
        var size = 0;
        GetExtendedTcpTable(0, ref size, false, AfInet, TcpTableClass.OwnerPidAll, 0);
        for (var attempt = 0; ; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var result = GetExtendedTcpTable(buffer, ref size, false, AfInet, TcpTableClass.OwnerPidAll, 0);
                if (result == ErrorInsufficientBuffer && attempt < 3)
                {
                    continue;
                }

                if (result != 0)
                {
                    throw new Win32Exception((int)result);
                }

                var count = Marshal.ReadInt32(buffer);
                var rows = new List<ActiveTcpConnectionRow>(count);
                for (var i = 0; i < count; i++)
                {
                    var row = buffer + 4 + (i * 24);
                    uint Field(int index) => (uint)Marshal.ReadInt32(row + (index * 4));
                    rows.Add(new ActiveTcpConnectionRow(
                        (TcpConnectionState)Field(0),
                        new IPAddress(Field(1)),
                        BinaryPrimitives.ReverseEndianness((ushort)Field(2)),
                        new IPAddress(Field(3)),
                        BinaryPrimitives.ReverseEndianness((ushort)Field(4)),
                        (int)Field(5)));
                }

                return rows;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>
    /// A rule port list ("ANY", "80,443", "1000-2000") against one port; named port sets such as
    /// RPC match nothing.
    /// </summary>
    private static bool PortInList(int port, string ports)
    {
        if (NormalizePortsForDisplay(ports) == "ANY")
        {
            return true;
        }

        foreach (var token in ports.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bounds = token.Split('-', 2, StringSplitOptions.TrimEntries);
            if (int.TryParse(bounds[0], out var low)
                && int.TryParse(bounds.Length == 2 ? bounds[1] : bounds[0], out var high)
                && port >= low && port <= high)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A rule scope ("ANY", addresses, "a.b.c.d/nn" or "/mask" subnets, "a-b" ranges) against an
    /// IPv4 address; keywords such as LocalSubnet and IPv6 entries match nothing.
    /// </summary>
    private static bool AddressInScope(IPAddress address, string scope)
    {
        if (NormalizeScopeForDisplay(scope) == "ANY")
        {
            return true;
        }

        var value = BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
        foreach (var token in NormalizeScopeForDisplay(scope).Split(','))
        {
            var slash = token.Split('/', 2);
            var range = token.Split('-', 2);
            if (slash.Length == 2 && TryReadIPv4(slash[0], out var network))
            {
                uint? mask = int.TryParse(slash[1], out var bits) && bits is >= 0 and <= 32
                    ? (bits == 0 ? 0u : uint.MaxValue << (32 - bits))
                    : TryReadIPv4(slash[1], out var dotted) ? dotted : null;
                if (mask is { } m && (value & m) == (network & m))
                {
                    return true;
                }
            }
            else if (range.Length == 2 && TryReadIPv4(range[0], out var low) && TryReadIPv4(range[1], out var high))
            {
                if (value >= low && value <= high)
                {
                    return true;
                }
            }
            else if (TryReadIPv4(token, out var single) && value == single)
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryReadIPv4(string text, out uint value)
    {
        value = 0;
        if (!IPAddress.TryParse(text.Trim(), out var parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        value = BinaryPrimitives.ReadUInt32BigEndian(parsed.GetAddressBytes());
        return true;
    }
}
