/*
 * Keeps the service's own managed firewall rules in place during lockdown, and builds the
 * requests, ids and names those rules use. Free-form action, direction, protocol, scope and
 * profile text is first turned into fixed tokens, and an empty token means the value is not
 * supported. A missing rule is rebuilt from its stored FirewallRuleInfo, written back under its
 * old name, set back to disabled if it was disabled, and then an alert is raised. Before an allow
 * rule is imported, enabled managed block rules for the same app that clash with it are removed.
 * Their names are then dropped from the disabled-name state and marked deleted in the event
 * repository.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage.Repositories;

namespace GarvaTor.Service.Services;

public sealed partial class LockdownGuardian
{
    /// <summary>
    /// Returns (false, reason) without touching the firewall when the stored fields can't be
    /// normalized. Cancellation is rethrown. Any other exception becomes the failure message.
    /// </summary>
    private async Task<(bool ok, string message)> TryHealMissingManagedRuleAsync(
        FirewallRuleInfo missingRule,
        CancellationToken cancellationToken)
    {
        string profile;
        FirewallRuleRequest request;
        string error;
        // The profile is resolved before any validation, so the failure path can still name it.
        if (!TryBuildRestoreRequest(missingRule, out profile, out request, out error))
            return (false, error);

        try
        {
            // Display name such as "GarvaTor Block Out", which IsExpectedManagedRule recognizes by
            // its "GarvaTor " prefix.
            string displayName = "GarvaTor " + request.Action + " " + request.Direction;
            (bool upsertOk, string upsertMessage, string detail) = await _firewallAdapter.UpsertNamedRuleAsync(missingRule.RuleName, displayName, request, cancellationToken);
            if (!upsertOk)
                return (false, string.IsNullOrWhiteSpace(upsertMessage) ? "Restore failed." : upsertMessage);

            // A rule that was disabled when it went missing is disabled again, so healing keeps
            // its enabled state. If that step fails, the whole call reports failure even though
            // the rule now exists.
            if (!missingRule.Enabled)
            {
                (bool disableOk, string disableMessage, int _) = await _firewallAdapter.SetRulesEnabledByNameAsync([missingRule.RuleName], false, cancellationToken);
                if (!disableOk)
                    return (false, string.IsNullOrWhiteSpace(disableMessage) ? "Restored rule for " + profile + " but failed to return it to disabled state." : "Restored rule for " + profile + " but failed to return it to disabled state: " + disableMessage);
            }

            // Change listeners are only notified when the restore fully succeeded.
            NotifyFirewallRulesMayHaveChanged();
            return (true, "Restored managed rule for " + profile + ".");
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that a cancelled heal is not reported as an ordinary heal failure.
            throw;
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// The alert key is the fixed prefix plus the rule name, so each rule gets one alert key. The
    /// body ends with the trimmed heal message, or just "Healed immediately." or "Heal failed."
    /// when that message is blank.
    /// </summary>
    private void RaiseManagedRuleMissingCritical(FirewallRuleInfo missingRule, bool healed, string message)
    {
        try
        {
            string normalizedAppIdentity = AppIdentity.NormalizeForStorage(missingRule.AppIdentity);
            string body = $"Lockdown detected a missing GarvaTor-managed rule: {missingRule.RuleName}. " + $"App: {AppIdentity.ToDisplay(normalizedAppIdentity)}. " + $"Action={missingRule.Action} Direction={missingRule.Direction} Protocol={missingRule.Protocol}.";
            if (!string.IsNullOrWhiteSpace(message))
                body = healed ? body + " Healed immediately: " + message.Trim() : body + " Heal failed: " + message.Trim();
            else
                body = healed ? body + " Healed immediately." : body + " Heal failed.";

            _criticalAlertStore.Raise("lockdown-managed-rule-missing::" + missingRule.RuleName, "Managed Rule Missing", body);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks run in this order: app identity, then action, then direction, then protocol. The
    /// first empty result sets the error and returns false, with request left null. For example,
    /// "block", "outbound" and "any" become Block, Out and All.
    /// </summary>
    private static bool TryBuildRestoreRequest(FirewallRuleInfo rule, out string profile, out FirewallRuleRequest request, out string error)
    {
        profile = ResolveProfileFromRuleName(rule.RuleName);
        error = string.Empty;
        request = null;
        string normalizedAppIdentity = AppIdentity.NormalizeForStorage(rule.AppIdentity);
        if (string.IsNullOrWhiteSpace(normalizedAppIdentity))
        {
            error = "Missing app identity.";
            return false;
        }

        string normalizedAction = NormalizeRuleAction(rule.Action);
        if (string.IsNullOrWhiteSpace(normalizedAction))
        {
            error = "Unsupported action '" + rule.Action + "'.";
            return false;
        }

        string normalizedDirection = NormalizeRuleDirection(rule.Direction);
        if (string.IsNullOrWhiteSpace(normalizedDirection))
        {
            error = "Unsupported direction '" + rule.Direction + "'.";
            return false;
        }

        string normalizedProtocol = NormalizeRuleProtocol(rule.Protocol);
        if (string.IsNullOrWhiteSpace(normalizedProtocol))
        {
            error = "Unsupported protocol '" + rule.Protocol + "'.";
            return false;
        }

        // A blank scope or blank ports default to "ANY". The last four request fields are always
        // "ANY".
        request = new FirewallRuleRequest(normalizedAppIdentity, normalizedAction, normalizedDirection, string.IsNullOrWhiteSpace(rule.Scope) ? "ANY" : rule.Scope, normalizedProtocol, profile, string.IsNullOrWhiteSpace(rule.Ports) ? "ANY" : rule.Ports, "ANY", "ANY", "ANY", "ANY");
        return true;
    }

    /// <summary>
    /// Builds an Allow request from a pending prompt, whatever its other fields say. Scope and
    /// ports are forced to ANY, and an unknown profile falls back to profile1.
    /// </summary>
    private static bool TryBuildExternalRuleRequest(PendingExternalRulePrompt prompt, string profile, out FirewallRuleRequest request, out string error)
    {
        request = null;
        error = string.Empty;
        string normalizedAppIdentity = AppIdentity.NormalizeForStorage(prompt.AppIdentity);
        if (string.IsNullOrWhiteSpace(normalizedAppIdentity))
        {
            error = "Missing app identity.";
            return false;
        }

        string normalizedDirection = NormalizeRuleDirection(prompt.Direction);
        if (string.IsNullOrWhiteSpace(normalizedDirection))
        {
            error = "Unsupported direction '" + prompt.Direction + "'.";
            return false;
        }

        string normalizedProtocol = NormalizeRuleProtocol(prompt.Protocol);
        if (string.IsNullOrWhiteSpace(normalizedProtocol))
        {
            error = "Unsupported protocol '" + prompt.Protocol + "'.";
            return false;
        }

        request = new FirewallRuleRequest(normalizedAppIdentity, "Allow", normalizedDirection, "ANY", normalizedProtocol, NormalizeProfile(profile), "ANY", "ANY", "ANY", "ANY", "ANY");
        return true;
    }

    /// <summary>
    /// Runs the same checks as the prompt overload, but on an existing rule. The rule's own action,
    /// scope and ports are ignored, so the result is always a broad Allow.
    /// </summary>
    private static bool TryBuildExternalRuleRequest(FirewallRuleInfo rule, string profile, out FirewallRuleRequest request, out string error)
    {
        request = null;
        error = string.Empty;
        string normalizedAppIdentity = AppIdentity.NormalizeForStorage(rule.AppIdentity);
        if (string.IsNullOrWhiteSpace(normalizedAppIdentity))
        {
            error = "Missing app identity.";
            return false;
        }

        string normalizedDirection = NormalizeRuleDirection(rule.Direction);
        if (string.IsNullOrWhiteSpace(normalizedDirection))
        {
            error = "Unsupported direction '" + rule.Direction + "'.";
            return false;
        }

        string normalizedProtocol = NormalizeRuleProtocol(rule.Protocol);
        if (string.IsNullOrWhiteSpace(normalizedProtocol))
        {
            error = "Unsupported protocol '" + rule.Protocol + "'.";
            return false;
        }

        request = new FirewallRuleRequest(normalizedAppIdentity, "Allow", normalizedDirection, "ANY", normalizedProtocol, NormalizeProfile(profile), "ANY", "ANY", "ANY", "ANY", "ANY");
        return true;
    }

    /// <summary>
    /// Reads the profile from the second dash-separated token. For example,
    /// "AppBlockGUI-P2-Out-Rabc" splits into four tokens with "P2" second, giving profile2. Fewer
    /// than four tokens, or any token other than P2 or P3, gives profile1.
    /// </summary>
    private static string ResolveProfileFromRuleName(string ruleName)
    {
        // Empty entries are dropped and tokens are trimmed, so doubled dashes or spaces don't
        // shift the token positions.
        string[] tokens = (ruleName ?? string.Empty).Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length >= 4)
        {
            string profileToken = tokens[1];
            if (profileToken.Equals("P2", StringComparison.OrdinalIgnoreCase))
                return "profile2";

            if (profileToken.Equals("P3", StringComparison.OrdinalIgnoreCase))
                return "profile3";
        }
        return "profile1";
    }

    /// <summary>
    /// Removes only enabled managed Block rules for the same app key that
    /// ShouldAutoReplaceManagedBlockRuleForAllow matches. A null request, an empty identity, or an
    /// unsupported direction or protocol returns success with no message. Failure is returned only
    /// when the query or the removal fails.
    /// </summary>
    private async Task<(bool Success, string Message)> RemoveConflictingManagedBlockRulesForAllowAsync(FirewallRuleRequest? request, CancellationToken cancellationToken)
    {
        if (request == null)
            return (true, string.Empty);

        string normalized = AppIdentity.NormalizeForStorage(request.AppIdentity ?? string.Empty);
        string normalizedAppKey = AppIdentity.NormalizeForKey(normalized);
        if (string.IsNullOrWhiteSpace(normalized) || string.IsNullOrWhiteSpace(normalizedAppKey))
            return (true, string.Empty);

        string requestedDirection = NormalizeRuleDirection(request.Direction);
        string requestedProtocol = NormalizeRuleProtocol(request.Protocol);
        string requestedScope = NormalizeRuleScope(request.Scope);
        // Ports go through the scope normalizer too, so a blank value, "*" or "Any" all compare as
        // ANY.
        string requestedPorts = NormalizeRuleScope(request.Ports);
        string requestedProfile = NormalizeProfile(request.Profile);
        if (string.IsNullOrWhiteSpace(requestedDirection) || string.IsNullOrWhiteSpace(requestedProtocol))
            return (true, string.Empty);

        IReadOnlyList<FirewallRuleInfo> appRules;
        try
        {
            appRules = await _firewallAdapter.QueryRulesForAppAsync(normalized, cancellationToken);
        }
        catch (Exception ex)
        {
            return (false, string.IsNullOrWhiteSpace(ex.Message) ? "Failed to inspect existing managed rules before importing the GarvaTor allow rule." : ex.Message);
        }

        // Rule names are trimmed, blanks are dropped, and duplicates are removed
        // case-insensitively, so each rule is asked to be removed once.
        List<string> conflictingRuleNames = appRules.Where(row => row != null && row.Enabled && IsExpectedManagedRule(row.RuleName, row.DisplayName) && AppIdentity.NormalizeForKey(row.AppIdentity).Equals(normalizedAppKey, StringComparison.OrdinalIgnoreCase) && ShouldAutoReplaceManagedBlockRuleForAllow(row, requestedDirection, requestedProtocol, requestedScope, requestedPorts, requestedProfile)).Select(row => (row.RuleName ?? string.Empty).Trim()).Where(ruleName => !string.IsNullOrWhiteSpace(ruleName)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (conflictingRuleNames.Count == 0)
            return (true, string.Empty);

        FirewallRuleRemovalResult removed = await _firewallAdapter.RemoveRulesByNameAsync(conflictingRuleNames, cancellationToken);
        // Any failure kind or any remaining name counts as failure even when Success is true. In
        // that case the stored state and records are left untouched.
        if (!removed.Success || removed.FailureKind != FirewallRuleRemovalFailureKind.None || removed.RemainingRuleNames.Count > 0)
            return (false, string.IsNullOrWhiteSpace(removed.Message) ? "Failed to remove conflicting block rule(s) before creating the GarvaTor allow rule." : removed.Message);

        // Rules that were removed and rules that were already absent are both treated as cleared,
        // so the stale state for both is dropped.
        List<string> clearedRuleNames = removed.RemovedRuleNames.Concat(removed.MissingRuleNames).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // State is saved only when the disabled-name set actually lost entries.
        if (RemoveDisabledRuleNames(clearedRuleNames) > 0)
            SaveState();

        if (_eventRepository != null)
        {
            // Repository errors are ignored at this point, because the firewall has already been
            // changed.
            try
            {
                if (clearedRuleNames.Count > 0)
                    await _eventRepository.MarkManagedRulesDeletedByNameAsync(clearedRuleNames, cancellationToken);
            }
            catch
            {
            }
        }

        NotifyManagedRulesMayHaveChanged();
        int removedCount = Math.Max(0, removed.RemovedRuleNames.Count);
        // For example, 2 removed gives "Removed 2 …". None removed but 1 already missing gives the
        // already-absent message. If neither happened, the message is empty. The result is always
        // success here.
        return removedCount > 0 ? (true, $"Removed {removedCount} conflicting block rule(s) before importing the allow rule.") : (removed.MissingRuleNames.Count <= 0 ? (true, string.Empty) : (true, $"Conflicting block rule entries were already absent; cleared {removed.MissingRuleNames.Count} stored state record(s)."));
    }

    /// <summary>
    /// Does nothing when there is no event repository. Throws when the app identity normalizes to
    /// empty. The two timestamp fields get the same round-trip ("O") UTC value.
    /// </summary>
    private async Task UpsertManagedRuleRecordAsync(FirewallRuleRequest request, string ruleName, string ruleId, CancellationToken cancellationToken)
    {
        if (_eventRepository == null)
            return;

        string normalized = AppIdentity.NormalizeForStorage(request.AppIdentity ?? string.Empty);
        string normalizedAppKey = AppIdentity.NormalizeForKey(normalized);
        if (string.IsNullOrWhiteSpace(normalized) || string.IsNullOrWhiteSpace(normalizedAppKey))
            throw new InvalidOperationException("Missing app identity.");

        string timestamp = DateTimeOffset.UtcNow.ToString("O");
        // The protocol is stored in its upper-case managed form, so "any" or an unsupported value
        // is stored as ALL rather than All.
        ManagedFirewallRuleRecord record = new ManagedFirewallRuleRecord(ruleId, ruleName, normalized, normalizedAppKey, NormalizeRuleAction(request.Action), NormalizeRuleDirection(request.Direction), NormalizeManagedProtocol(request.Protocol), NormalizeRuleScope(request.Scope), NormalizeRuleScope(request.Ports), NormalizeProfile(request.Profile), true, false, timestamp, timestamp, string.Empty);
        await _eventRepository.UpsertManagedRuleAsync(record, cancellationToken);
    }

    /// <summary>
    /// Gives a fixed id for the same normalized inputs, so recreating a rule with the same settings
    /// produces the same id and name. An unsupported action becomes Block and an unsupported
    /// direction becomes Out before hashing. The fields are joined with '|', hashed with SHA-256,
    /// and the first 24 hex characters are kept, lowercased.
    /// </summary>
    private static string BuildManagedRuleId(
        string appKey,
        string action,
        string direction,
        string protocol,
        string scope,
        string ports,
        string profile)
    {
        string payload = string.Join(
            '|',
            AppIdentity.NormalizeForKey(appKey),
            NormalizeRuleAction(action) is var normalizedAction && !string.IsNullOrWhiteSpace(normalizedAction) ? normalizedAction : "Block",
            NormalizeRuleDirection(direction) is var normalizedDirection && !string.IsNullOrWhiteSpace(normalizedDirection) ? normalizedDirection : "Out",
            NormalizeManagedProtocol(protocol),
            NormalizeRuleScope(scope),
            NormalizeRuleScope(ports),
            NormalizeProfile(profile));

        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes)[..24].ToLowerInvariant();
    }

    /// <summary>
    /// Builds Verb-Profile-Direction-R&amp;lt;id&amp;gt;. For example, "allow", "inbound", "2" and
    /// "a1-b2" give "AppAllowGUI-P2-In-Ra1b2". Any action other than Allow uses AppBlockGUI, and
    /// any direction other than In uses Out. Non-alphanumeric characters are removed from the id,
    /// and an empty id becomes twelve zeros. This always yields four dash tokens, with the profile
    /// second, which ResolveProfileFromRuleName depends on.
    /// </summary>
    internal static string BuildManagedRuleName(
        string action,
        string direction,
        string profile,
        string ruleId)
    {
        string normalizedAction = NormalizeRuleAction(action);
        string normalizedDirection = NormalizeRuleDirection(direction);
        string normalizedVerb = normalizedAction.Equals("Allow", StringComparison.OrdinalIgnoreCase)
            ? "AppAllowGUI"
            : "AppBlockGUI";
        string profileToken = ToRuleProfileToken(profile);
        string directionToken = normalizedDirection.Equals("In", StringComparison.OrdinalIgnoreCase)
            ? "In"
            : "Out";
        string idToken = new string((ruleId ?? string.Empty).Trim().Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(idToken))
            idToken = new string('0', 12);

        return $"{normalizedVerb}-{profileToken}-{directionToken}-R{idToken}";
    }

    /// <summary>
    /// The rule must be enabled, be a Block rule, and have the requested direction and profile. The
    /// profile comes from RuleName, or from DisplayName when RuleName is blank. A blanket block
    /// (All/ANY/ANY) always matches. Otherwise protocol, scope and ports must all match as text,
    /// ignoring case.
    /// </summary>
    private static bool ShouldAutoReplaceManagedBlockRuleForAllow(
        FirewallRuleInfo rule,
        string requestedDirection,
        string requestedProtocol,
        string requestedScope,
        string requestedPorts,
        string requestedProfile)
    {
        if (rule == null || !rule.Enabled)
            return false;

        if (!string.Equals(NormalizeRuleAction(rule.Action), "Block", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.Equals(NormalizeRuleDirection(rule.Direction), requestedDirection, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.Equals(NormalizeProfile(ResolveProfileFromRuleName(string.IsNullOrWhiteSpace(rule.RuleName) ? rule.DisplayName : rule.RuleName)), requestedProfile, StringComparison.OrdinalIgnoreCase))
            return false;

        // An unsupported rule protocol normalizes to empty and can never equal the requested
        // protocol, which the caller has already checked is not empty.
        string ruleProtocol = NormalizeRuleProtocol(rule.Protocol);
        string ruleScope = NormalizeRuleScope(rule.Scope);
        string rulePorts = NormalizeRuleScope(rule.Ports);
        bool coversAllTraffic = ruleProtocol.Equals("All", StringComparison.OrdinalIgnoreCase) && ruleScope.Equals("ANY", StringComparison.OrdinalIgnoreCase) && rulePorts.Equals("ANY", StringComparison.OrdinalIgnoreCase);
        return coversAllTraffic || ruleProtocol.Equals(requestedProtocol, StringComparison.OrdinalIgnoreCase) && ruleScope.Equals(requestedScope, StringComparison.OrdinalIgnoreCase) && rulePorts.Equals(requestedPorts, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "profile2", "p2" and "2" all map to profile2, and likewise for 3. Null, blank or any other
    /// value gives profile1.
    /// </summary>
    private static string NormalizeProfile(string profileRaw)
    {
        string lowerInvariant = (profileRaw ?? string.Empty).Trim().ToLowerInvariant();
        return lowerInvariant switch
        {
            "profile2" or "p2" or "2" => "profile2",
            "profile3" or "p3" or "3" => "profile3",
            _ => "profile1",
        };
    }

    /// <summary>
    /// Any value that normalizes to profile1, including unknown input, is shown as "Profile 1".
    /// </summary>
    private static string ToProfileDisplay(string profile)
    {
        return NormalizeProfile(profile) switch
        {
            "profile2" => "Profile 2",
            "profile3" => "Profile 3",
            _ => "Profile 1",
        };
    }

    /// <summary>
    /// Produces the P1/P2/P3 token that BuildManagedRuleName writes and ResolveProfileFromRuleName
    /// reads back.
    /// </summary>
    private static string ToRuleProfileToken(string profile)
    {
        return NormalizeProfile(profile) switch
        {
            "profile2" => "P2",
            "profile3" => "P3",
            _ => "P1",
        };
    }

    /// <summary>
    /// Anything other than allow or block, ignoring case and surrounding spaces, returns empty, and
    /// callers treat empty as unsupported.
    /// </summary>
    private static string NormalizeRuleAction(string value)
    {
        string lowerInvariant = (value ?? string.Empty).Trim().ToLowerInvariant();
        return lowerInvariant switch
        {
            "allow" => "Allow",
            "block" => "Block",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Accepts the short and long forms in either case, for example "Inbound" gives "In". Anything
    /// else returns empty.
    /// </summary>
    private static string NormalizeRuleDirection(string value)
    {
        string lowerInvariant = (value ?? string.Empty).Trim().ToLowerInvariant();
        return lowerInvariant switch
        {
            "out" or "outbound" => "Out",
            "in" or "inbound" => "In",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// "any" becomes All, and the ICMP v4 and v6 spellings both become ICMP, so they are not told
    /// apart afterwards. Anything else returns empty.
    /// </summary>
    private static string NormalizeRuleProtocol(string value)
    {
        string lowerInvariant = (value ?? string.Empty).Trim().ToLowerInvariant();
        return lowerInvariant switch
        {
            "all" or "any" => "All",
            "tcp" => "TCP",
            "udp" => "UDP",
            "icmp" or "icmpv4" or "icmpv6" => "ICMP",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// "tcp" gives TCP. "any" and unsupported values such as "gre" both give ALL, so they hash and
    /// store the same way.
    /// </summary>
    private static string NormalizeManagedProtocol(string value)
    {
        string protocol = NormalizeRuleProtocol(value);
        return !protocol.Equals("All", StringComparison.OrdinalIgnoreCase) ? (!string.IsNullOrWhiteSpace(protocol) ? protocol.ToUpperInvariant() : "ALL") : "ALL";
    }

    /// <summary>
    /// A blank value, "*" or "Any" gives ANY. Any other value is trimmed but keeps its case.
    /// </summary>
    private static string NormalizeRuleScope(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "ANY";

        string trimmed = value.Trim();
        return trimmed.Equals("*", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("Any", StringComparison.OrdinalIgnoreCase) ? "ANY" : trimmed;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased. For example, "GarvaTor Block Out" becomes
    /// "garvatorblockout".
    /// </summary>
    private static string NormalizeRuleLabel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        char[] labelChars = (value ?? string.Empty).Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray();
        return labelChars.Length == 0 ? string.Empty : new string(labelChars);
    }

    /// <summary>
    /// Matches when the label equals either the normalized rule name or the normalized display
    /// name.
    /// </summary>
    private static bool LabelMatchesRule(string normalizedLabel, FirewallRuleInfo? row)
    {
        if (string.IsNullOrWhiteSpace(normalizedLabel) || row == null)
            return false;

        string ruleNameLabel = NormalizeRuleLabel(row.RuleName);
        string displayNameLabel = NormalizeRuleLabel(row.DisplayName);
        return normalizedLabel.Equals(ruleNameLabel, StringComparison.OrdinalIgnoreCase) || normalizedLabel.Equals(displayNameLabel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The rule name is checked against the known name prefixes and LockdownServiceName first. The
    /// display name is then checked against the same prefixes plus "GarvaTor ", which is the
    /// display name that healing writes. If both are blank, the rule is not managed.
    /// </summary>
    private static bool IsExpectedManagedRule(string? ruleName, string? displayName = null)
    {
        string trimmedRuleName = ruleName?.Trim() ?? string.Empty;
        string trimmedDisplayName = displayName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmedRuleName) && string.IsNullOrWhiteSpace(trimmedDisplayName))
            return false;

        if (trimmedRuleName.StartsWith("AppAllowGUI-", StringComparison.OrdinalIgnoreCase) || trimmedRuleName.StartsWith("AppBlockGUI-", StringComparison.OrdinalIgnoreCase) || trimmedRuleName.StartsWith("AppPermAllowGUI-", StringComparison.OrdinalIgnoreCase) || trimmedRuleName.StartsWith("AppPermBlockGUI-", StringComparison.OrdinalIgnoreCase) || trimmedRuleName.StartsWith("AppTempAllowGUI-", StringComparison.OrdinalIgnoreCase) || trimmedRuleName.StartsWith("AppTempBlockGUI-", StringComparison.OrdinalIgnoreCase) || trimmedRuleName.StartsWith("AppTempBlockOnceGUI-", StringComparison.OrdinalIgnoreCase) || trimmedRuleName.StartsWith("GarvaTor-", StringComparison.OrdinalIgnoreCase) || trimmedRuleName.StartsWith(LockdownServiceName, StringComparison.OrdinalIgnoreCase))
            return true;

        return trimmedDisplayName.StartsWith("AppAllowGUI-", StringComparison.OrdinalIgnoreCase) || trimmedDisplayName.StartsWith("AppBlockGUI-", StringComparison.OrdinalIgnoreCase) || trimmedDisplayName.StartsWith("AppPermAllowGUI-", StringComparison.OrdinalIgnoreCase) || trimmedDisplayName.StartsWith("AppPermBlockGUI-", StringComparison.OrdinalIgnoreCase) || trimmedDisplayName.StartsWith("AppTempAllowGUI-", StringComparison.OrdinalIgnoreCase) || trimmedDisplayName.StartsWith("AppTempBlockGUI-", StringComparison.OrdinalIgnoreCase) || trimmedDisplayName.StartsWith("AppTempBlockOnceGUI-", StringComparison.OrdinalIgnoreCase) || trimmedDisplayName.StartsWith("GarvaTor-", StringComparison.OrdinalIgnoreCase) || trimmedDisplayName.StartsWith("GarvaTor ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes a deduplicated snapshot of the disabled-rule state and re-enables only the entries
    /// this file recognizes as managed. Any exception returns 0.
    /// </summary>
    private async Task<int> ReenableExpectedManagedDisabledRulesAsync(CancellationToken cancellationToken)
    {
        List<string> snapshot = SnapshotDisabledRuleNames().Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (snapshot.Count == 0)
            return 0;

        try
        {
            (_, _, _, int reenabledCount) = await RestoreDisabledRuleNamesAsync(snapshot, cancellationToken, row => IsExpectedManagedRule(row.RuleName, row.DisplayName));
            return reenabledCount;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Does the same for names supplied by the caller. A null or empty collection returns 0 without
    /// calling the firewall.
    /// </summary>
    private async Task<int> ReenableExpectedManagedRuleNamesAsync(IReadOnlyCollection<string>? ruleNames, CancellationToken cancellationToken)
    {
        if (ruleNames == null || ruleNames.Count == 0)
            return 0;

        try
        {
            (_, _, _, int reenabledCount) = await RestoreDisabledRuleNamesAsync(ruleNames, cancellationToken, row => IsExpectedManagedRule(row.RuleName, row.DisplayName));
            return reenabledCount;
        }
        catch
        {
            return 0;
        }
    }
}
