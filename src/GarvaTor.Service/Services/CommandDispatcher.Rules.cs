/*
 * Handlers for commands that change or read the firewall's on/off and default-outbound state, the
 * GarvaTor-managed rules, the active profile and each app's prompt preferences. Each handler
 * validates its arguments, calls _firewallAdapter, and only after the adapter succeeds updates the
 * stored rule ledgers in _eventRepository. It then calls OnFirewallRulesMutated and, where stored
 * rows changed wholesale, ClearQueryCaches, and answers a ServiceResponse whose Data carries the
 * resulting values. Handlers that add or remove individual rules take a foreground mutation lease.
 * They snapshot the affected (app, profile) rules before and after the change and log the pair as
 * an undo record, so the snapshots must bracket the firewall call.
 */
using System.Globalization;
using System.Text.Json;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Service.Services;

/// <summary>
/// Handlers for the firewall-state, profile, app-rule, undo and prompt-preference commands. The
/// gated ones run under _firewallControlGate (DispatchAsync), so they call no method that takes it.
/// </summary>
public sealed partial class CommandDispatcher
{
    /// <summary>
    /// The desired value is persisted before the firewall is changed, so startup
    /// (ServiceStartupCoordinator) and the lockdown guardian replay what was asked for.
    /// </summary>
    private async Task<ServiceResponse> HandleSetFirewallProfilesEnabledAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        // A missing or unparsable flag is rejected before anything is stored or changed.
        if (!TryGetBool(args, "enabled", out var enabled))
        {
            return new ServiceResponse(false, "Missing or invalid 'enabled' (true/false).", "ValidationFailed");
        }

        // A failed write returns before the adapter is called, so neither the stored desired value
        // nor the firewall has changed.
        if (!_runtimeState.TrySetDesiredProfilesEnabled(enabled, out var persistError))
        {
            return new ServiceResponse(false, "Failed to persist desired firewall profile state: " + persistError);
        }

