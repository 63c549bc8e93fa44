/*
 * Reads Windows Firewall state through a dynamic policy object and checks rule requests before
 * use. GetStateAsync tries the policy object first. If that throws, it asks PowerShell, and if
 * that also fails it returns an "Unknown" snapshot. TryParseRuleRequest checks identity, action,
 * direction and protocol in that order and stops at the first failure with an error message. It
 * then moves the general scope and port fields into the local or remote fields before parsing the
 * ports.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    public Task<FirewallStateSnapshot> GetStateAsync(CancellationToken cancellationToken, bool includeOurRules = true)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            dynamic policy = CreatePolicy();

            // The first flag is true only when at least one profile exists and every profile
            // reports the firewall enabled.
            var enabledStates = Profiles().Select(p => ToBool(policy.FirewallEnabled[p])).ToArray();
            bool anyEnabled = enabledStates.Length > 0 && enabledStates.All(v => (bool)v);

            // A value of 0 in every profile gives "Block" and 1 in every profile gives "Allow".
            // Any mix, such as {0, 0, 1}, stays "Mixed". With no profiles at all, All returns
            // true, so the result is "Block".
            var outboundDefaults = Profiles().Select(p => ToInt(policy.DefaultOutboundAction[p])).ToArray();
            string defaultOutbound = "Mixed";
            if (outboundDefaults.All(v => (bool)(v == 0))) defaultOutbound = "Block";
            else if (outboundDefaults.All(v => (bool)(v == 1))) defaultOutbound = "Allow";

            bool hasOurRules = false;
            object? rulesObj;
            string? rulesError;
            // When the rules collection can be read, the loop stops at the first rule that passes
            // IsOurRule and is enabled. Otherwise PowerShell is asked for enabled rules only.
            if (includeOurRules && TryGetRulesCollection(policy, out rulesObj, out rulesError))
            {
                foreach (dynamic rule in EnumerateRules(policy))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!IsOurRule(rule))
                    {
                        continue;
                    }

                    bool ruleEnabled = ToBool(GetDynamicProperty(rule, "Enabled"));
                    if (ruleEnabled)
                    {
                        hasOurRules = true;
                        break;
                    }
                }
            }
            else if (includeOurRules)
            {
                hasOurRules = QueryOurRulesViaPowerShell(cancellationToken, includeDisabled: false).Any(x => x.Enabled);
            }

            return Task.FromResult(new FirewallStateSnapshot(anyEnabled, defaultOutbound, hasOurRules));
        }
        catch (Exception ex)
        {
            // Any exception from the policy path, including cancellation, falls through to the
            // PowerShell attempt below.
            ExplainException(ex);
            // Fallback to PowerShell
        }

        try
        {
            // Checked again so that a cancelled call does not start PowerShell.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(GetStateViaPowerShell(cancellationToken, includeOurRules));
        }
        catch
        {
            // Any failure here, cancellation included, returns a disabled "Unknown" snapshot
            // instead of a faulted task.
            return Task.FromResult(new FirewallStateSnapshot(false, "Unknown", false));
        }
    }

    /// <summary>
    /// Returns false with a user-facing error, or true with every field normalized. Errors from the
    /// identity and port parsers are passed through unchanged.
    /// </summary>
    internal static bool TryParseRuleRequest(FirewallRuleRequest request, out ParsedRuleRequest? parsed, out string? error)
    {
        parsed = null;
        error = null;

        if (!TryParseIdentity(request.AppIdentity, out var identity, out error))
        {
            return false;
        }

        if (!TryParseAction(request.Action, out var action))
        {
            error = "Invalid action. Use Allow or Block.";
            return false;
        }

        if (!TryParseDirection(request.Direction, out var direction))
        {
            error = "Invalid direction. Use In or Out.";
            return false;
        }

        if (!TryParseProtocol(request.Protocol, out var protocol))
        {
            error = "Invalid protocol. Use All, TCP, UDP, or ICMP.";
            return false;
        }

        var normalizedScope = NormalizeScope(request.Scope);
        var normalizedLocalScope = NormalizeScope(request.LocalScope);
        var normalizedRemoteScope = NormalizeScope(request.RemoteScope);

        if (normalizedLocalScope == "*" && normalizedRemoteScope == "*" && normalizedScope != "*")
        {
            normalizedRemoteScope = normalizedScope;
        }

        var normalizedBasePorts = NormalizePortsInput(request.Ports);
        var normalizedLocalPortsRaw = NormalizePortsInput(request.LocalPorts);
        var normalizedRemotePortsRaw = NormalizePortsInput(request.RemotePorts);

        // A lone general Ports value goes to local ports for inbound rules and to remote ports
        // otherwise. For example, an inbound request with Ports "443" gives local ports "443" and
        // remote ports "*".
        if (normalizedLocalPortsRaw == "*" && normalizedRemotePortsRaw == "*" && normalizedBasePorts != "*")
        {
            if (direction == RuleDirection.Inbound) normalizedLocalPortsRaw = normalizedBasePorts;
            else normalizedRemotePortsRaw = normalizedBasePorts;
        }

        if (!TryParsePorts(normalizedLocalPortsRaw, protocol, out var localPorts, out error))
        {
            return false;
        }

        if (!TryParsePorts(normalizedRemotePortsRaw, protocol, out var remotePorts, out error))
        {
            return false;
        }

        var normalizedProfile = NormalizeProfileToken(request.Profile);

        parsed = new ParsedRuleRequest(
            identity,
            action,
            direction,
            protocol,
            normalizedLocalScope,
            normalizedRemoteScope,
            localPorts,
            remotePorts,
            normalizedProfile);

        return true;
    }

    /// <summary>
    /// Prefixes and keywords are checked before any path handling, so "svc:", "any", "*" and
    /// "system" are never read as program paths.
    /// </summary>
    private static bool TryParseIdentity(string? value, out ParsedIdentity? identity, out string? error)
    {
        identity = null;
        error = null;

        var trimmed = value?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            error = "Missing app identity.";
            return false;
        }

        // The prefix match ignores case, and the rest is trimmed, so " SVC: Foo " gives a Service
        // identity of "Foo".
        if (trimmed.StartsWith("svc:", StringComparison.OrdinalIgnoreCase))
        {
            var serviceName = trimmed.Substring(4).Trim();

            if (string.IsNullOrWhiteSpace(serviceName))
            {
                error = "Service identity cannot be empty.";
                return false;
            }

            identity = new ParsedIdentity(IdentityKind.Service, serviceName);
            return true;
        }

        if (trimmed.Equals("any", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("*", StringComparison.OrdinalIgnoreCase))
        {
            identity = new ParsedIdentity(IdentityKind.Any, "Any");
            return true;
        }

        if (trimmed.Equals("system", StringComparison.OrdinalIgnoreCase))
        {
            identity = new ParsedIdentity(IdentityKind.System, "System");
            return true;
        }

        // A rundll32 pseudo identity becomes its host path, and the second parsed value is
        // dropped.
        if (GarvaTor.Core.Models.AppIdentity.TryParseRundll32Pseudo(trimmed, out var hostPath, out var _))
        {
            identity = new ParsedIdentity(IdentityKind.Program, NormalizeProgramPathForCompare(hostPath));
            return true;
        }

        // Any other text is taken as a program path with no check that the file exists.
        identity = new ParsedIdentity(IdentityKind.Program, NormalizeProgramPathForCompare(trimmed));
        return true;
    }

    private static bool TryParseAction(string? value, out RuleAction action)
    {
        // A null or blank value becomes empty, matches neither keyword and fails.
        var v = value?.Trim() ?? string.Empty;
        if (v.Equals("allow", StringComparison.OrdinalIgnoreCase))
        {
            action = RuleAction.Allow;
            return true;
        }

        if (v.Equals("block", StringComparison.OrdinalIgnoreCase))
        {
            action = RuleAction.Block;
            return true;
        }

        // Block is set only to satisfy the out parameter, so callers must check the return value.
        action = RuleAction.Block;
        return false;
    }
}
