/*
 * Settles the user's answer to a pending prompt about a firewall rule made by another program, as
 * part of LockdownGuardian. A delete removes the rule by name, falls back to a label lookup of
 * live rules when that name does not remove it, and closes matching TCP connections. A keep builds
 * an GarvaTor allow request from the prompt, or from a live rule found by label. It creates a
 * permanent named rule or a temporary one, then removes the original rule and disabled sibling
 * rules with the same app and fields. Rules without an app are kept as rule-name overrides
 * instead. Both paths end by clearing pending prompts, allowed and disabled rule names and the
 * detected app, saving state when those sets changed, and notifying that firewall rules may have
 * changed.
 */
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Service.Services;

public sealed partial class LockdownGuardian
{
    /// <summary>
    /// Settles a pending prompt for a firewall rule made by another program. "delete" removes the
    /// rule and closes its TCP connections. "keep" and "keep_temp" first create an GarvaTor allow
    /// rule and only then remove the original, so traffic is never left without the replacement in
    /// place.
    /// </summary>
    public async Task<(bool Success, string Message)> ResolveExternalRulePromptAsync(
        string ruleName,
        string decision,
        string profile,
        int temporaryAllowMinutes,
        CancellationToken cancellationToken)
    {
        // Null and surrounding spaces are dropped first, so the pending-prompt lookup and every
        // later removal use one canonical name.
        var normalizedRuleName = (ruleName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedRuleName))
        {
            return (false, "Invalid rule name.");
        }

        // The decision is matched case-insensitively, and "allow_temp" and "temporary_allow" are
        // treated as aliases of "keep_temp".
        var normalizedDecision = (decision ?? string.Empty).Trim().ToLowerInvariant();
        if (normalizedDecision is "allow_temp" or "temporary_allow")
        {
            normalizedDecision = "keep_temp";
        }

        if (normalizedDecision is not ("keep" or "delete" or "keep_temp"))
        {
            return (false, "Decision must be keep, keep_temp, or delete.");
        }

        var isTemporaryAllow = normalizedDecision == "keep_temp";
        // Zero or negative minutes mean the default of 15, and the result is then kept between 1
        // and 1440 (one day). For example, 0 gives 15, 30 stays 30, and 5000 becomes 1440.
        var tempMinutes = Math.Clamp(temporaryAllowMinutes <= 0 ? 15 : temporaryAllowMinutes, 1, 24 * 60);

        // The prompt may be null when nothing is pending under this name. The code still goes on,
        // and falls back to a label lookup where it needs rule details.
        PendingExternalRulePrompt? prompt;
        lock (_externalRulePromptSync)
        {
            _pendingExternalRulePrompts.TryGetValue(normalizedRuleName, out prompt);
        }

        // An empty key, from a missing prompt or one without an app, skips the detected-app
        // cleanup at the end of both paths.
        var promptAppIdentity = AppIdentity.NormalizeForStorage(prompt?.AppIdentity ?? string.Empty);
        var promptAppKey = AppIdentity.NormalizeForKey(promptAppIdentity);

        if (normalizedDecision == "delete")
        {
            var removed = await _firewallAdapter.RemoveRulesByNameAsync([normalizedRuleName], cancellationToken);
            var resolvedRuleRows = Array.Empty<FirewallRuleInfo>();
            var resolvedRuleNames = Array.Empty<string>();
            // Removal by the plain name counts as failed when the call failed, when nothing was
            // removed and the name was reported missing, or when some name is still present. In
            // those cases the live rules are looked up by label and removed by their real names.
            if (!removed.Success
                || (removed.RemovedRuleNames.Count == 0 && removed.MissingRuleNames.Count > 0)
                || removed.RemainingRuleNames.Count > 0)
            {
                resolvedRuleRows = await ResolveExternalPromptRuleRowsByLabelAsync(normalizedRuleName, prompt, cancellationToken);
                resolvedRuleNames = resolvedRuleRows
                    .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.RuleName))
                    .Select(x => x.RuleName.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                if (resolvedRuleNames.Length > 0)
                {
                    removed = await _firewallAdapter.RemoveRulesByNameAsync(resolvedRuleNames, cancellationToken);
                }

                // After the retry, removal is accepted only when nothing remains and the message
                // says "not found". For example, a first call that reports the rule missing, with
                // no label match to retry, is treated as already removed.
                if (!removed.Success || removed.RemainingRuleNames.Count > 0)
                {
                    var normalizedMessage = removed.Message ?? string.Empty;
                    var canTreatAsAlreadyRemoved = removed.RemainingRuleNames.Count == 0
                                                   && normalizedMessage.Contains("not found", StringComparison.OrdinalIgnoreCase);
                    if (!canTreatAsAlreadyRemoved)
                    {
                        return (false, string.IsNullOrWhiteSpace(removed.Message)
                            ? "Failed to remove rule."
                            : removed.Message);
                    }
                }
            }