        // A failed apply does not roll back the persisted desired value, so the next replay will
        // try it again.
        var result = await _firewallAdapter.SetProfilesEnabledAsync(enabled, cancellationToken);
        // Data echoes the requested value rather than a re-read of the firewall, even when the
        // update failed.
        return new ServiceResponse(result.Success, result.Message, result.Success ? null : "FirewallUpdateFailed", new Dictionary<string, string>
        {
            ["firewallProfilesEnabled"] = enabled.ToString()
        });
    }

    /// <summary>
    /// Like HandleSetFirewallProfilesEnabledAsync: the desired value is persisted first.
    /// </summary>
    private async Task<ServiceResponse> HandleSetDefaultOutboundAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryGetBool(args, "block", out var block))
        {
            return new ServiceResponse(false, "Missing or invalid 'block' (true/false).", "ValidationFailed");
        }

        if (!_runtimeState.TrySetDesiredDefaultOutboundBlock(block, out var persistError))
        {
            return new ServiceResponse(false, "Failed to persist desired default outbound: " + persistError);
        }

        var result = await _firewallAdapter.SetDefaultOutboundAsync(block, cancellationToken);
        // "Block" and "Allow" are the same spellings HandleResetFirewallDefaultsAsync reads back
        // from GetStateAsync.
        return new ServiceResponse(result.Success, result.Message, result.Success ? null : "FirewallUpdateFailed", new Dictionary<string, string>
        {
            ["defaultOutbound"] = block ? "Block" : "Allow"
        });
    }

    /// <summary>
    /// The adapter switches every rule of ours except blocklist rules, so the stored managed rules
    /// take the same enabled flag; profile switches read that flag.
    /// </summary>
    private async Task<ServiceResponse> HandleEnableOurRulesAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryGetBool(args, "enabled", out var enabled))
        {
            return new ServiceResponse(false, "Missing or invalid 'enabled' (true/false).", "ValidationFailed");
        }

        // The firewall is switched first; on failure the stored enabled flags are left as they
        // were.
        var result = await _firewallAdapter.EnableOurRulesAsync(enabled, cancellationToken);
        if (!result.Success)
        {
            return new ServiceResponse(false, result.Message, "FirewallUpdateFailed");
        }

        // Blocklist rule names are dropped here to mirror the adapter's scope, so stored blocklist
        // rows keep their own flag.
        var names = (await _eventRepository.QueryManagedRulesAsync(false, cancellationToken))
            .Select(x => x.RuleName)
            .Where(x => !IsBlocklistRuleName(x))
            .ToList();
        // updatedCount is the repository's count, which can differ from the number of names passed
        // in.
        var updated = await _eventRepository.SetManagedRulesEnabledByNameAsync(names, enabled, cancellationToken);
        OnFirewallRulesMutated();
        return new ServiceResponse(true, result.Message, null, new Dictionary<string, string>
        {
            ["ourRulesEnabled"] = enabled.ToString(),
            ["updatedCount"] = updated.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Windows defaults drop every rule and reset the profiles and the default outbound, so the
    /// stored managed rules are marked deleted and the desired state takes the values now in force;
    /// otherwise startup and the lockdown guardian would put the old ones back.
    /// </summary>
    private async Task<ServiceResponse> HandleResetFirewallDefaultsAsync(CancellationToken cancellationToken)
    {
        var result = await _firewallAdapter.ResetToWindowsDefaultsAsync(cancellationToken);
        if (!result.Success)
        {
            return new ServiceResponse(false, result.Message, "FirewallUpdateFailed");
        }

        // Stored rows are marked deleted only after the firewall reset succeeded.
        var removed = await MarkAllManagedRulesDeletedAsync(cancellationToken);
        // The state is re-read rather than assumed, so the desired values match whatever defaults
        // the system applied.
        var state = await _firewallAdapter.GetStateAsync(cancellationToken, includeOurRules: false);
        // A failed write is ignored here; the reset has already happened and the response still
        // reports success.
        _runtimeState.TrySetDesiredProfilesEnabled(state.ProfilesEnabled, out _);
        // Only "Block" or "Allow" (any case) updates the desired outbound; any other reported
        // value leaves the previously desired setting in place.
        if (state.DefaultOutbound.Equals("Block", StringComparison.OrdinalIgnoreCase) || state.DefaultOutbound.Equals("Allow", StringComparison.OrdinalIgnoreCase))
        {
            _runtimeState.TrySetDesiredDefaultOutboundBlock(state.DefaultOutbound.Equals("Block", StringComparison.OrdinalIgnoreCase), out _);
        }

        ClearQueryCaches();
        OnFirewallRulesMutated();
        return new ServiceResponse(true, result.Message, null, new Dictionary<string, string>
        {
            ["managedRulesRemoved"] = removed.ToString(CultureInfo.InvariantCulture),
            ["firewallProfilesEnabled"] = state.ProfilesEnabled.ToString(),
            ["defaultOutbound"] = state.DefaultOutbound
        });
    }

    private async Task<ServiceResponse> HandleResetFirewallAllRulesAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        // The flag is optional: absent means false, present but not true/false is a
        // ValidationFailed.
        var preserveBlocklistRules = false;
        if (args.ContainsKey("preserveBlocklistRules") && !TryGetBool(args, "preserveBlocklistRules", out preserveBlocklistRules))
        {
            return new ServiceResponse(false, "Invalid 'preserveBlocklistRules' (true/false).", "ValidationFailed");
        }

        var result = await _firewallAdapter.ResetAllRulesAsync(cancellationToken, preserveBlocklistRules);
        if (!result.Success)
        {
            return new ServiceResponse(false, result.Message, "FirewallUpdateFailed");
        }

        var removed = await MarkAllManagedRulesDeletedAsync(cancellationToken);
        ClearQueryCaches();
        OnFirewallRulesMutated();
        // removedCount is what the adapter removed from the firewall; managedRulesRemoved is how
        // many stored managed rows were marked deleted, so the two can differ.
        return new ServiceResponse(true, result.Message, null, new Dictionary<string, string>
        {
            ["removedCount"] = result.RemovedCount.ToString(CultureInfo.InvariantCulture),
            ["managedRulesRemoved"] = removed.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Both resets remove the port blocks from the firewall too, so the stored ones are marked
    /// deleted with the managed rules; the count is that of the managed rules.
    /// </summary>
    private async Task<int> MarkAllManagedRulesDeletedAsync(CancellationToken cancellationToken)
    {
        // Port-block rows are marked deleted but not counted in the returned total.
        var portBlocks = (await _eventRepository.QueryPortBlockRulesAsync(false, cancellationToken)).Select(x => x.RuleName).ToList();
        if (portBlocks.Count > 0)
        {
            await _eventRepository.MarkPortBlockRulesDeletedByNameAsync(portBlocks, cancellationToken);
        }

        var names = (await _eventRepository.QueryManagedRulesAsync(false, cancellationToken)).Select(x => x.RuleName).ToList();
        // With no stored names the repository is not called and 0 is returned.
        return names.Count == 0 ? 0 : await _eventRepository.MarkManagedRulesDeletedByNameAsync(names, cancellationToken);
    }

    /// <summary>
    /// The profile is taken only once the firewall switch succeeded; it lives in memory only.
    /// </summary>
    private async Task<ServiceResponse> HandleSetActiveProfileAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        // Only presence is checked here; ResolveProfileArg turns the raw value into the profile
        // used below.
        if (!TryGetString(args, "profile", out _))
        {
            return new ServiceResponse(false, "Missing 'profile'.", "ValidationFailed");
        }

        var profile = ResolveProfileArg(args);
        // The profile switch is applied to the firewall before SetActiveProfile, so a failure
        // leaves the previous profile active.
        var result = await ApplyActiveProfileAsync(profile, cancellationToken);
        if (result.Success)
        {
            SetActiveProfile(profile);
        }

        // GetActiveProfile is read after the attempt, so a failed switch reports the profile still
        // in force.
        return new ServiceResponse(result.Success, result.Message, result.Success ? null : "FirewallUpdateFailed", new Dictionary<string, string>
        {
            ["activeProfile"] = GetActiveProfile()
        });
    }

    /// <summary>
    /// Served from the managed-rules cache while it is fresh, else from storage (which then fills
    /// the cache).
    /// </summary>
    private async Task<ServiceResponse> HandleQueryProfileRulesAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        var profile = ResolveProfileArg(args);
        if (!TryGetManagedRulesCache(out var rules))
        {
            // Rows are mapped to FirewallRuleInfo before caching, so the cache and this handler
            // share that shape.
            rules = (await _eventRepository.QueryManagedRulesAsync(false, cancellationToken)).Select(ToFirewallRuleInfo).ToList();
            SetManagedRulesCache(rules);
        }

        // Only rules that can take part in a profile switch and whose name places them in the
        // requested profile are listed.
        var items = rules.Where(x => IsProfileSwitchCandidateRule(x) && RuleBelongsToProfile(x.RuleName, profile)).ToList();
        return BuildRuleListResponse(items, profile, new Dictionary<string, string>());
    }

    /// <summary>
    /// The items are all the app's managed rules; ruleSummary describes those enabled in the
    /// requested profile.
    /// </summary>
    private async Task<ServiceResponse> HandleQueryAppRulesAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        // The normalized key must be non-blank, so a value that normalizes to whitespace is
        // rejected like a missing one.
        if (!TryGetString(args, "appIdentity", out var appIdentity) || string.IsNullOrWhiteSpace(AppIdentity.NormalizeForKey(appIdentity)))
        {
            return new ServiceResponse(false, "Missing 'appIdentity'.", "ValidationFailed");
        }

        var forceRefresh = false;
        // forceRefresh is optional and defaults to false; a present but unparsable value is
        // rejected.
        if (args.ContainsKey("forceRefresh") && !TryGetBool(args, "forceRefresh", out forceRefresh))
        {
            return new ServiceResponse(false, "Invalid 'forceRefresh' (true/false).", "ValidationFailed");
        }

        var profile = ResolveProfileArg(args);
        var rules = await GetExactRulesForAppAsync(appIdentity, cancellationToken, forceRefresh);
        // The bool result is not checked, so summary carries whatever TryGetRuleSummary leaves in
        // it when the app has no entry.
        TryGetRuleSummary(BuildRuleSummaryMap(rules, profile), appIdentity, out var summary);
        return BuildRuleListResponse(rules, profile, new Dictionary<string, string> { ["ruleSummary"] = summary });
    }

    private static ServiceResponse BuildRuleListResponse(IReadOnlyList<FirewallRuleInfo> items, string profile, Dictionary<string, string> data)
    {
        // The caller's dictionary is filled in place, and these three keys overwrite any of the
        // same name it already holds.
        data["profile"] = profile;
        data["count"] = items.Count.ToString(CultureInfo.InvariantCulture);
        data["itemsJson"] = JsonSerializer.Serialize(items, IpcJson.SerializerOptions);
        // The message counts the listed items, e.g. three rules give "3 rule(s).".
        return new ServiceResponse(true, $"{items.Count} rule(s).", null, data);
    }

    /// <summary>
    /// Removes the profile's switchable managed rules from the firewall, marks the confirmed ones
    /// deleted and logs a "Rule Delete" undo record.
    /// </summary>
    private async Task<ServiceResponse> HandleClearProfileRulesAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        var profile = ResolveProfileArg(args);
        // The lease is held until the method returns, covering the read, the firewall removal and
        // the undo record.
        using var _ = await TryEnterForegroundMutationLeaseAsync("clear_profile_rules", cancellationToken);
        var rows = (await _eventRepository.QueryManagedRulesAsync(false, cancellationToken))
            .Where(x => NormalizeProfile(x.Profile).Equals(profile, StringComparison.Ordinal) && IsProfileSwitchCandidateRuleName(x.RuleName))
            .ToList();
        // Names are trimmed and de-duplicated ignoring case, so " Rule1" and "rule1" become one
        // name; the full rows are kept for undo grouping.
        var names = rows.Select(x => x.RuleName.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With nothing to clear the firewall is not called and no undo record is made.
        if (names.Count == 0)
        {
            return new ServiceResponse(true, $"{ToProfileDisplay(profile)} has no rules to clear.", null, new Dictionary<string, string>
            {
                ["profile"] = profile,
                ["removedCount"] = "0"
            });
        }

        return await RemoveRulesWithUndoAsync(names, rows, profile, cancellationToken);
    }

    /// <summary>
    /// Removes rules by name from the firewall; names the adapter confirms gone are marked deleted
    /// in every rule ledger, and the app/profile groups of the removed managed rules are logged as
    /// a "Rule Delete" undo record.
    /// </summary>
    private async Task<ServiceResponse> RemoveRulesWithUndoAsync(
        IReadOnlyCollection<string> names,
        IReadOnlyList<ManagedFirewallRuleRecord> managedRows,
        string? profile,
        CancellationToken cancellationToken)
    {
        // This snapshot must be taken before the removal, because the undo record compares it with
        // the state afterwards.
        var beforeRules = await QueryUndoGroupRulesAsync(managedRows, cancellationToken);
        var removeResult = await _firewallAdapter.RemoveRulesByNameAsync(names, cancellationToken);
        // Only names the adapter confirms as deleted are marked in storage; names it could not
        // remove stay live in every ledger.
        var confirmed = GetConfirmedDeletedRuleNames(removeResult);
        if (confirmed.Count > 0)
        {
            // The same confirmed list goes to all three ledgers, because a name may belong to any
            // of them.
            await _eventRepository.MarkManagedRulesDeletedByNameAsync(confirmed, cancellationToken);
            await _eventRepository.MarkPortBlockRulesDeletedByNameAsync(confirmed, cancellationToken);
            await _eventRepository.MarkBlocklistRulesDeletedByNameAsync(confirmed, cancellationToken);
        }

        var afterRules = await QueryUndoGroupRulesAsync(managedRows, cancellationToken);
        // The undo record is written whether the removal fully succeeded or not, from whatever the
        // after-snapshot shows.
        var undoId = await CreateRuleChangeUndoRecordAsync("Rule Delete", profile, beforeRules, afterRules, cancellationToken);
        OnFirewallRulesMutated();
        var data = new Dictionary<string, string>
        {
            ["removedCount"] = removeResult.RemovedRuleNames.Count.ToString(CultureInfo.InvariantCulture),
            ["undoId"] = undoId.ToString(CultureInfo.InvariantCulture)
        };
        // Removals not tied to one profile omit the "profile" key entirely.
        if (profile is not null)
        {
            data["profile"] = profile;
        }

        return IsConfirmedRuleRemoval(removeResult)
            ? new ServiceResponse(true, removeResult.Message, null, data)
            : new ServiceResponse(false, removeResult.Message, "FirewallUpdateFailed", data);
    }

    /// <summary>
    /// The current undo-supported rules of every (app, profile) group the given rows belong to,
    /// the unit BuildRuleChangeUndoPlanAsync checks and restores.
    /// </summary>
    private async Task<List<ManagedFirewallRuleRecord>> QueryUndoGroupRulesAsync(IEnumerable<ManagedFirewallRuleRecord> rows, CancellationToken cancellationToken)
    {
        var result = new List<ManagedFirewallRuleRecord>();
        // A blank AppKey falls back to AppIdentity before normalizing. Distinct on the (AppKey,
        // Profile) pair means In and Out rows of one app in one profile produce a single query.
        var groups = rows
            .Select(x => (AppKey: AppIdentity.NormalizeForKey(string.IsNullOrWhiteSpace(x.AppKey) ? x.AppIdentity : x.AppKey), Profile: NormalizeProfile(x.Profile)))
            .Distinct();
        foreach (var group in groups)
        {
            result.AddRange(await QueryUndoAppProfileRulesAsync(group.AppKey, group.Profile, cancellationToken));
        }

        return result;
    }

    /// <summary>
    /// One named managed rule per direction ("both" gives In and Out), named from its stable id so
    /// repeating a request updates the same rule, then a "Rule Add" undo record for the app's
    /// rules in that profile.
    /// </summary>
    private async Task<ServiceResponse> HandleUpsertAppRuleAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        // The TryGet results are ignored; the check below rejects blank keys, unknown actions and
        // empty direction lists instead.
        TryGetString(args, "appIdentity", out var rawAppIdentity);
        var appIdentity = AppIdentity.NormalizeForStorage(rawAppIdentity);
        var appKey = AppIdentity.NormalizeForKey(appIdentity);
        TryGetString(args, "action", out var rawAction);
        var action = NormalizeAction(rawAction);
        TryGetString(args, "direction", out var rawDirection);
        var directions = ParseDirections(rawDirection);
        if (string.IsNullOrWhiteSpace(appKey) || action is null || directions.Count == 0)
        {
            return new ServiceResponse(false, "Missing or invalid 'appIdentity', 'action' (allow/block) or 'direction' (in/out/both).", "ValidationFailed");
        }

        TryGetString(args, "protocol", out var rawProtocol);
        TryGetString(args, "scope", out var rawScope);
        TryGetString(args, "ports", out var rawPorts);
        var protocol = NormalizeProtocol(rawProtocol);
        var scope = NormalizeScope(rawScope);
        // Ports go through the same normalizer as scope.
        var ports = NormalizeScope(rawPorts);
        var profile = ResolveProfileArg(args);

        // The lease is taken after validation, so rejected requests never wait for it.
        using var _ = await TryEnterForegroundMutationLeaseAsync("upsert_app_rule", cancellationToken);
        // The before-snapshot covers the app's rules in this profile only, the same group the
        // after-snapshot reads.
        var beforeRules = await QueryUndoAppProfileRulesAsync(appKey, profile, cancellationToken);
        var ruleNames = new List<string>();
        foreach (var direction in directions)
        {
            // The id is built from every field of the rule, so the same request yields the same
            // name and the upsert overwrites rather than duplicates; "both" runs this loop twice,
            // once for In and once for Out.
            var ruleId = BuildManagedRuleId(appKey, action, direction, protocol, scope, ports, profile);
            var ruleName = LockdownGuardian.BuildManagedRuleName(action, direction, profile, ruleId);
            var request = new FirewallRuleRequest(appIdentity, action, direction, scope, protocol, profile, ports);
            var upsert = await _firewallAdapter.UpsertNamedRuleAsync(ruleName, ruleName, request, cancellationToken);
            // When a later direction fails, the earlier ones stay in the firewall and in storage,
            // so listeners are still notified; no undo record is written on this path.
            if (!upsert.Success)
            {
                if (ruleNames.Count > 0)
                {
                    OnFirewallRulesMutated();
                }

                return new ServiceResponse(false, upsert.Message, "FirewallUpdateFailed");
            }

            // One round-trip ("O") UTC timestamp is used for both time fields of the record.
            var nowUtc = DateTimeOffset.UtcNow.ToString("O");
            await _eventRepository.UpsertManagedRuleAsync(new ManagedFirewallRuleRecord(
                ruleId, ruleName, appIdentity, appKey, action, direction, protocol, scope, ports, profile, true, false, nowUtc, nowUtc, string.Empty), cancellationToken);
            ruleNames.Add(ruleName);
        }

        // The after-snapshot now includes the rules just upserted, which the "Rule Add" undo
        // record compares with beforeRules.
        var afterRules = await QueryUndoAppProfileRulesAsync(appKey, profile, cancellationToken);
        var undoId = await CreateRuleChangeUndoRecordAsync("Rule Add", profile, beforeRules, afterRules, cancellationToken);
        OnFirewallRulesMutated();
        return new ServiceResponse(true, $"Saved {ruleNames.Count} rule(s) for {AppIdentity.ToDisplay(appIdentity)} in {ToProfileDisplay(profile)}.", null, new Dictionary<string, string>
        {
            ["ruleNamesCsv"] = string.Join(",", ruleNames),
            ["profile"] = profile,
            ["undoId"] = undoId.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Removes every rule of ours bound to the app, in all profiles, and logs the app's managed
    /// rules as a "Rule Delete" undo record.
    /// </summary>
    private async Task<ServiceResponse> HandleRemoveOurRulesForAppAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        TryGetString(args, "appIdentity", out var rawAppIdentity);
        var appIdentity = AppIdentity.NormalizeForStorage(rawAppIdentity);
        var appKey = AppIdentity.NormalizeForKey(appIdentity);
        // An identity that normalizes to a blank key is rejected before the lease is taken.
        if (string.IsNullOrWhiteSpace(appKey))
        {
            return new ServiceResponse(false, "Missing 'appIdentity'.", "ValidationFailed");
        }

        using var _ = await TryEnterForegroundMutationLeaseAsync("remove_our_rules_for_app", cancellationToken);
        // The snapshot spans every profile of the app, which is why the undo record below is
        // created with a null profile.
        var beforeRules = await _eventRepository.QueryManagedRulesForAppAsync(appKey, false, cancellationToken);
        var result = await _firewallAdapter.RemoveOurRulesForAppAsync(appIdentity, cancellationToken);
        // On failure nothing in storage is marked deleted.
        if (!result.Success)
        {
            return new ServiceResponse(false, result.Message, "FirewallUpdateFailed");
        }

        // All stored rules for the app are marked deleted, independent of how many the adapter
        // reported removing.
        await _eventRepository.MarkManagedRulesDeletedForAppAsync(appKey, cancellationToken);
        var afterRules = await _eventRepository.QueryManagedRulesForAppAsync(appKey, false, cancellationToken);
        var undoId = await CreateRuleChangeUndoRecordAsync("Rule Delete", null, beforeRules, afterRules, cancellationToken);
        OnFirewallRulesMutated();
        return new ServiceResponse(true, result.Message, null, new Dictionary<string, string>
        {
            ["removedCount"] = result.RemovedCount.ToString(CultureInfo.InvariantCulture),
            ["undoId"] = undoId.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// NotFound when the firewall held no rule of that name.
    /// </summary>
    private async Task<ServiceResponse> HandleRemoveRuleByNameAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryGetString(args, "ruleName", out var ruleName))
        {
            return new ServiceResponse(false, "Missing 'ruleName'.", "ValidationFailed");
        }

        using var _ = await TryEnterForegroundMutationLeaseAsync("remove_rule_by_name", cancellationToken);
        // named holds the stored rows with exactly this name, and is empty for a rule found in
        // none of the ledgers.
        var named = await QueryUndoRulesByExactNameAsync([ruleName], cancellationToken);
        // The profile comes from the first stored match; an unknown name leaves it null, so the
        // response omits "profile".
        var response = await RemoveRulesWithUndoAsync([ruleName], named, named.Count > 0 ? NormalizeProfile(named[0].Profile) : null, cancellationToken);
        // Data is always filled by RemoveRulesWithUndoAsync, and counts are written with the
        // invariant culture, so the "0" comparison is exact; a removal that succeeded but removed
        // nothing becomes NotFound, while failures pass through unchanged.
        return response.Success && response.Data!["removedCount"] == "0"
            ? new ServiceResponse(false, $"Rule '{ruleName}' was not found.", "NotFound", response.Data)
            : response;
    }

    private async Task<ServiceResponse> HandleGetAppPromptPrefsAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryGetString(args, "appIdentity", out var appIdentity) || string.IsNullOrWhiteSpace(AppIdentity.NormalizeForKey(appIdentity)))
        {
            return new ServiceResponse(false, "Missing 'appIdentity'.", "ValidationFailed");
        }

        // The raw identity is passed on, not its normalized form, matching what
        // HandleSetAppPromptPrefsAsync stores.
        var prefs = await _eventRepository.GetAppPromptPrefsAsync(appIdentity, cancellationToken);
        return new ServiceResponse(true, "ok", null, new Dictionary<string, string>
        {
            ["notifyIn"] = prefs.NotifyIn.ToString(),
            ["notifyOut"] = prefs.NotifyOut.ToString()
        });
    }

    private async Task<ServiceResponse> HandleSetAppPromptPrefsAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        // All three arguments are required together; any one missing or unparsable rejects the
        // whole request.
        if (!TryGetString(args, "appIdentity", out var appIdentity) || string.IsNullOrWhiteSpace(AppIdentity.NormalizeForKey(appIdentity))
            || !TryGetBool(args, "notifyIn", out var notifyIn) || !TryGetBool(args, "notifyOut", out var notifyOut))
        {
            return new ServiceResponse(false, "Missing or invalid 'appIdentity', 'notifyIn' or 'notifyOut' (true/false).", "ValidationFailed");
        }

        // The preferences are stored under the identity as given, the same form
        // HandleGetAppPromptPrefsAsync reads with.
        await _eventRepository.SetAppPromptPrefsAsync(appIdentity, notifyIn, notifyOut, cancellationToken);
        return new ServiceResponse(true, $"Saved prompt preferences for {AppIdentity.ToDisplay(appIdentity)}.", null, new Dictionary<string, string>
        {
            ["notifyIn"] = notifyIn.ToString(),
            ["notifyOut"] = notifyOut.ToString()
        });
    }
}
