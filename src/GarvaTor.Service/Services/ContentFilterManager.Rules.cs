using GarvaTor.Firewall.Models;

namespace GarvaTor.Service.Services;

public sealed partial class ContentFilterManager
{
    private const string AnyAppIdentity = "any";
    private const string LoopbackDnsScope = "127.0.0.1";
    private const int NativeDnsProbeAttempts = 3;
    private static readonly TimeSpan NativeDnsProbeDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The resolver's own rules: plain DNS out (recursion), DNS-over-TLS out to the provider when
    /// forwarding, any program to the loopback resolver, and the resolver's loopback listener. The
    /// count is the number of rules written.
    /// </summary>
    private async Task<(bool Success, string Message, int AppliedRuleCount)> EnsureUnboundDependencyRulesAsync(
        string unboundExecutablePath,
        bool allowTlsUpstream,
        IReadOnlyList<string> tlsUpstreamAddresses,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(unboundExecutablePath))
        {
            return (false, "Unbound executable was not found; its firewall rules cannot be written.", 0);
        }

        var rules = new List<(string Name, FirewallRuleRequest Request)>
        {
            (UnboundUdpAllowRuleName, new FirewallRuleRequest(unboundExecutablePath, "Allow", "Out", "ANY", "UDP", RemotePorts: "53")),
            (UnboundTcpAllowRuleName, new FirewallRuleRequest(unboundExecutablePath, "Allow", "Out", "ANY", "TCP", RemotePorts: "53")),
            (LoopbackDnsClientUdpAllowRuleName, new FirewallRuleRequest(AnyAppIdentity, "Allow", "Out", LoopbackDnsScope, "UDP", RemotePorts: "53")),
            (LoopbackDnsClientTcpAllowRuleName, new FirewallRuleRequest(AnyAppIdentity, "Allow", "Out", LoopbackDnsScope, "TCP", RemotePorts: "53")),
            (UnboundLoopbackUdpInRuleName, new FirewallRuleRequest(unboundExecutablePath, "Allow", "In", LoopbackDnsScope, "UDP", LocalPorts: "53")),
            (UnboundLoopbackTcpInRuleName, new FirewallRuleRequest(unboundExecutablePath, "Allow", "In", LoopbackDnsScope, "TCP", LocalPorts: "53"))
        };
        if (allowTlsUpstream && tlsUpstreamAddresses.Count > 0)
        {
            rules.Add((UnboundTlsAllowRuleName, new FirewallRuleRequest(unboundExecutablePath, "Allow", "Out", string.Join(",", tlsUpstreamAddresses), "TCP", RemotePorts: "853")));
        }