            var closedCount = 0;
            var closeSummary = string.Empty;
            // Connections are closed for the label-resolved rows when there are any. Otherwise
            // they are closed for the prompt's own rule details. When neither exists, no
            // connections are closed.
            if (resolvedRuleRows.Length > 0)
            {
                foreach (var row in resolvedRuleRows)
                {
                    var closeResult = await _firewallAdapter.CloseMatchingTcpConnectionsAsync(row, cancellationToken);
                    closedCount += Math.Max(0, closeResult.ClosedCount);
                    // Only the last row's message is kept, and the loop stops at the first failed
                    // close, returning before the bookkeeping below.
                    closeSummary = (closeResult.Message ?? string.Empty).Trim();
                    if (!closeResult.Success)
                    {
                        return (false, string.IsNullOrWhiteSpace(closeSummary)
                            ? "Removed the external rule, but failed to close matching TCP connections."
                            : closeSummary);
                    }
                }
            }
            else if (prompt is not null)
            {
                var closeResult = await _firewallAdapter.CloseMatchingTcpConnectionsAsync(prompt.ToRuleInfo(enabled: false), cancellationToken);
                closedCount = Math.Max(0, closeResult.ClosedCount);
                closeSummary = (closeResult.Message ?? string.Empty).Trim();
                if (!closeResult.Success)
                {
                    return (false, string.IsNullOrWhiteSpace(closeSummary)
                        ? "Removed the external rule, but failed to close matching TCP connections."
                        : closeSummary);
                }
            }

            // The typed name is always included with the resolved names, so the tracking state for
            // both is cleared. For example, resolved ["A","a","B"] plus typed "X" gives
            // ["A","B","X"].
            var cleanupCandidates = resolvedRuleNames.Length > 0
                ? resolvedRuleNames
                    .Concat(new[] { normalizedRuleName })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                : [normalizedRuleName];

            var removedDisabled = RemoveDisabledRuleNames(cleanupCandidates);
            var removedAllow = RemoveAllowedExternalRuleNames(cleanupCandidates);
            // State is saved only when the allowed or disabled name sets changed.
            var removedDeleteState = removedAllow > 0 || removedDisabled > 0;
            RemovePendingExternalRulePrompt(normalizedRuleName);
            foreach (var candidate in resolvedRuleNames)
            {
                RemovePendingExternalRulePrompt(candidate);
            }
            if (!string.IsNullOrWhiteSpace(promptAppKey))
            {
                RemoveDetectedExternalAppByKey(promptAppKey);
            }
            if (removedDeleteState)
            {
                SaveState();
            }

            // Listeners are notified only when a firewall rule was actually removed or a
            // disabled-name record was dropped.
            if (removed.RemovedRuleNames.Count > 0 || removedDisabled > 0)
            {
                NotifyFirewallRulesMayHaveChanged();
            }

            // This reflects the last removal call, which may be the retry by resolved names.
            var removeStatus = removed.RemovedRuleNames.Count > 0
                ? $"Removed external rule {normalizedRuleName}."
                : $"External rule {normalizedRuleName} was already absent.";

