/*
 * Declares the immutable record types that ContentFilterManager uses to describe resolver address
 * ranges, report its settings and apply status, report domain match results and describe secure
 * upstream providers.
 */
using System.Net.Sockets;

namespace GarvaTor.Service.Services;

public sealed partial class ContentFilterManager
{
    /// <summary>
    /// Describes an address range as network bytes plus a prefix length in bits for one address
    /// family; record equality compares the byte array by reference, not by its contents.
    /// </summary>
    private sealed record ResolverMatcher(
        string Scope,
        string Label,
        AddressFamily Family,
        byte[] NetworkBytes,
        int PrefixBits);

    public readonly record struct ContentFilterSnapshot(
        bool Enabled,
        bool MonitorEnabled,
        bool DnsHistoryEnabled,
        bool CustomDomainsEnabled,
        bool DnsLockdownEnabled,
        string CategoriesCsv,
        string CustomDomainsCsv,
        string ExcludedDomainsCsv,
        bool SecureUpstreamEnabled,
        string SecureUpstreamProvider,
        string SecureUpstreamTransport,
        int ResolverScopeCount,
        int AppliedRuleCount,
        string LastApplyAttemptUtc,
        string LastApplySuccessUtc,
        string LastError,
        bool ApplyInFlight);

    public readonly record struct ContentFilterMatch(
        bool Matched,
        bool Enforced,
        string DomainOrTarget,
        string Category,
        string Reason);

    private readonly record struct ResolverScope(string Scope, string Label);

    private readonly record struct SecureUpstreamProvider(
        string Key,
        string Label,
        string TlsAuthName,
        IReadOnlyList<string> Addresses);
}
