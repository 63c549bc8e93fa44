/*
 * Holds the helpers the partial command dispatcher uses around each request: dispatch counters,
 * command-name gates for license and firewall control, and a per-app text summary of firewall
 * rules. TrackDispatch writes the counters and last-command state, and GetLastDispatchCommand and
 * GetLastDispatchUtcIso read them back, using the same lock and Interlocked calls.
 * BuildRuleSummaryMap sorts one profile's enabled rules into four action/direction buckets per
 * normalized app key and renders each app as text. It also stores each summary under a "suffix:"
 * path key, so TryGetRuleSummary can find the same executable whether it is given as a device path
 * or a drive-letter path. The Normalize helpers turn free-form strings into the fixed tokens that
 * both the summary and BuildManagedRuleId's hash depend on, and the active profile is read and
 * written only under _profileSync.
 */
using System.Text.Json;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage.Repositories;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Counts every command in _dispatchTotal and stamps the time, then adds to one category
    /// counter; command names are matched exactly and case-sensitively.
    /// </summary>
    private void TrackDispatch(string command)
    {
        Interlocked.Increment(ref _dispatchTotal);
        Interlocked.Exchange(ref _lastDispatchUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // Written under _dispatchSync, the same lock GetLastDispatchCommand reads under, so the
        // two always pair up.
        lock (_dispatchSync)
        {
            _lastDispatchCommand = command;
        }

        // A command named in no case counts only toward the total. Note that get_license_status
        // and the network-health queries fall into the query-apps counter, not a counter of their
        // own.
        switch (command)
        {
            case "get_status_probe":
            case "get_status":
                Interlocked.Increment(ref _dispatchGetStatus);
                break;

            case "query_apps":
            case "query_app_rules":
            case "query_profile_rules":
            case "query_port_blocks":
            case "query_network_health_targets":
            case "query_network_health_series":
            case "get_license_status":
                Interlocked.Increment(ref _dispatchQueryApps);
                break;

            case "query_dns_events":
            case "query_events":
            case "query_app_detail_events":
            case "query_blocklist_hits":
                Interlocked.Increment(ref _dispatchQueryEvents);
                break;

            case "enable_our_rules":
            case "allow_locked_app":
            case "undo_rule_change":
            case "force_resync":
            case "reset_firewall_defaults":
            case "set_default_outbound":
            case "set_lockdown_enabled":
            case "set_blocklist_config":
            case "set_app_prompt_prefs":
            case "upsert_app_rule":
            case "set_ipv6_block_mode":
            case "set_blocklist_level":
            case "remove_rule_by_name":
            case "clear_profile_rules":
            case "set_lockdown_mode":
            case "refresh_blocklist":
            case "upsert_port_block":
            case "delete_port_block":
            case "clear_dns_history":
            case "optimize_database":
            case "resolve_external_rule_prompt":
            case "upsert_network_health_target":
            case "delete_network_health_target":
            case "set_stateful_flow_recording":
            case "reset_network_health_target":
            case "set_active_profile":
            case "set_retention_days":
            case "set_firewall_profiles_enabled":
            case "allow_external_rule_name":
            case "remove_our_rules_for_app":
            case "reset_firewall_all_rules":
            case "set_service_stop_lock":
            case "set_blocklist_enabled":
            case "refresh_spamhaus_drop":
            case "create_one_shot_block":
            case "cleanup_orphaned_apps":
            case "activate_license_code":
            case "set_exclude_local_host_permanent_storage":
            case "set_content_filter_config":
            case "set_spamhaus_drop_enabled":
            case "create_temporary_allow":
            case "create_temporary_block":
            case "clear_history":
                Interlocked.Increment(ref _dispatchMutating);
                break;
        }
    }

    /// <summary>
    /// Returns true with a ready "LicenseRequired" failure only when the command is on the
    /// license-protected list and the license manager refuses it. On false the caller must not use
    /// the response.
    /// </summary>
    private bool TryRejectProtectedCommandForInactiveLicense(string command, out ServiceResponse response)
    {
        // The out value must be assigned on every path; it carries a real response only when the
        // method returns true.
        response = null!;
        if (!IsLicenseProtectedCommand(command))
        {
            return false;
        }

        if (_licenseManager.IsProtectedActionAllowed(out var license))
        {
            return false;
        }

        // The denial reuses the snapshot from the license check, so the message and the attached
        // data describe the same license state.
        response = new ServiceResponse(
            false,
            license.StatusMessage,
            "LicenseRequired",
            BuildLicenseSnapshotData(license));
        return true;
    }

    /// <summary>
    /// This list is kept separately from IsLicenseProtectedCommand and from the TrackDispatch
    /// switch. For example, set_lockdown_mode is license-protected but not listed here, so a new
    /// command must be added to each list it belongs to.
    /// </summary>
    private static bool RequiresFirewallControlGate(string command)
    {
        return command is
            "set_firewall_profiles_enabled"
            or "set_default_outbound"
            or "enable_our_rules"
            or "set_active_profile"
            or "allow_locked_app"
            or "remove_our_rules_for_app"
            or "remove_rule_by_name"
            or "reset_firewall_all_rules"
            or "reset_firewall_defaults"
            or "set_service_stop_lock"
            or "allow_external_rule_name"
            or "resolve_external_rule_prompt"
            or "set_stateful_flow_recording"
            or "set_ipv6_block_mode"
            or "set_app_prompt_prefs"
            or "create_temporary_allow"
            or "create_temporary_block"
            or "create_one_shot_block"
            or "upsert_app_rule"
            or "undo_rule_change"
            or "upsert_port_block"
            or "delete_port_block"
            or "force_resync"
            or "clear_profile_rules";
    }

    /// <summary>
    /// Read-only queries and activate_license_code are absent, so they still run while the license
    /// is inactive. reset_firewall_defaults is also absent here, although reset_firewall_all_rules
    /// is listed.
    /// </summary>
    private static bool IsLicenseProtectedCommand(string command)
    {
        return command is
            "set_firewall_profiles_enabled"
            or "set_default_outbound"
            or "enable_our_rules"
            or "set_active_profile"
            or "set_lockdown_enabled"
            or "set_lockdown_mode"
            or "allow_locked_app"
            or "allow_external_rule_name"
            or "resolve_external_rule_prompt"
            or "set_service_stop_lock"
            or "set_stateful_flow_recording"
            or "set_exclude_local_host_permanent_storage"
            or "set_ipv6_block_mode"
            or "set_blocklist_enabled"
            or "set_blocklist_level"
            or "set_blocklist_config"
            or "refresh_blocklist"
            or "set_content_filter_config"
            or "set_spamhaus_drop_enabled"
            or "refresh_spamhaus_drop"
            or "set_app_prompt_prefs"
            or "create_temporary_allow"
            or "create_temporary_block"
            or "create_one_shot_block"
            or "upsert_app_rule"
            or "undo_rule_change"
            or "upsert_port_block"
            or "remove_our_rules_for_app"
            or "remove_rule_by_name"
            or "delete_port_block"
            or "clear_profile_rules"
            or "force_resync"
            or "reset_firewall_all_rules"
            or "clear_history"
            or "clear_dns_history"
            or "cleanup_orphaned_apps"
            or "set_retention_days"
            or "optimize_database";
    }

    private static Dictionary<string, string> BuildLicenseSnapshotData(LicenseStatusSnapshot license)
    {
        // Keys compare case-insensitively. Booleans render through ToString as "True" or "False",
        // and the remaining seconds are clamped at zero, so a snapshot reporting -30 sends "0".
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["licenseActive"] = license.IsActive.ToString(),
            ["licenseMode"] = license.Mode,
            ["licenseIsTrial"] = license.IsTrial.ToString(),
            ["licenseCustomer"] = license.Customer,
            ["licenseEmail"] = license.Email,
            ["licenseEdition"] = license.Edition,
            ["licenseId"] = license.LicenseId,
            ["licenseTrialStartedUtc"] = license.TrialStartedUtc,
            ["licenseTrialExpiresUtc"] = license.TrialExpiresUtc,
            ["licenseExpiresUtc"] = license.ExpiresUtc,
            ["licenseRemainingSeconds"] = Math.Max(0L, license.RemainingSeconds).ToString(),
            ["licenseFeaturesCsv"] = license.FeaturesCsv,
            ["licenseStatusMessage"] = license.StatusMessage,
            ["licenseCurrentMachineHash"] = license.CurrentMachineHash,
            ["licenseBoundMachineHash"] = license.BoundMachineHash,
            ["licenseMachineMatch"] = license.MachineMatch.ToString()
        };
    }

    private string GetLastDispatchCommand()
    {
        // Uses the lock that TrackDispatch writes under.
        lock (_dispatchSync)
        {
            return _lastDispatchCommand;
        }
    }

    private string GetLastDispatchUtcIso()
    {
        // A value of zero or below means no dispatch has been recorded yet, and the method returns
        // an empty string.
        var ts = Interlocked.Read(ref _lastDispatchUnixMs);
        if (ts <= 0)
        {
            return string.Empty;
        }

        // FromUnixTimeMilliseconds throws for values outside DateTimeOffset's range; such values
        // also yield an empty string instead of an exception.
        try
        {
            // "O" is the round-trip ISO 8601 format, so the offset is included.
            return DateTimeOffset.FromUnixTimeMilliseconds(ts).ToString("O");
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns all targets, enabled or not. Only when the repository holds none does it insert one
    /// default target first.
    /// </summary>
    private async Task<IReadOnlyList<NetworkHealthTargetRecord>> EnsureDefaultNetworkHealthTargetAsync(
        CancellationToken cancellationToken)
    {
        var targets = await _eventRepository.QueryNetworkHealthTargetsAsync(enabledOnly: false, cancellationToken);
        if (targets.Count > 0)
        {
            return targets;
        }

        await _eventRepository.UpsertNetworkHealthTargetAsync(
            new NetworkHealthTargetRecord(0, "Google DNS", "8.8.8.8", false, string.Empty, string.Empty),
            cancellationToken);

        // Queries again after the insert, so the caller gets the record as the repository stored
        // it rather than the in-memory one built with 0 as its first value.
        return await _eventRepository.QueryNetworkHealthTargetsAsync(enabledOnly: false, cancellationToken);
    }

    /// <summary>
    /// Builds a map from normalized app key to a summary such as "Block Out TCP,UDP [Ports] | Allow
    /// In All". Every app also gets a second entry under its "suffix:" path key, as long as no
    /// other app has taken that key first.
    /// </summary>
    private static Dictionary<string, string> BuildRuleSummaryMap(IReadOnlyList<FirewallRuleInfo> rules, string profile)
    {
        var normalizedProfile = NormalizeProfile(profile);
        var buckets = new Dictionary<string, Dictionary<string, RuleSummaryBucket>>(StringComparer.OrdinalIgnoreCase);

        foreach (var rule in rules)
        {
            // Disabled rules and blocklist-managed rules are left out of the summary.
            if (!rule.Enabled || IsBlocklistRuleName(rule.RuleName))
            {
                continue;
            }

            // Rules from other profiles, and rules whose names start with one of the three
            // temporary GUI prefixes, are also skipped.
            if (!RuleBelongsToProfile(rule.RuleName, normalizedProfile) ||
                rule.RuleName.StartsWith("AppTempAllowGUI", StringComparison.OrdinalIgnoreCase) ||
                rule.RuleName.StartsWith("AppTempBlockGUI", StringComparison.OrdinalIgnoreCase) ||
                rule.RuleName.StartsWith("AppTempBlockOnceGUI", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var action = NormalizeAction(rule.Action);
            var direction = NormalizeDirection(rule.Direction);
            // Only allow/block actions and in/out directions are summarized; for example a
            // direction of "both" normalizes to null and drops the rule.
            if (action is null || direction is null)
            {
                continue;
            }

            var identity = AppIdentity.NormalizeForKey(rule.AppIdentity);
            if (string.IsNullOrWhiteSpace(identity))
            {
                continue;
            }

            var protocol = NormalizeProtocol(rule.Protocol);
            // Each new app starts with all four buckets, so every rule's key lands in one of them,
            // because the action is always Allow or Block and the direction is always Out or In.
            if (!buckets.TryGetValue(identity, out var app))
            {
                app = new Dictionary<string, RuleSummaryBucket>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Block|Out"] = new RuleSummaryBucket(),
                    ["Block|In"] = new RuleSummaryBucket(),
                    ["Allow|Out"] = new RuleSummaryBucket(),
                    ["Allow|In"] = new RuleSummaryBucket()
                };
                buckets[identity] = app;
            }

            var key = $"{action}|{direction}";
            if (!app.TryGetValue(key, out var bucket))
            {
                bucket = new RuleSummaryBucket();
                app[key] = bucket;
            }

            bucket.Protocols.Add(protocol);
            // A remote scope of blank, "*" or "any" marks the bucket as covering any address;
            // every other scope value is collected for display.
            var scope = NormalizeScope(rule.Scope);
            if (scope.Equals("ANY", StringComparison.OrdinalIgnoreCase))
            {
                bucket.HasAnyScopeRule = true;
            }
            else
            {
                bucket.ScopedValues.Add(scope);
            }

            // Ports go through the same normalizer, so any port value other than blank, "*" or
            // "any" adds the "Ports" tag.
            if (!NormalizeScope(rule.Ports).Equals("ANY", StringComparison.OrdinalIgnoreCase))
            {
                bucket.HasPortScopedRule = true;
            }
        }

        var summaryMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (identity, bucketsByType) in buckets)
        {
            var parts = new List<string>();
            // Parts are appended in a fixed order (Block Out, Block In, Allow Out, Allow In), so
            // summaries read the same way for every app.
            AppendRulePart(parts, "Block", "Out", bucketsByType);
            AppendRulePart(parts, "Block", "In", bucketsByType);
            AppendRulePart(parts, "Allow", "Out", bucketsByType);
            AppendRulePart(parts, "Allow", "In", bucketsByType);
            var summary = parts.Count == 0 ? "None" : string.Join(" | ", parts);
            summaryMap[identity] = summary;

            // The exact key is always overwritten, but a suffix key keeps the first summary
            // written. When two apps share a path suffix, whichever identity is enumerated first
            // wins.
            var pathSuffixKey = BuildPathSuffixLookupKey(identity);
            if (!string.IsNullOrWhiteSpace(pathSuffixKey) && !summaryMap.ContainsKey(pathSuffixKey))
            {
                summaryMap[pathSuffixKey] = summary;
            }
        }

        return summaryMap;
    }

    /// <summary>
    /// Looks up four keys in order, and a stored empty or whitespace summary counts as a miss: the
    /// normalized key, its suffix key, the normalized rule target, and the target's suffix key.
    /// </summary>
    private static bool TryGetRuleSummary(IReadOnlyDictionary<string, string> summaryMap, string appIdentity, out string summary)
    {
        summary = string.Empty;
        var key = AppIdentity.NormalizeForKey(appIdentity);
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        if (summaryMap.TryGetValue(key, out var exact) && !string.IsNullOrWhiteSpace(exact))
        {
            summary = exact;
            return true;
        }

        var pathSuffixKey = BuildPathSuffixLookupKey(key);
        if (!string.IsNullOrWhiteSpace(pathSuffixKey) &&
            summaryMap.TryGetValue(pathSuffixKey, out var pathSuffixSummary) &&
            !string.IsNullOrWhiteSpace(pathSuffixSummary))
        {
            summary = pathSuffixSummary;
            return true;
        }

        // Built from the raw identity, not from the normalized key, and normalized again so it
        // matches keys stored by BuildRuleSummaryMap.
        var target = AppIdentity.NormalizeForKey(AppIdentity.GetRuleTarget(appIdentity));
        if (!string.IsNullOrWhiteSpace(target))
        {
            if (summaryMap.TryGetValue(target, out var targetSummary) && !string.IsNullOrWhiteSpace(targetSummary))
            {
                summary = targetSummary;
                return true;
            }

            var targetPathSuffixKey = BuildPathSuffixLookupKey(target);
            if (!string.IsNullOrWhiteSpace(targetPathSuffixKey) &&
                summaryMap.TryGetValue(targetPathSuffixKey, out var targetPathSuffixSummary) &&
                !string.IsNullOrWhiteSpace(targetPathSuffixSummary))
            {
                summary = targetPathSuffixSummary;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches in three stages: exact key, then equal normalized rule targets, then equal path
    /// suffixes. All comparisons ignore case, and an empty key on either side never matches.
    /// </summary>
    private static bool AppIdentityKeyMatches(string leftKey, string rightKey)
    {
        if (string.IsNullOrWhiteSpace(leftKey) || string.IsNullOrWhiteSpace(rightKey))
        {
            return false;
        }

        if (leftKey.Equals(rightKey, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var leftTarget = AppIdentity.NormalizeForKey(AppIdentity.GetRuleTarget(leftKey));
        var rightTarget = AppIdentity.NormalizeForKey(AppIdentity.GetRuleTarget(rightKey));
        if (!string.IsNullOrWhiteSpace(leftTarget) &&
            !string.IsNullOrWhiteSpace(rightTarget) &&
            leftTarget.Equals(rightTarget, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var leftPathSuffix = ExtractComparablePathSuffix(leftKey);
        var rightPathSuffix = ExtractComparablePathSuffix(rightKey);
        if (string.IsNullOrWhiteSpace(leftPathSuffix) || string.IsNullOrWhiteSpace(rightPathSuffix))
        {
            return false;
        }

        return leftPathSuffix.Equals(rightPathSuffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The "suffix:" prefix keeps these keys apart from plain identity keys in the same summary
    /// map.
    /// </summary>
    private static string BuildPathSuffixLookupKey(string appKey)
    {
        var pathSuffix = ExtractComparablePathSuffix(appKey);
        return string.IsNullOrWhiteSpace(pathSuffix)
            ? string.Empty
            : $"suffix:{pathSuffix}";
    }

    /// <summary>
    /// Reduces a key's rule target to a path without volume or drive, so one executable reached in
    /// different ways compares equal. For example, a normalized key
    /// \device\harddiskvolume3\tools\app.exe and c:\tools\app.exe both give \tools\app.exe.
    /// </summary>
    private static string ExtractComparablePathSuffix(string appKey)
    {
        var normalized = AppIdentity.NormalizeForKey(AppIdentity.GetRuleTarget(appKey));
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // The two four-character prefixes are removed before any other check, so \\?\c:\x.exe is
        // then handled like c:\x.exe.
        if (normalized.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            normalized.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            normalized = normalized[4..];
        }

        // Service identities and "system" have no file path, so they return empty and can never
        // match by suffix.
        if (normalized.StartsWith("svc:", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("system", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        const string devicePrefix = @"\device\harddiskvolume";
        // Skips the volume number's digits; the path is returned from the backslash onward.
        // Without a backslash after the digits, it falls through to the checks below.
        if (normalized.StartsWith(devicePrefix, StringComparison.OrdinalIgnoreCase))
        {
            var idx = devicePrefix.Length;
            while (idx < normalized.Length && char.IsDigit(normalized[idx]))
            {
                idx++;
            }

            if (idx < normalized.Length && normalized[idx] == '\\')
            {
                return normalized[idx..];
            }
        }

        // A drive-letter path drops the letter and colon; a bare "c:" has no tail and yields
        // empty.
        if (normalized.Length >= 2 && normalized[1] == ':')
        {
            var tail = normalized[2..];
            if (string.IsNullOrWhiteSpace(tail))
            {
                return string.Empty;
            }

            return tail.StartsWith(@"\", StringComparison.Ordinal) ? tail : @"\" + tail;
        }

        // Anything else is kept, with a leading backslash added if needed, so "app.exe" becomes
        // \app.exe.
        return normalized.StartsWith(@"\", StringComparison.Ordinal) ? normalized : @"\" + normalized;
    }

    private static void AppendRulePart(
        List<string> parts,
        string action,
        string direction,
        Dictionary<string, RuleSummaryBucket> buckets)
    {
        var key = $"{action}|{direction}";
        if (!buckets.TryGetValue(key, out var bucket) || bucket.Protocols.Count == 0)
        {
            return;
        }

        var protocols = bucket.Protocols;
        string protocolText;
        // ALL is written when a rule gave a blank or unrecognized protocol, and it overrides any
        // specific protocols in the same bucket.
        if (protocols.Contains("ALL"))
        {
            protocolText = "All";
        }
        else
        {
            // TCP and UDP come first, then the rest alphabetically; for example the protocols
            // ICMP, UDP and TCP render as "TCP,UDP,ICMP".
            var parsed = new List<string>();
            if (protocols.Contains("TCP")) parsed.Add("TCP");
            if (protocols.Contains("UDP")) parsed.Add("UDP");
            parsed.AddRange(protocols
                .Where(x => x != "TCP" && x != "UDP")
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            protocolText = string.Join(",", parsed);
        }

        var detailTokens = new List<string>(2);
        // A rule open to any address makes scoped values irrelevant, so no scope is shown.
        // Otherwise exactly one collected value is printed as-is, and more than one becomes
        // "Scoped".
        if (!bucket.HasAnyScopeRule)
        {
            if (bucket.ScopedValues.Count == 1)
            {
                detailTokens.Add(bucket.ScopedValues.First());
            }
            else if (bucket.ScopedValues.Count > 1)
            {
                detailTokens.Add("Scoped");
            }
        }

        if (bucket.HasPortScopedRule)
        {
            detailTokens.Add("Ports");
        }

        var qualifier = detailTokens.Count == 0
            ? string.Empty
            : $" [{string.Join("; ", detailTokens)}]";
        parts.Add($"{action} {direction} {protocolText}{qualifier}");
    }

    /// <summary>
    /// Value must be non-null and is not trimmed, so " allow" returns null.
    /// </summary>
    private static string? NormalizeAction(string value)
    {
        if (value.Equals("allow", StringComparison.OrdinalIgnoreCase))
        {
            return "Allow";
        }

        if (value.Equals("block", StringComparison.OrdinalIgnoreCase))
        {
            return "Block";
        }

        return null;
    }

    private static bool IsAllowVerdict(string verdict)
    {
        // Null is tolerated and surrounding spaces are trimmed; both "allow" and "allowed" count,
        // in any case.
        var normalized = (verdict ?? string.Empty).Trim();
        return normalized.Equals("allow", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("allowed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Negative byte counts are clamped to zero. When neither side has bytes, the event counts as
    /// one unit on its direction, so it still shows up in usage; for example (0, 0, "inbound")
    /// gives (1, 0), while an unknown direction gives (0, 0).
    /// </summary>
    private static (long InBytes, long OutBytes) ResolveUsageForEvent(long inBytesRaw, long outBytesRaw, string directionRaw)
    {
        var inBytes = Math.Max(0, inBytesRaw);
        var outBytes = Math.Max(0, outBytesRaw);
        if (inBytes > 0 || outBytes > 0)
        {
            return (inBytes, outBytes);
        }

        var normalizedDirection = NormalizeDirection(directionRaw ?? string.Empty);
        if (string.Equals(normalizedDirection, "In", StringComparison.OrdinalIgnoreCase))
        {
            return (1, 0);
        }

        if (string.Equals(normalizedDirection, "Out", StringComparison.OrdinalIgnoreCase))
        {
            return (0, 1);
        }

        return (0, 0);
    }

    /// <summary>
    /// Falls back to event counts when no bytes were recorded; for example 0 bytes with inAllow 3,
    /// inBlock 2 and outAllow 1 gives (5, 1).
    /// </summary>
    private static (long InBytes, long OutBytes) ResolveUsageForApp(
        long inBytesRaw,
        long outBytesRaw,
        int inAllow,
        int outAllow,
        int inBlock,
        int outBlock)
    {
        var inBytes = Math.Max(0, inBytesRaw);
        var outBytes = Math.Max(0, outBytesRaw);
        if (inBytes > 0 || outBytes > 0)
        {
            return (inBytes, outBytes);
        }

        // Casting before the addition makes the sum a long, so two counts near int.MaxValue cannot
        // overflow.
        var inCount = (long)Math.Max(0, inAllow) + Math.Max(0, inBlock);
        var outCount = (long)Math.Max(0, outAllow) + Math.Max(0, outBlock);
        return (inCount, outCount);
    }

    /// <summary>
    /// Lists the flow states that have a positive count, separated by spaces, e.g. (2, 0, 5) gives
    /// "Initiate Stateful"; all zeros give an empty string.
    /// </summary>
    private static string BuildFlowStatesSummary(int initiateCount, int replyCount, int statefulCount)
    {
        var parts = new List<string>(3);
        if (initiateCount > 0)
        {
            parts.Add("Initiate");
        }

        if (replyCount > 0)
        {
            parts.Add("Reply");
        }

        if (statefulCount > 0)
        {
            parts.Add("Stateful");
        }

        return string.Join(' ', parts);
    }

    /// <summary>
    /// Value must be non-null and is not trimmed. "both" and any other word return null.
    /// </summary>
    private static string? NormalizeDirection(string value)
    {
        if (value.Equals("out", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("outbound", StringComparison.OrdinalIgnoreCase))
        {
            return "Out";
        }

        if (value.Equals("in", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("inbound", StringComparison.OrdinalIgnoreCase))
        {
            return "In";
        }

        return null;
    }

    /// <summary>
    /// Blank and unrecognized values, e.g. "gre", become ALL, which the summary renders as "All".
    /// ICMP is also accepted by protocol number 1.
    /// </summary>
    private static string NormalizeProtocol(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "ALL";
        }

        if (value.Equals("tcp", StringComparison.OrdinalIgnoreCase))
        {
            return "TCP";
        }

        if (value.Equals("udp", StringComparison.OrdinalIgnoreCase))
        {
            return "UDP";
        }

        if (value.Equals("icmp", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("icmpv4", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("1", StringComparison.OrdinalIgnoreCase))
        {
            return "ICMP";
        }

        return "ALL";
    }

    /// <summary>
    /// Shared by remote scopes and port lists; blank, "*" and "any" collapse to ANY, and any other
    /// value is trimmed but keeps its case.
    /// </summary>
    private static string NormalizeScope(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "ANY";
        }

        var normalized = value.Trim();
        if (normalized.Equals("*", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Any", StringComparison.OrdinalIgnoreCase))
        {
            return "ANY";
        }

        return normalized;
    }

    /// <summary>
    /// Comma lists are parsed item by item and de-duplicated, e.g. "in, outbound, IN" gives ["In",
    /// "Out"]. Unknown items add nothing, so input with no recognized item yields an empty list.
    /// </summary>
    private static List<string> ParseDirections(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Equals("both", StringComparison.OrdinalIgnoreCase))
        {
            return ["In", "Out"];
        }

        if (normalized.Equals("in", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("inbound", StringComparison.OrdinalIgnoreCase))
        {
            return ["In"];
        }

        if (normalized.Equals("out", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("outbound", StringComparison.OrdinalIgnoreCase))
        {
            return ["Out"];
        }

        if (normalized.Contains(','))
        {
            return normalized
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .SelectMany(ParseDirections)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        return [];
    }

    private string ResolveProfileArg(Dictionary<string, string> args)
    {
        // Without a "profile" argument the current active profile is used. A given value is
        // normalized, so an unrecognized name selects profile1.
        if (!TryGetString(args, "profile", out var value))
        {
            return GetActiveProfile();
        }

        return NormalizeProfile(value);
    }

    private string GetActiveProfile()
    {
        // _activeProfile is only read and written under _profileSync.
        lock (_profileSync)
        {
            return _activeProfile;
        }
    }

    private void SetActiveProfile(string profile)
    {
        lock (_profileSync)
        {
            // Stored normalized, so _activeProfile always holds profile1, profile2 or profile3.
            _activeProfile = NormalizeProfile(profile);
        }
    }

    /// <summary>
    /// Trims and accepts long or short forms in any case, e.g. " P3 " gives profile3. Null, blank
    /// or unknown input falls back to profile1.
    /// </summary>
    private static string NormalizeProfile(string? profileRaw)
    {
        var value = (profileRaw ?? string.Empty).Trim();
        if (value.Equals("profile2", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("p2", StringComparison.OrdinalIgnoreCase))
        {
            return "profile2";
        }

        if (value.Equals("profile3", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("p3", StringComparison.OrdinalIgnoreCase))
        {
            return "profile3";
        }

        return "profile1";
    }

    private static string NormalizeIpv6BlockMode(string? raw)
    {
        // Input is lowercased before matching, so the mode constants can only match if they are
        // lowercase too. "all" is treated as the external mode, and unrecognized input returns an
        // empty string.
        var normalized = (raw ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            Ipv6BlockModeOff => Ipv6BlockModeOff,
            Ipv6BlockModeExternal => Ipv6BlockModeExternal,
            "all" => Ipv6BlockModeExternal,
            _ => string.Empty
        };
    }

    private static string DescribeIpv6BlockMode(string mode)
    {
        // Any mode other than external, including unrecognized input, is described as disabled.
        return NormalizeIpv6BlockMode(mode) == Ipv6BlockModeExternal
            ? "External IPv6 blocking enabled."
            : "IPv6 blocking disabled.";
    }

    private static string ToProfileDisplay(string profile)
    {
        return NormalizeProfile(profile) switch
        {
            "profile2" => "Profile 2",
            "profile3" => "Profile 3",
            _ => "Profile 1"
        };
    }

    private static string ToRuleProfileToken(string profile)
    {
        // Short token used in rule names; FromRuleNameToProfile maps it back.
        return NormalizeProfile(profile) switch
        {
            "profile2" => "P2",
            "profile3" => "P3",
            _ => "P1"
        };
    }

    private static string FromRuleNameToProfile(string ruleName)
    {
        // Uppercased so "p2" and "P2" both resolve; a missing or unknown token gives profile1.
        var token = ExtractRuleProfileToken(ruleName).ToUpperInvariant();
        return token switch
        {
            "P2" => "profile2",
            "P3" => "profile3",
            _ => "profile1"
        };
    }

    /// <summary>
    /// Builds a deterministic ID from the normalized rule fields, so inputs differing only in case,
    /// spacing or "*" versus "any" give the same ID. An unrecognized action falls back to Block and
    /// an unrecognized direction to Out. Changing any normalizer or the field order changes the ID
    /// produced for the same inputs.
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
        var key = AppIdentity.NormalizeForKey(appKey);
        var normalizedAction = NormalizeAction(action) ?? "Block";
        var normalizedDirection = NormalizeDirection(direction) ?? "Out";
        var normalizedProtocol = NormalizeProtocol(protocol);
        var normalizedScope = NormalizeScope(scope);
        var normalizedPorts = NormalizeScope(ports);
        var normalizedProfile = NormalizeProfile(profile);
        var material = string.Join('|', key, normalizedAction, normalizedDirection, normalizedProtocol, normalizedScope, normalizedPorts, normalizedProfile);
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material));
        // ToHexString gives 64 uppercase characters; the first 24 (96 bits of the hash) are kept
        // and lowercased.
        return Convert.ToHexString(hash)[..24].ToLowerInvariant();
    }
}
