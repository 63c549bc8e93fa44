/*
 * Holds two nested record pieces for the Windows firewall adapter: an immutable row describing one
 * active TCP connection and its owning process, and a deconstructor that lets a parsed rule
 * request be unpacked positionally into its nine parts.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json;
using GarvaTor.Core;
using GarvaTor.Firewall.Models;
using Microsoft.Win32;
namespace GarvaTor.Firewall
{
    // ==========================================
    //  FIREWALL ADAPTER (Platform Abstraction)
    // ==========================================
    public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
    {
        /// <summary>
        /// Value equality comes from the record, so two rows with the same state, endpoints and
        /// process id compare equal.
        /// </summary>
        private sealed record ActiveTcpConnectionRow(
            TcpConnectionState State,
            IPAddress LocalAddress,
            int LocalPort,
            IPAddress RemoteAddress,
            int RemotePort,
            int OwningPid);

        internal sealed partial record ParsedRuleRequest
        {
            /// <summary>
            /// Callers bind by position, so reordering these parameters silently reassigns
            /// variables, most easily among the four adjacent strings.
            /// </summary>
            public void Deconstruct(
                out ParsedIdentity Identity,
                out RuleAction Action,
                out RuleDirection Direction,
                out RuleProtocol Protocol,
                out string LocalScopeNormalized,
                out string RemoteScopeNormalized,
                out string LocalPortsNormalized,
                out string RemotePortsNormalized,
                out string ProfileToken)
            {
                Identity = this.Identity;
                Action = this.Action;
                Direction = this.Direction;
                Protocol = this.Protocol;
                // The four string outputs share one type, so swapping any two assignments compiles
                // yet hands callers the wrong scope or port text.
                LocalScopeNormalized = this.LocalScopeNormalized;
                RemoteScopeNormalized = this.RemoteScopeNormalized;
                LocalPortsNormalized = this.LocalPortsNormalized;
                RemotePortsNormalized = this.RemotePortsNormalized;
                ProfileToken = this.ProfileToken;
            }
        }
    }
}