        return await UpsertRulesAsync(rules, cancellationToken);
    }

    /// <summary>
    /// Under DNS lockdown without a secure upstream, DNS-over-TLS (port 853) is blocked for every
    /// program, so no client can bypass the local resolver that way.
    /// </summary>
    private async Task<(bool Success, string Message)> EnsureDotRulesAsync(CancellationToken cancellationToken)
    {
        var (success, message, _) = await UpsertRulesAsync(
            [
                (DotTcpRuleName, new FirewallRuleRequest(AnyAppIdentity, "Block", "Out", "ANY", "TCP", RemotePorts: "853")),
                (DotUdpRuleName, new FirewallRuleRequest(AnyAppIdentity, "Block", "Out", "ANY", "UDP", RemotePorts: "853"))
            ],
            cancellationToken);
        return (success, message);
    }

    /// <summary>
    /// Blocks the known secure resolvers in rules of ResolverRuleChunkSize addresses each, named
    /// by family and number. Every chunk name joins desiredRuleNames, written or not, so a failed
    /// rewrite keeps the older rule instead of having it removed as stale. Returns the number of
    /// rules written; failures go to applyErrors.
    /// </summary>
    private async Task<int> ApplyResolverChunksAsync(
        List<string> scopes,
        string family,
        HashSet<string> desiredRuleNames,
        List<string> applyErrors,
        CancellationToken cancellationToken)
    {
        var applied = 0;
        var chunks = scopes.Chunk(ResolverRuleChunkSize).ToList();
        for (var i = 0; i < chunks.Count; i++)
        {
            var name = $"{RulePrefix}SecureResolvers-{family}-{i + 1:000}";
            desiredRuleNames.Add(name);
            var request = new FirewallRuleRequest(AnyAppIdentity, "Block", "Out", string.Join(",", chunks[i]), "All");
            var result = await _firewallAdapter.UpsertNamedRuleAsync(name, name, request, cancellationToken);
            if (result.Success)
            {
                applied++;
            }
            else
            {
                applyErrors.Add($"{name}: {result.Message}");
            }
        }

        return applied;
    }

    /// <summary>
    /// Native DNS allow rules for the adapters' own servers, kept while filtering is off so plain
    /// DNS works under a blocking outbound default.
    /// </summary>
    private async Task<(bool Success, string Message)> EnsureNativeDnsAllowRulesAsync(
        IReadOnlyList<string> dnsServers,
        CancellationToken cancellationToken)
    {
        var scope = string.Join(",", dnsServers);
        var (success, message, _) = await UpsertRulesAsync(
            [
                (NativeDnsUdpAllowRuleName, new FirewallRuleRequest(AnyAppIdentity, "Allow", "Out", scope, "UDP", RemotePorts: "53")),
                (NativeDnsTcpAllowRuleName, new FirewallRuleRequest(AnyAppIdentity, "Allow", "Out", scope, "TCP", RemotePorts: "53"))
            ],
            cancellationToken);
        return (success, message);
    }

    /// <summary>
    /// The same two rules for any remote address, used when no adapter server is known.
    /// </summary>
    private Task<(bool Success, string Message)> EnsureNativeDnsFallbackAllowRulesAsync(CancellationToken cancellationToken)
    {
        return EnsureNativeDnsAllowRulesAsync(["ANY"], cancellationToken);
    }

    /// <summary>
    /// Removes the native DNS allow rules while the local resolver is in charge. The firewall
    /// adapter does the removal (PowerShell NetSecurity on Windows); the adapters complete
    /// synchronously, so the wait here does not block on I/O of its own.
    /// </summary>
    private (bool Success, string Message) RemoveNativeDnsAllowRulesViaPowerShell()
    {
        return RemoveManagedRulesByName([NativeDnsUdpAllowRuleName, NativeDnsTcpAllowRuleName]);
    }

    private (bool Success, string Message) RemoveManagedRulesByName(List<string> ruleNames)
    {
        try
        {
            var result = _firewallAdapter.RemoveRulesByNameAsync(ruleNames, CancellationToken.None).GetAwaiter().GetResult();
            return (result.Success, result.Success ? string.Empty : result.Message);
        }
        catch (Exception ex)
        {
            return (false, "Failed to remove content filter rules: " + ex.Message);
        }
    }

    /// <summary>
    /// Every rule under RulePrefix goes; the native DNS rules (another prefix) are left to the
    /// caller.
    /// </summary>
    private async Task<(bool Success, string Message)> RemoveAllManagedRulesAsync(CancellationToken cancellationToken)
    {
        return await RemoveManagedRulesExceptAsync(new HashSet<string>(StringComparer.OrdinalIgnoreCase), cancellationToken);
    }

    private async Task<(bool Success, string Message)> RemoveStaleRulesAsync(
        HashSet<string> desiredRuleNames,
        CancellationToken cancellationToken)
    {
        return await RemoveManagedRulesExceptAsync(desiredRuleNames, cancellationToken);
    }

    private async Task<(bool Success, string Message)> RemoveManagedRulesExceptAsync(
        HashSet<string> keepRuleNames,
        CancellationToken cancellationToken)
    {
        var existing = await _firewallAdapter.QueryOurRuleNamesAsync(cancellationToken);
        var stale = existing
            .Where(x => x.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase) && !keepRuleNames.Contains(x))
            .ToList();
        if (stale.Count <= 0)
        {
            return (true, "No content filter rules to remove.");
        }

        var result = await _firewallAdapter.RemoveRulesByNameAsync(stale, cancellationToken);
        return result.Success
            ? (true, $"Removed {stale.Count} content filter rule(s).")
            : (false, "Failed to remove content filter rules: " + result.Message);
    }

    private async Task<(bool Success, string Message, int AppliedRuleCount)> UpsertRulesAsync(
        IReadOnlyList<(string Name, FirewallRuleRequest Request)> rules,
        CancellationToken cancellationToken)
    {
        var errors = new List<string>();
        var applied = 0;
        foreach (var (name, request) in rules)
        {
            var result = await _firewallAdapter.UpsertNamedRuleAsync(name, name, request, cancellationToken);
            if (result.Success)
            {
                applied++;
            }
            else
            {
                errors.Add($"{name}: {result.Message}");
            }
        }

        return errors.Count > 0
            ? (false, string.Join(" | ", errors), applied)
            : (true, string.Empty, applied);
    }

    /// <summary>
    /// Saved servers first, then those seen before and after the disable; loopback and blanks
    /// are dropped.
    /// </summary>
    private static List<string> BuildNativeDnsServerCandidates(params IReadOnlyList<string>[] sources)
    {
        return sources
            .SelectMany(x => x)
            .Select(x => (x ?? string.Empty).Trim())
            .Where(x => System.Net.IPAddress.TryParse(x, out var ip) && !System.Net.IPAddress.IsLoopback(ip))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// After a restore the adapters may take a moment to show their servers (DHCP), so the read
    /// is tried a few times.
    /// </summary>
    private async Task<List<string>> ProbeNativeDnsServersWithRetryAsync(CancellationToken cancellationToken)
    {
        for (var attempt = 1; attempt <= NativeDnsProbeAttempts; attempt++)
        {
            var servers = BuildNativeDnsServerCandidates(_unboundManager.GetCurrentExternalDnsServers());
            if (servers.Count > 0 || attempt == NativeDnsProbeAttempts)
            {
                return servers;
            }

            await Task.Delay(NativeDnsProbeDelay, cancellationToken);
        }

        return [];
    }
}
