/*
 * Declares private value types nested in the monitor service: a flow key built from an app, a
 * protocol and two endpoints; a per-flow entry with seen flags and an expiry time; and a
 * three-valued outcome enum.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

using Microsoft.Win32;

namespace GarvaTor.Service.Services;

public sealed partial class WfpMonitorHostedService
{
    /// <summary>
    /// As a readonly record struct, equality and hashing compare all six fields by value, so two
    /// keys match only if every field matches.
    /// </summary>
    private readonly record struct FlowStateKey(
        string AppKey,
        string Protocol,
        string IpA,
        int PortA,
        string IpB,
        int PortB);

    /// <summary>
    /// Immutable, so a changed flag or expiry needs a new entry value.
    /// </summary>
    private readonly record struct FlowStateEntry(
        string InitiatorDirection,
        bool SeenInitiator,
        bool SeenResponder,
        DateTimeOffset ExpiresUtc);

    private enum AuditPolicyEnsureState
    {
        Healthy,
        Repaired,
        Failed
    }
}
