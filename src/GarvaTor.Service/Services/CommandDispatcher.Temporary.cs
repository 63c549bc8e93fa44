using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// The arguments the three temporary-rule commands share, read and checked before the
    /// EphemeralRuleManager call, so that a failure it reports afterwards is the firewall's.
    /// </summary>
    private sealed record TemporaryRuleArgs(
        string AppIdentity,
        IReadOnlyList<string> Directions,
        string Scope,
        int Duration,
        string Profile,
        string Protocol,
        string Ports);

    private async Task<ServiceResponse> HandleCreateTemporaryAllowAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryReadTemporaryRuleArgs(args, "minutes", out var rule, out var error))
        {
            return new ServiceResponse(false, error, "ValidationFailed");
        }

        var result = await _ephemeralRuleManager.AddTemporaryAllowAsync(
            rule.AppIdentity, rule.Directions, rule.Scope, rule.Duration, rule.Profile, rule.Protocol, rule.Ports, cancellationToken);
        return BuildTemporaryRuleResponse(result);
    }

    private async Task<ServiceResponse> HandleCreateTemporaryBlockAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryReadTemporaryRuleArgs(args, "ttlSeconds", out var rule, out var error))
        {
            return new ServiceResponse(false, error, "ValidationFailed");
        }

        var result = await _ephemeralRuleManager.AddTemporaryBlockAsync(
            rule.AppIdentity, rule.Directions, rule.Scope, rule.Duration, rule.Profile, rule.Protocol, rule.Ports, cancellationToken);
        return BuildTemporaryRuleResponse(result);
    }

    /// <summary>
    /// A one-shot block takes a single direction; the monitor removes it at the first matching
    /// block event, or the expiry pass after ttlSeconds.
    /// </summary>
    private async Task<ServiceResponse> HandleCreateOneShotBlockAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryReadTemporaryRuleArgs(args, "ttlSeconds", out var rule, out var error))
        {
            return new ServiceResponse(false, error, "ValidationFailed");
        }

        if (rule.Directions.Count != 1)
        {
            return new ServiceResponse(false, "A one-shot block takes one direction: In or Out.", "ValidationFailed");
        }

        var result = await _ephemeralRuleManager.AddOneShotBlockAsync(
            rule.AppIdentity, rule.Directions[0], rule.Scope, rule.Duration, rule.Profile, rule.Protocol, rule.Ports, cancellationToken);
        return BuildTemporaryRuleResponse(result);
    }

    /// <summary>
    /// Keys: appIdentity, directions (or direction: in, out, both or a comma list), the duration
    /// key (minutes or ttlSeconds), scope, protocol, ports and profile. The app, a direction and
    /// the duration are required; ports follow EphemeralRuleManager's own rule.
    /// </summary>
    private bool TryReadTemporaryRuleArgs(Dictionary<string, string> args, string durationKey, out TemporaryRuleArgs rule, out string error)
    {
        rule = null!;
        TryGetString(args, "appIdentity", out var appIdentity);
        if (!TryGetString(args, "directions", out var directionsRaw))
        {
            TryGetString(args, "direction", out directionsRaw);
        }

        TryGetString(args, "protocol", out var protocol);
        TryGetString(args, "ports", out var ports);
        var directions = ParseDirections(directionsRaw);
        error = string.IsNullOrWhiteSpace(AppIdentity.NormalizeForStorage(appIdentity)) ? "Missing app identity."
            : directions.Count == 0 ? "Direction must be In, Out or both."
            : !TryGetInt(args, durationKey, out _) ? $"Missing or invalid {durationKey}."
            : !EphemeralRuleManager.TryNormalizePorts(ports, NormalizeProtocol(protocol), out _, out var portError) ? portError ?? "Invalid port selection."
            : string.Empty;
        if (error.Length > 0)
        {
            return false;
        }

        TryGetString(args, "scope", out var scope);
        TryGetInt(args, durationKey, out var duration);
        rule = new TemporaryRuleArgs(appIdentity, directions, scope, duration, ResolveProfileArg(args), protocol, ports);
        return true;
    }

    private static ServiceResponse BuildTemporaryRuleResponse((bool Success, string Message, IReadOnlyList<string> RuleNames) result)
    {
        var data = new Dictionary<string, string>
        {
            ["ruleNamesCsv"] = string.Join(",", result.RuleNames),
            ["ruleCount"] = result.RuleNames.Count.ToString(CultureInfo.InvariantCulture)
        };
        return result.Success
            ? new ServiceResponse(true, result.Message, null, data)
            : new ServiceResponse(false, result.Message, "FirewallUpdateFailed", data);
    }

    /// <summary>
    /// Creates or updates one port-block rule, named "PortBlockGUI-P1-In-R&lt;id&gt;" like managed app
    /// rules so its profile token reads the same way. Keys are the PortBlockRuleRecord fields:
    /// ruleId (absent: a new rule), name, direction, protocol, localScope, remoteScope,
    /// localPorts, remotePorts, profile, enabled; a key left out keeps the stored rule's value, so
    /// {ruleId, enabled} alone switches a rule on or off.
    /// </summary>
    private async Task<ServiceResponse> HandleUpsertPortBlockAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        var ruleId = TryGetString(args, "ruleId", out var requestedId)
            ? new string(requestedId.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant()
            : Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        if (ruleId.Length == 0)
        {
            return new ServiceResponse(false, "Invalid rule id.", "ValidationFailed");
        }

        var existing = (await _eventRepository.QueryPortBlockRulesAsync(includeDeleted: false, cancellationToken))
            .FirstOrDefault(x => x.RuleId.Equals(ruleId, StringComparison.OrdinalIgnoreCase));
        string Arg(string key, string? stored) => TryGetString(args, key, out var value) ? value : stored ?? string.Empty;
        var direction = NormalizeDirection(Arg("direction", existing?.Direction));
        var protocol = NormalizeProtocol(Arg("protocol", existing?.Protocol));
        var localScope = NormalizeScope(Arg("localScope", existing?.LocalScope));
        var remoteScope = NormalizeScope(Arg("remoteScope", existing?.RemoteScope));
        var profile = args.ContainsKey("profile") || existing is null ? ResolveProfileArg(args) : NormalizeProfile(existing.Profile);
        var enabled = TryGetBool(args, "enabled", out var enabledArg) ? enabledArg : existing?.Enabled ?? true;
        if (direction is null)
        {
            return new ServiceResponse(false, "Direction must be In or Out.", "ValidationFailed");
        }

        if (!EphemeralRuleManager.TryNormalizePorts(Arg("localPorts", existing?.LocalPorts), protocol, out var localPorts, out var portError) ||
            !EphemeralRuleManager.TryNormalizePorts(Arg("remotePorts", existing?.RemotePorts), protocol, out var remotePorts, out portError))
        {
            return new ServiceResponse(false, portError ?? "Invalid port selection.", "ValidationFailed");
        }

        using var _ = await TryEnterForegroundMutationLeaseAsync("upsert_port_block", cancellationToken);
        var ruleName = $"PortBlockGUI-{ToRuleProfileToken(profile)}-{direction}-R{ruleId}";
        // Scope and Ports repeat the remote addresses and the ports on the rule's own side, the
        // values the live firewall reports back for a rule.
        var request = new FirewallRuleRequest(
            AppIdentity: "Any",
            Action: "Block",
            Direction: direction,
            Scope: remoteScope,
            Protocol: protocol,
            Profile: profile,
            Ports: direction == "In" ? localPorts : remotePorts,
            LocalScope: localScope,
            RemoteScope: remoteScope,
            LocalPorts: localPorts,
            RemotePorts: remotePorts);
        var upsert = await _firewallAdapter.UpsertNamedRuleAsync(ruleName, ruleName, request, cancellationToken);
        if (!upsert.Success)
        {
            return new ServiceResponse(false, upsert.Message, "FirewallUpdateFailed");
        }

        // A changed direction or profile renames the rule; the rule under the old name goes.
        if (existing is not null && !existing.RuleName.Equals(ruleName, StringComparison.OrdinalIgnoreCase))
        {
            var oldRemoval = await _firewallAdapter.RemoveRulesByNameAsync(new[] { existing.RuleName }, cancellationToken);
            if (!IsConfirmedRuleRemoval(oldRemoval))
            {
                Console.WriteLine($"WARN Port block rename left {existing.RuleName} in place: {oldRemoval.Message}");
            }
        }

        // An upserted rule is live; a disabled one is switched off after, and the stored flag
        // follows what the firewall holds.
        var disable = enabled
            ? (Success: true, Message: string.Empty, UpdatedCount: 0)
            : await _firewallAdapter.SetRulesEnabledByNameAsync(new[] { ruleName }, false, cancellationToken);
        var record = new PortBlockRuleRecord(
            ruleId, ruleName, Arg("name", existing?.Name), direction, protocol, localScope, remoteScope, localPorts, remotePorts, profile,
            !disable.Success || enabled, false, existing?.CreatedUtc ?? string.Empty, string.Empty, string.Empty);
        await _eventRepository.UpsertPortBlockRuleAsync(record, cancellationToken);
        OnFirewallRulesMutated();
        var data = new Dictionary<string, string>
        {
            ["ruleId"] = ruleId,
            ["ruleName"] = ruleName,
            ["enabled"] = record.Enabled.ToString()
        };
        return disable.Success
            ? new ServiceResponse(true, $"Saved port block {ruleName}.", null, data)
            : new ServiceResponse(false, disable.Message, "FirewallUpdateFailed", data);
    }

    private async Task<ServiceResponse> HandleQueryPortBlocksAsync(CancellationToken cancellationToken)
    {
        var rules = await _eventRepository.QueryPortBlockRulesAsync(includeDeleted: false, cancellationToken);
        return new ServiceResponse(true, "ok", null, BuildItemsData(JsonSerializer.Serialize(rules, IpcJson.SerializerOptions), rules.Count));
    }

    /// <summary>
    /// Removes the rule named by ruleId or ruleName from the firewall and marks it deleted in
    /// storage once the firewall no longer holds it.
    /// </summary>
    private async Task<ServiceResponse> HandleDeletePortBlockAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        TryGetString(args, "ruleId", out var ruleId);
        TryGetString(args, "ruleName", out var ruleName);
        var existing = (await _eventRepository.QueryPortBlockRulesAsync(includeDeleted: false, cancellationToken))
            .FirstOrDefault(x => (ruleId.Length > 0 && x.RuleId.Equals(ruleId, StringComparison.OrdinalIgnoreCase)) ||
                                 (ruleName.Length > 0 && x.RuleName.Equals(ruleName, StringComparison.OrdinalIgnoreCase)));
        if (existing is null)
        {
            return new ServiceResponse(false, "Port block not found.", "NotFound");
        }

        using var _ = await TryEnterForegroundMutationLeaseAsync("delete_port_block", cancellationToken);
        var removal = await _firewallAdapter.RemoveRulesByNameAsync(new[] { existing.RuleName }, cancellationToken);
        if (!IsConfirmedRuleRemoval(removal))
        {
            return new ServiceResponse(false, removal.Message, "FirewallUpdateFailed");
        }

        await _eventRepository.MarkPortBlockRulesDeletedByNameAsync(GetConfirmedDeletedRuleNames(removal), cancellationToken);
        OnFirewallRulesMutated();
        return new ServiceResponse(true, $"Deleted port block {existing.RuleName}.", null, new Dictionary<string, string>
        {
            ["ruleId"] = existing.RuleId,
            ["ruleName"] = existing.RuleName
        });
    }

    /// <summary>
    /// Key "mode": off, external or all (= external). The mode is saved first, so a firewall step
    /// that fails here is tried again by deferred startup, which applies the saved mode.
    /// </summary>
    private async Task<ServiceResponse> HandleSetIpv6BlockModeAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        TryGetString(args, "mode", out var modeRaw);
        var mode = NormalizeIpv6BlockMode(modeRaw);
        if (mode.Length == 0)
        {
            return new ServiceResponse(false, "Invalid IPv6 block mode. Use off or external.", "ValidationFailed");
        }

        if (!_runtimeState.TrySetIpv6BlockMode(mode, out var saveError))
        {
            return new ServiceResponse(false, $"Failed to save IPv6 block mode: {saveError}", "PersistenceFailed");
        }

        // The gate is already held for this command, so the Core variant is called.
        var applied = await EnsureIpv6BlockModeAppliedCoreAsync(mode, cancellationToken);
        var data = new Dictionary<string, string>
        {
            ["ipv6BlockMode"] = _runtimeState.Ipv6BlockMode,
            ["appliedCount"] = applied.AppliedCount.ToString(CultureInfo.InvariantCulture)
        };
        return applied.Ok
            ? new ServiceResponse(true, applied.Message, null, data)
            : new ServiceResponse(false, applied.Message, "FirewallUpdateFailed", data);
    }
}