            if (closedCount > 0)
            {
                return (true, $"{removeStatus} Closed {closedCount} matching TCP connection(s).");
            }

            // The close message is appended unless it is the stock "No matching active TCP
            // connections." reply.
            if (!string.IsNullOrWhiteSpace(closeSummary)
                && !closeSummary.Equals("No matching active TCP connections.", StringComparison.OrdinalIgnoreCase))
            {
                return (true, removeStatus + " " + closeSummary);
            }

            return (true, removeStatus);
        }

        FirewallRuleRequest? managedRequest = null;
        var buildError = string.Empty;
        var resolvedOriginalRuleRowsForImport = Array.Empty<FirewallRuleInfo>();
        var resolvedOriginalRuleNamesForImport = Array.Empty<string>();
        // The prompt is tried first. When it is missing or cannot produce a request, the first
        // live non-GarvaTor rule found by label is used as the template. The names found here are
        // kept so the removal below does not need to query again.
        if (prompt is null || !TryBuildExternalRuleRequest(prompt, profile, out managedRequest, out buildError))
        {
            resolvedOriginalRuleRowsForImport = await ResolveExternalPromptRuleRowsByLabelAsync(normalizedRuleName, prompt, cancellationToken);
            resolvedOriginalRuleNamesForImport = resolvedOriginalRuleRowsForImport
                .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.RuleName))
                .Select(x => x.RuleName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var representative = resolvedOriginalRuleRowsForImport.FirstOrDefault();
            // With no representative row, the second build is skipped, so buildError still holds
            // the prompt's error. When there was no prompt, it is empty and the generic message is
            // returned.
            if (representative is null || !TryBuildExternalRuleRequest(representative, profile, out managedRequest, out buildError))
            {
                // A rule without an application cannot be replaced by an app-scoped allow, so it
                // is kept by name instead. The other build errors are returned as failures.
                if (IsMissingAppIdentityError(buildError))
                {
                    return await KeepExternalRuleNameAsOverrideAsync(
                        normalizedRuleName,
                        resolvedOriginalRuleNamesForImport,
                        cancellationToken);
                }

                return (false, string.IsNullOrWhiteSpace(buildError)
                    ? "Failed to build the GarvaTor allow rule for this external rule."
                    : buildError);
            }
        }

        var autoReplaceMessage = string.Empty;
        // Only a permanent keep clears conflicting GarvaTor block rules, and it does this before
        // any allow rule is created. A failure here returns with nothing created and the original
        // rule untouched.
        if (!isTemporaryAllow)
        {
            var removeBlocker = await RemoveConflictingManagedBlockRulesForAllowAsync(managedRequest!, cancellationToken);
            if (!removeBlocker.Success)
            {
                return (false, string.IsNullOrWhiteSpace(removeBlocker.Message)
                    ? "Failed to remove conflicting block rule(s) before creating the GarvaTor allow rule."
                    : removeBlocker.Message);
            }

            autoReplaceMessage = string.IsNullOrWhiteSpace(removeBlocker.Message)
                ? string.Empty
                : removeBlocker.Message.Trim();
        }

        var tempRuleNames = Array.Empty<string>();
        var createdRuleSummary = string.Empty;
        if (isTemporaryAllow)
        {
            // A temporary keep cannot proceed without the ephemeral manager. This check comes
            // after block-rule removal is skipped, so nothing has changed yet.
            if (_ephemeralRuleManager is null)
            {
                return (false, "Temporary allow manager is unavailable.");
            }

            // The request's single direction is passed as a one-element list, together with the
            // clamped minutes.
            var tempCreate = await _ephemeralRuleManager.AddTemporaryAllowAsync(
                managedRequest!.AppIdentity,
                [managedRequest.Direction],
                managedRequest.Scope,
                tempMinutes,
                managedRequest.Profile,
                managedRequest.Protocol,
                managedRequest.Ports,
                cancellationToken);

            if (!tempCreate.Success)
            {
                return (false, string.IsNullOrWhiteSpace(tempCreate.Message)
                    ? "Failed to create the temporary GarvaTor allow rule."
                    : tempCreate.Message);
            }

            // These names are used only to count rules for the default summary text.
            tempRuleNames = tempCreate.RuleNames
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            createdRuleSummary = string.IsNullOrWhiteSpace(tempCreate.Message)
                ? $"Created {tempRuleNames.Length} temporary GarvaTor allow rule(s)."
                : tempCreate.Message.Trim();
        }
        else
        {
            var normalizedKey = AppIdentity.NormalizeForKey(managedRequest!.AppIdentity);
            // The rule id is derived from the normalized app key and the rule fields. Because of
            // this, keeping the same external rule again updates the same named GarvaTor rule
            // instead of adding a new one.
            var ruleId = BuildManagedRuleId(
                normalizedKey,
                managedRequest.Action,
                managedRequest.Direction,
                managedRequest.Protocol,
                managedRequest.Scope,
                managedRequest.Ports,
                managedRequest.Profile);
            // The same built name is passed for both name arguments of the upsert.
            var targetRuleName = BuildManagedRuleName(managedRequest.Action, managedRequest.Direction, managedRequest.Profile, ruleId);

            var upsert = await _firewallAdapter.UpsertNamedRuleAsync(
                targetRuleName,
                targetRuleName,
                managedRequest,
                cancellationToken);

            if (!upsert.Success)
            {
                return (false, string.IsNullOrWhiteSpace(upsert.Message)
                    ? "Failed to create the GarvaTor allow rule."
                    : upsert.Message);
            }

            // When recording fails, the firewall rule already exists, but the method returns
            // before removing the original external rule or clearing the prompt.
            try
            {
                await UpsertManagedRuleRecordAsync(managedRequest, targetRuleName, ruleId, cancellationToken);
            }
            catch (Exception ex)
            {
                return (false, "Created or updated the GarvaTor allow rule, but failed to record it in managed_rules: " + ex.Message);
            }
        }

        // The original rule is removed only after its replacement exists, using the same
        // retry-by-label rule as the delete path. Rows already resolved while building the request
        // are reused.
        var removedImport = await _firewallAdapter.RemoveRulesByNameAsync([normalizedRuleName], cancellationToken);
        var resolvedOriginalRuleRows = resolvedOriginalRuleRowsForImport;
        var resolvedOriginalRuleNames = resolvedOriginalRuleNamesForImport;
        if (!removedImport.Success
            || (removedImport.RemovedRuleNames.Count == 0 && removedImport.MissingRuleNames.Count > 0)
            || removedImport.RemainingRuleNames.Count > 0)
        {
            if (resolvedOriginalRuleRows.Length == 0)
            {
                resolvedOriginalRuleRows = await ResolveExternalPromptRuleRowsByLabelAsync(normalizedRuleName, prompt, cancellationToken);
                resolvedOriginalRuleNames = resolvedOriginalRuleRows
                    .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.RuleName))
                    .Select(x => x.RuleName.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }

            if (resolvedOriginalRuleNames.Length > 0)
            {
                removedImport = await _firewallAdapter.RemoveRulesByNameAsync(resolvedOriginalRuleNames, cancellationToken);
            }
        }

        // This is captured from the final removal result and later switches the summary to
        // "already absent" wording.
        var removalNotFound = removedImport.Success
                              && removedImport.RemovedRuleNames.Count == 0
                              && removedImport.MissingRuleNames.Count > 0;
        // Unlike the delete path, any reported failure kind also counts as failure here. The new
        // allow rule stays, the prompt is left pending, and the message says what was created.
        if (!removedImport.Success
            || removedImport.FailureKind != FirewallRuleRemovalFailureKind.None
            || removedImport.RemainingRuleNames.Count > 0)
        {
            var createdDetail = isTemporaryAllow
                ? "Created the temporary GarvaTor allow rule"
                : "Created or updated the GarvaTor allow rule";
            return (false, string.IsNullOrWhiteSpace(removedImport.Message)
                ? createdDetail + ", but failed to remove the original external rule."
                : createdDetail + ", but failed to remove the original external rule: " + removedImport.Message);
        }

        // Without a prompt there are no fields to match siblings on, so sibling cleanup is
        // skipped.
        var siblingCandidates = prompt is null
            ? []
            : await FindDisabledSiblingExternalRuleNamesAsync(prompt, normalizedRuleName, cancellationToken);
        // This starts as an empty successful result, so the loops and the warning check below work
        // when there are no siblings.
        var siblingRemoval = new FirewallRuleRemovalResult(true, string.Empty, [], [], [], "none", FirewallRuleRemovalFailureKind.None);
        if (siblingCandidates.Count > 0)
        {
            siblingRemoval = await _firewallAdapter.RemoveRulesByNameAsync(siblingCandidates, cancellationToken);
        }

        // This collects every name whose tracking state must be cleared: the typed name, the
        // resolved names and the siblings that were actually removed, compared case-insensitively.
        var removedCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            normalizedRuleName
        };
        foreach (var resolvedName in resolvedOriginalRuleNames)
        {
            if (!string.IsNullOrWhiteSpace(resolvedName))
            {
                removedCandidates.Add(resolvedName.Trim());
            }
        }

        foreach (var removedName in siblingRemoval.RemovedRuleNames)
        {
            if (!string.IsNullOrWhiteSpace(removedName))
            {
                removedCandidates.Add(removedName.Trim());
            }
        }

        var removedDisabledCount = RemoveDisabledRuleNames(removedCandidates.ToList());
        var removedAllowCount = RemoveAllowedExternalRuleNames(removedCandidates.ToList());
        var removedState = removedAllowCount > 0 || removedDisabledCount > 0;
        RemovePendingExternalRulePrompt(normalizedRuleName);
        foreach (var candidate in resolvedOriginalRuleNames)
        {
            RemovePendingExternalRulePrompt(candidate);
        }

        foreach (var removedName in siblingRemoval.RemovedRuleNames)
        {
            RemovePendingExternalRulePrompt(removedName);
        }

        if (!string.IsNullOrWhiteSpace(promptAppKey))
        {
            RemoveDetectedExternalAppByKey(promptAppKey);
        }
        if (removedState)
        {
            SaveState();
        }
        // Notification is unconditional here, because a GarvaTor rule was always created or
        // updated on this path.
        NotifyFirewallRulesMayHaveChanged();

        // The profile shown is the caller's argument, not the profile stored in the built request.
        var resultSummary = isTemporaryAllow
            ? $"{createdRuleSummary} Temporary allow lasts {tempMinutes} minute(s) in {ToProfileDisplay(profile)} and the original external rule was removed."
            : "Created or updated the GarvaTor allow rule in " + ToProfileDisplay(profile) + " and removed the original external rule.";
        if (!string.IsNullOrWhiteSpace(autoReplaceMessage))
        {
            resultSummary = autoReplaceMessage + " " + resultSummary;
        }

        // When the original was missing everywhere, the "already absent" wording replaces the
        // summary, and the block-rule message is prefixed again.
        if (removedImport.RemovedRuleNames.Count == 0 && removalNotFound)
        {
            resultSummary = isTemporaryAllow
                ? $"{createdRuleSummary} Temporary allow lasts {tempMinutes} minute(s) in {ToProfileDisplay(profile)}. The original external rule was already absent."
                : "Created or updated the GarvaTor allow rule in " + ToProfileDisplay(profile) + ". The original external rule was already absent.";
            if (!string.IsNullOrWhiteSpace(autoReplaceMessage))
            {
                resultSummary = autoReplaceMessage + " " + resultSummary;
            }
        }

        // A sibling removal failure does not fail the keep. It only adds a warning, for example
        // "Sibling cleanup warning: access denied".
        if (siblingRemoval.RemovedRuleNames.Count > 0)
        {
            resultSummary += $" Cleaned up {siblingRemoval.RemovedRuleNames.Count} disabled sibling rule(s).";
        }
        else if (!siblingRemoval.Success && !string.IsNullOrWhiteSpace(siblingRemoval.Message))
        {
            resultSummary += " Sibling cleanup warning: " + siblingRemoval.Message;
        }

        return (true, resultSummary);
    }

    /// <summary>
    /// Finds live non-GarvaTor rules whose label matches. Each prompt field that is present must
    /// also match, and empty prompt fields do not filter. Rows are deduplicated by trimmed rule
    /// name, keeping the first. Any query error gives an empty result, and callers treat that as
    /// "nothing resolved".
    /// </summary>
    private async Task<FirewallRuleInfo[]> ResolveExternalPromptRuleRowsByLabelAsync(
        string ruleLabel,
        PendingExternalRulePrompt? prompt,
        CancellationToken cancellationToken)
    {
        // A blank label returns without querying the firewall.
        if (string.IsNullOrWhiteSpace(ruleLabel))
        {
            return [];
        }

        IReadOnlyList<FirewallRuleInfo> queryResult;
        try
        {
            queryResult = await _firewallAdapter.QueryRulesByLabelAsync([ruleLabel], cancellationToken);

            // Missing prompt fields normalize to empty strings and therefore act as wildcards.
            // With a null prompt, only the label and not-GarvaTor filters apply.
            var promptAppKey = AppIdentity.NormalizeForKey(prompt?.AppIdentity ?? string.Empty);
            var promptAction = NormalizeRuleAction(prompt?.Action ?? string.Empty);
            var promptDirection = NormalizeRuleDirection(prompt?.Direction ?? string.Empty);
            var promptProtocol = NormalizeRuleProtocol(prompt?.Protocol ?? string.Empty);
            var labelKey = NormalizeRuleLabel(ruleLabel);

            return queryResult
                .Where(row => row is not null
                              && !string.IsNullOrWhiteSpace(row.RuleName)
                              && !IsExpectedManagedRule(row.RuleName, row.DisplayName)
                              && LabelMatchesRule(labelKey, row)
                              && (string.IsNullOrWhiteSpace(promptAppKey)
                                  || promptAppKey.Equals(AppIdentity.NormalizeForKey(row.AppIdentity), StringComparison.OrdinalIgnoreCase))
                              && (string.IsNullOrWhiteSpace(promptAction)
                                  || promptAction.Equals(NormalizeRuleAction(row.Action), StringComparison.OrdinalIgnoreCase))
                              && (string.IsNullOrWhiteSpace(promptDirection)
                                  || promptDirection.Equals(NormalizeRuleDirection(row.Direction), StringComparison.OrdinalIgnoreCase))
                              && (string.IsNullOrWhiteSpace(promptProtocol)
                                  || promptProtocol.Equals(NormalizeRuleProtocol(row.Protocol), StringComparison.OrdinalIgnoreCase)))
                .GroupBy(row => row.RuleName.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
        }
        catch
        {
            // The catch also covers errors thrown while normalizing or filtering, because the
            // whole pipeline runs inside the try.
            return [];
        }
    }

    /// <summary>
    /// Returns the names of live, still-disabled, non-GarvaTor rules that this service has recorded
    /// as disabled and that match the prompt's app, action, direction and protocol, leaving out the
    /// rule being resolved. Unlike the label resolver, all four fields are required, and a blank
    /// one gives an empty list. Any query error also gives an empty list.
    /// </summary>
    private async Task<List<string>> FindDisabledSiblingExternalRuleNamesAsync(
        PendingExternalRulePrompt prompt,
        string excludeRuleName,
        CancellationToken cancellationToken)
    {
        var appKey = AppIdentity.NormalizeForKey(prompt.AppIdentity);
        if (string.IsNullOrWhiteSpace(appKey))
        {
            return [];
        }

        var action = NormalizeRuleAction(prompt.Action);
        var direction = NormalizeRuleDirection(prompt.Direction);
        var protocol = NormalizeRuleProtocol(prompt.Protocol);
        if (string.IsNullOrWhiteSpace(action) || string.IsNullOrWhiteSpace(direction) || string.IsNullOrWhiteSpace(protocol))
        {
            return [];
        }

        // Only names from the disabled-name record are queried, so disabled rules of the same app
        // that this service never recorded are not touched.
        var queryCandidates = SnapshotDisabledRuleNames()
            .Where(x => !string.IsNullOrWhiteSpace(x)
                        && !x.Equals(excludeRuleName, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (queryCandidates.Count == 0)
        {
            return [];
        }

        try
        {
            var rows = await _firewallAdapter.QueryRulesByNameAsync(queryCandidates, cancellationToken);
            // The filter re-checks that each rule is still disabled, because a recorded name may
            // have been re-enabled or changed since it was stored.
            return rows
                .Where(row => row is not null
                              && !string.IsNullOrWhiteSpace(row.RuleName)
                              && !IsExpectedManagedRule(row.RuleName, row.DisplayName)
                              && !row.Enabled
                              && appKey.Equals(AppIdentity.NormalizeForKey(row.AppIdentity), StringComparison.OrdinalIgnoreCase)
                              && action.Equals(NormalizeRuleAction(row.Action), StringComparison.OrdinalIgnoreCase)
                              && direction.Equals(NormalizeRuleDirection(row.Direction), StringComparison.OrdinalIgnoreCase)
                              && protocol.Equals(NormalizeRuleProtocol(row.Protocol), StringComparison.OrdinalIgnoreCase))
                .Select(row => row.RuleName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// True for the "Missing app identity." error of the TryBuild*Request helpers: the rule has no
    /// application, so no app-scoped GarvaTor allow rule can stand in for it.
    /// </summary>
    private static bool IsMissingAppIdentityError(string? error)
    {
        // Trimming and a case-insensitive compare make the match tolerant of spacing and casing
        // differences in the error text.
        return string.Equals((error ?? string.Empty).Trim(), "Missing app identity.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps an external rule that has no application by allowing its name, and the names it was
    /// resolved to, as lockdown overrides: the rule itself stays, those of its names lockdown had
    /// disabled are turned back on, and later scans leave them alone.
    /// </summary>
    private async Task<(bool Success, string Message)> KeepExternalRuleNameAsOverrideAsync(
        string ruleName,
        string[] resolvedRuleNames,
        CancellationToken cancellationToken)
    {
        // The typed name is appended after the resolved names, and duplicates are removed ignoring
        // case. For example, ["R1","r1"] with "R2" gives ["R1","R2"].
        var names = resolvedRuleNames
            .Append(ruleName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The allowed-name set is changed under the main lock, while pending prompts use their own
        // lock.
        lock (_sync)
        {
            foreach (var name in names)
            {
                _ = _allowedExternalRuleNames.Add(name);
            }
        }

        // The override is saved before re-enabling anything, so it persists even when the restore
        // below fails.
        SaveState();
        var disabled = new HashSet<string>(SnapshotDisabledRuleNames(), StringComparer.OrdinalIgnoreCase);
        // Only the names currently on the disabled record are restored. Names that were never
        // disabled are just allowed.
        var restore = await RestoreDisabledRuleNamesAsync(names.Where(disabled.Contains).ToList(), cancellationToken);
        // Prompts are cleared whether or not the restore succeeds, so a failed re-enable does not
        // leave the prompt pending.
        foreach (var name in names)
        {
            RemovePendingExternalRulePrompt(name);
        }

        NotifyFirewallRulesMayHaveChanged();
        // A failed restore is reported as a failure even though the override has already been
        // saved.
        if (!restore.Ok)
        {
            return (false, $"Saved a rule-name override for {ruleName}, but failed to re-enable it: {restore.Message}");
        }

        return restore.Enabled > 0
            ? (true, $"External rule {ruleName} has no app identity; kept it by rule-name override and re-enabled {restore.Enabled} rule(s).")
            : (true, $"External rule {ruleName} has no app identity; kept it by rule-name override.");
    }
}
