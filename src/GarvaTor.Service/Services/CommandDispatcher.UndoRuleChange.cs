/*
 * Undoes logged "Rule Add" and "Rule Delete" changes to managed app firewall rules by replaying
 * before/after snapshots saved in undo records. The handler loads and checks each requested
 * record, then builds plans from newest to oldest. Each plan checks that the current rules for an
 * app key and profile match the record's after snapshot and works out which rules to remove and
 * which to restore. A shared dictionary of planned group states lets an older record be checked
 * against the state a newer plan will leave behind. The records are then reserved, the plans are
 * applied and checked against storage, and the records are marked applied. Normalization and
 * fingerprints make the before, after and current rule sets comparable regardless of order or
 * casing.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text.Json;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage.Repositories;
using Microsoft.Win32;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Validation, planning and reservation all happen before any firewall change, so a rejected
    /// batch leaves rules untouched. Once the records are reserved, every outcome marks the records
    /// and calls OnFirewallRulesMutated.
    /// </summary>
    private async Task<ServiceResponse> HandleUndoRuleChangeAsync(
        Dictionary<string, string> args,
        CancellationToken cancellationToken)
    {
        var undoIds = ParseUndoIdsArg(args);
        if (undoIds.Count == 0)
        {
            return new ServiceResponse(false, "Missing undo id.", "ValidationFailed");
        }
        if (undoIds.Count > RuleChangeUndoMaxBatch)
        {
            return new ServiceResponse(false, $"Too many undo records requested. Max={RuleChangeUndoMaxBatch}.", "ValidationFailed");
        }

        // The lease is disposed only when the method returns, so it covers loading, planning,
        // reservation and application.
        using var _ = await TryEnterForegroundMutationLeaseAsync("undo_rule_change", cancellationToken);

        // Every record is loaded and checked before any planning. A single missing, already used
        // or non-rule record rejects the whole batch with its own error code.
        var records = new List<RuleChangeUndoRecord>(undoIds.Count);
        foreach (var undoId in undoIds)
        {
            var record = await _eventRepository.GetRuleChangeUndoRecordAsync(undoId, cancellationToken);
            if (record is null)
            {
                return new ServiceResponse(false, $"Undo record {undoId} is no longer available.", "NotFound");
            }
            if (record.Applied)
            {
                return new ServiceResponse(false, $"Undo record {undoId} was already used.", "AlreadyApplied");
            }
            if (!IsUndoableRuleLogAction(record.Action))
            {
                return new ServiceResponse(false, $"Undo record {undoId} is not a Rule Add/Rule Delete action.", "ValidationFailed");
            }
            records.Add(record);
        }

        // Iterating in reverse and inserting at index 0 leaves plans in the same order as undoIds.
        // Applying plans in reverse later replays them in the order they were planned.
        var plans = new List<UndoMutationPlan>(records.Count);
        // Records are planned newest-first, the order they are applied in: each app/profile's
        // rule state that a newer record leaves behind is what the older record must match.
        var plannedGroupRules = new Dictionary<string, IReadOnlyList<ManagedFirewallRuleRecord>>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in records.AsEnumerable().Reverse())
        {
            RuleChangeUndoPayload? payload;
            try
            {
                // Any deserialization exception is reported as a corrupted record rather than
                // propagating.
                payload = JsonSerializer.Deserialize<RuleChangeUndoPayload>(record.PayloadJson, IpcJson.SerializerOptions);
            }
            catch (Exception ex)
            {
                return new ServiceResponse(false, $"Undo record {record.UndoId} is corrupted: {ex.Message}", "ValidationFailed");
            }

            // The payload action is checked separately from the stored record action. Only schema
            // version 1 is accepted.
            if (payload is null || payload.SchemaVersion != 1 || !IsUndoableRuleLogAction(payload.Action))
            {
                return new ServiceResponse(false, $"Undo record {record.UndoId} has an unsupported payload.", "ValidationFailed");
            }

            // plannedGroupRules is updated by the builder after each successful plan, so later
            // iterations see earlier plans' results.
            var planResult = await BuildRuleChangeUndoPlanAsync(record.UndoId, payload, plannedGroupRules, cancellationToken);
            if (!planResult.Ok || planResult.Plan is null)
            {
                return new ServiceResponse(false, planResult.Message, "ValidationFailed");
            }

            plans.Insert(0, planResult.Plan);
        }

        var reservedMessage = $"Undo Rule Change reserved for application at {DateTimeOffset.UtcNow:O}.";
        // Reservation runs only after every plan is built. A count mismatch means another caller
        // consumed at least one record first; no firewall changes have been made at that point.
        var reservedCount = await _eventRepository.TryReserveRuleChangeUndoRecordsAsync(undoIds, reservedMessage, cancellationToken);
        if (reservedCount != undoIds.Count)
        {
            return new ServiceResponse(false, "One or more undo records were already used before this undo could be reserved.", "AlreadyApplied");
        }

        // These totals count only plans that finished. A failing plan's partial counts are added
        // only in its failure message.
        var restored = 0;
        var removed = 0;
        try
        {
            foreach (var plan in plans.AsEnumerable().Reverse())
            {
                var applyResult = await ApplyRuleChangeUndoPlanAsync(plan, cancellationToken);
                if (!applyResult.Ok)
                {
                    var failureMessage = $"Undo Rule Change failed after reservation. {applyResult.Message} Restored {restored + applyResult.Restored} rule(s); removed {removed + applyResult.Removed} rule(s). Manual reconcile may be required.";
                    // CancellationToken.None lets the failure state be written even when the
                    // request token is already canceled.
                    await _eventRepository.MarkRuleChangeUndoRecordsAppliedAsync(undoIds, failureMessage, CancellationToken.None);
                    // Called on failure too, because earlier plans or part of the failing plan may
                    // already have changed rules.
                    OnFirewallRulesMutated();
                    return new ServiceResponse(
                        false,
                        failureMessage,
                        "FirewallUpdateFailed");
                }

                restored += applyResult.Restored;
                removed += applyResult.Removed;
            }

            var resultMessage = $"Undo Rule Change complete. Restored {restored} rule(s); removed {removed} rule(s).";
            await _eventRepository.MarkRuleChangeUndoRecordsAppliedAsync(undoIds, resultMessage, cancellationToken);
            OnFirewallRulesMutated();
            return new ServiceResponse(
                true,
                resultMessage,
                null,
                new Dictionary<string, string>
                {
                    ["undoCount"] = undoIds.Count.ToString(CultureInfo.InvariantCulture),
                    ["restoredCount"] = restored.ToString(CultureInfo.InvariantCulture),
                    ["removedCount"] = removed.ToString(CultureInfo.InvariantCulture)
                });
        }
        catch (OperationCanceledException)
        {
            // When cancellation interrupts a plan midway, its partial removals and restores are
            // not included in these counts.
            var failureMessage = $"Undo Rule Change canceled after reservation. Restored {restored} rule(s); removed {removed} rule(s). Manual reconcile may be required.";
            await _eventRepository.MarkRuleChangeUndoRecordsAppliedAsync(undoIds, failureMessage, CancellationToken.None);
            OnFirewallRulesMutated();
            return new ServiceResponse(false, failureMessage, "Canceled");
        }
        catch (Exception ex)
        {
            var failureMessage = $"Undo Rule Change failed after reservation: {ex.Message}. Restored {restored} rule(s); removed {removed} rule(s). Manual reconcile may be required.";
            await _eventRepository.MarkRuleChangeUndoRecordsAppliedAsync(undoIds, failureMessage, CancellationToken.None);
            OnFirewallRulesMutated();
            return new ServiceResponse(
                false,
                failureMessage,
                "FirewallUpdateFailed");
        }
    }

    /// <summary>
    /// For one payload, this groups rules by normalized app key and profile and checks each group's
    /// current state against the after snapshot. It then lists the rules to delete and the rules to
    /// restore. For example, take a Rule Add whose before snapshot holds AppAllowGUI-a and whose
    /// after snapshot holds AppAllowGUI-a and AppBlockGUI-b. The current rules must equal the after
    /// snapshot, removeNames becomes [AppBlockGUI-b], and AppAllowGUI-a is re-upserted.
    /// </summary>
    private async Task<(bool Ok, string Message, UndoMutationPlan? Plan)> BuildRuleChangeUndoPlanAsync(
        long undoId,
        RuleChangeUndoPayload payload,
        Dictionary<string, IReadOnlyList<ManagedFirewallRuleRecord>> plannedGroupRules,
        CancellationToken cancellationToken)
    {
        var beforeRules = NormalizeUndoRules(payload.BeforeRules);
        var afterRules = NormalizeUndoRules(payload.AfterRules);
        // Groups with a blank app key are dropped. Distinct compares the tuple strings ordinally,
        // so it relies on the normalizers for consistent casing.
        var groups = beforeRules
            .Concat(afterRules)
            .Select(x => (AppKey: AppIdentity.NormalizeForKey(x.AppKey), Profile: NormalizeProfile(x.Profile)))
            .Where(x => !string.IsNullOrWhiteSpace(x.AppKey))
            .Distinct()
            .ToList();
        if (groups.Count == 0)
        {
            return (false, $"Undo record {undoId} does not contain a supported managed app rule.", null);
        }

        var groupPlans = new List<UndoGroupMutationPlan>(groups.Count);
        foreach (var group in groups)
        {
            var groupKey = $"{group.AppKey}|{group.Profile}";
            // If a newer record in this batch touched this group, its planned before state
            // replaces a storage query.
            var currentRules = plannedGroupRules.TryGetValue(groupKey, out var plannedRules)
                ? plannedRules
                : await QueryUndoAppProfileRulesAsync(group.AppKey, group.Profile, cancellationToken);
            var expectedAfterRules = afterRules
                .Where(x => AppIdentity.NormalizeForKey(x.AppKey).Equals(group.AppKey, StringComparison.OrdinalIgnoreCase)
                    && NormalizeProfile(x.Profile).Equals(group.Profile, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Any group mismatch fails the whole plan. The handler then rejects the entire batch.
            if (!RuleSetsEqual(currentRules, expectedAfterRules))
            {
                return (false, $"Undo record {undoId} cannot be applied because rules for {group.AppKey} in {ToProfileDisplay(group.Profile)} changed after the logged action.", null);
            }

            var beforeGroupRules = beforeRules
                .Where(x => AppIdentity.NormalizeForKey(x.AppKey).Equals(group.AppKey, StringComparison.OrdinalIgnoreCase)
                    && NormalizeProfile(x.Profile).Equals(group.Profile, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var desiredNames = beforeGroupRules
                .Select(x => (x.RuleName ?? string.Empty).Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only current rules missing from the before snapshot are deleted. Rules present in
            // both are kept and overwritten by the restore step.
            var removeNames = currentRules
                .Select(x => (x.RuleName ?? string.Empty).Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x) && !desiredNames.Contains(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var restorePlans = new List<UndoRestoreRulePlan>(beforeGroupRules.Count);
            foreach (var rule in beforeGroupRules)
            {
                // A before rule that cannot become a firewall request aborts the plan, so no
                // partial plan is produced.
                if (!TryBuildFirewallRequestFromManagedRule(rule, out var ruleName, out var displayName, out var request, out var error))
                {
                    return (false, $"Undo record {undoId} cannot restore {rule.RuleName}: {error}", null);
                }

                restorePlans.Add(new UndoRestoreRulePlan(rule, ruleName, displayName, request));
            }

            groupPlans.Add(new UndoGroupMutationPlan(undoId, group.AppKey, group.Profile, beforeGroupRules, removeNames, restorePlans));
            // The group's before rules become the expected current state for the next, older
            // record planned in this batch.
            plannedGroupRules[groupKey] = beforeGroupRules;
        }

        return (true, string.Empty, new UndoMutationPlan(undoId, groupPlans));
    }

    /// <summary>
    /// Groups are processed in plan order: remove newer rules, upsert saved rules, then verify. A
    /// failure returns the counts reached so far, so the caller can report partial progress.
    /// </summary>
    private async Task<(bool Ok, string Message, int Restored, int Removed)> ApplyRuleChangeUndoPlanAsync(
        UndoMutationPlan plan,
        CancellationToken cancellationToken)
    {
        var restored = 0;
        var removed = 0;
        foreach (var group in plan.Groups)
        {
            if (group.RemoveRuleNames.Count > 0)
            {
                var removeResult = await _firewallAdapter.RemoveRulesByNameAsync(group.RemoveRuleNames, cancellationToken);
                // A removal that is not confirmed stops the plan before any restore in this group.
                if (!IsConfirmedRuleRemoval(removeResult))
                {
                    return (false, $"Undo record {plan.UndoId} failed removing newer rule(s): {removeResult.Message}", restored, removed);
                }

                var confirmedDeletedNames = GetConfirmedDeletedRuleNames(removeResult);
                if (confirmedDeletedNames.Count > 0)
                {
                    // Only names confirmed as deleted are marked deleted in storage.
                    await _eventRepository.MarkManagedRulesDeletedByNameAsync(confirmedDeletedNames, cancellationToken);
                }
                // The removed count uses the adapter's RemovedRuleNames rather than the
                // confirmed-names list.
                removed += Math.Max(0, removeResult.RemovedRuleNames.Count);
            }

            foreach (var restore in group.RestoreRules)
            {
                var upsertResult = await _firewallAdapter.UpsertNamedRuleAsync(restore.RuleName, restore.DisplayName, restore.Request, cancellationToken);
                if (!upsertResult.Success)
                {
                    return (false, $"Undo record {plan.UndoId} failed restoring {restore.RuleName}: {upsertResult.Message}", restored, removed);
                }

                // The stored record is rewritten as enabled and not deleted with a fresh
                // UpdatedUtc. Without this step, the verification query and later undo planning
                // would miss it.
                await _eventRepository.UpsertManagedRuleAsync(restore.Rule with
                {
                    Enabled = true,
                    Deleted = false,
                    UpdatedUtc = DateTimeOffset.UtcNow.ToString("O"),
                    DeletedUtc = string.Empty
                }, cancellationToken);
                restored++;
            }

            // Verification reads the repository's managed-rule records for the group, not the live
            // firewall. It requires them to equal the saved before rules exactly.
            var verifiedRules = await QueryUndoAppProfileRulesAsync(group.AppKey, group.Profile, cancellationToken);
            if (!RuleSetsEqual(verifiedRules, group.DesiredRules))
            {
                return (false, $"Undo record {plan.UndoId} applied but verification did not match the saved previous state.", restored, removed);
            }
        }

        return (true, string.Empty, restored, removed);
    }

    /// <summary>
    /// Returns 0 when no record is written: the action is not undoable, both snapshots are empty
    /// after filtering, or the snapshots are equal. Otherwise it returns the repository's new id.
    /// The payload stores the trimmed action, while the repository receives the action as passed.
    /// </summary>
    private async Task<long> CreateRuleChangeUndoRecordAsync(
        string action,
        string? profile,
        IReadOnlyList<ManagedFirewallRuleRecord> beforeRules,
        IReadOnlyList<ManagedFirewallRuleRecord> afterRules,
        CancellationToken cancellationToken)
    {
        if (!IsUndoableRuleLogAction(action))
        {
            return 0;
        }

        var normalizedBefore = NormalizeUndoRules(beforeRules);
        var normalizedAfter = NormalizeUndoRules(afterRules);
        if (normalizedBefore.Count == 0 && normalizedAfter.Count == 0)
        {
            return 0;
        }
        if (RuleSetsEqual(normalizedBefore, normalizedAfter))
        {
            return 0;
        }

        var payloadJson = JsonSerializer.Serialize(new RuleChangeUndoPayload(
            SchemaVersion: 1,
            Action: action.Trim(),
            BeforeRules: normalizedBefore,
            AfterRules: normalizedAfter), IpcJson.SerializerOptions);
        return await _eventRepository.CreateRuleChangeUndoRecordAsync(action, profile, payloadJson, cancellationToken);
    }

    /// <summary>
    /// A blank normalized app key yields an empty list without a query. Otherwise the app's rows
    /// are filtered to one normalized profile and normalized like the snapshots, so they compare
    /// directly with payload rules.
    /// </summary>
    private async Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryUndoAppProfileRulesAsync(
        string appKey,
        string profile,
        CancellationToken cancellationToken)
    {
        var normalizedAppKey = AppIdentity.NormalizeForKey(appKey);
        if (string.IsNullOrWhiteSpace(normalizedAppKey))
        {
            return Array.Empty<ManagedFirewallRuleRecord>();
        }

        var normalizedProfile = NormalizeProfile(profile);
        var rows = await _eventRepository.QueryManagedRulesForAppAsync(normalizedAppKey, false, cancellationToken);
        return NormalizeUndoRules(rows
            .Where(x => NormalizeProfile(x.Profile).Equals(normalizedProfile, StringComparison.OrdinalIgnoreCase))
            .ToList());
    }

    /// <summary>
    /// Names are trimmed and matched case-insensitively. An empty or all-blank name set returns
    /// empty without querying.
    /// </summary>
    private async Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryUndoRulesByExactNameAsync(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken)
    {
        var names = (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (names.Count == 0)
        {
            return Array.Empty<ManagedFirewallRuleRecord>();
        }

        var rows = await _eventRepository.QueryManagedRulesAsync(false, cancellationToken);
        return NormalizeUndoRules(rows.Where(x => names.Contains((x.RuleName ?? string.Empty).Trim())).ToList());
    }

    /// <summary>
    /// Unsupported rules are filtered out, and the rest are deduplicated by trimmed name, keeping
    /// the first occurrence. Sorting by name makes later comparisons independent of input order. A
    /// null input yields an empty list.
    /// </summary>
    private static List<ManagedFirewallRuleRecord> NormalizeUndoRules(IEnumerable<ManagedFirewallRuleRecord> rows)
    {
        return (rows ?? Array.Empty<ManagedFirewallRuleRecord>())
            .Where(IsUndoSupportedManagedRule)
            .Select(NormalizeUndoRule)
            .GroupBy(x => (x.RuleName ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .OrderBy(x => x.RuleName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// AppKey falls back to the normalized identity when blank. Action and direction keep their raw
    /// value when the normalizer returns null, and ports use the scope normalizer. The forced
    /// active flags let snapshot rules be restored and compared as live rules.
    /// </summary>
    private static ManagedFirewallRuleRecord NormalizeUndoRule(ManagedFirewallRuleRecord row)
    {
        var appIdentity = AppIdentity.NormalizeForStorage(row.AppIdentity);
        var appKey = AppIdentity.NormalizeForKey(string.IsNullOrWhiteSpace(row.AppKey) ? appIdentity : row.AppKey);
        var action = NormalizeAction(row.Action) ?? row.Action;
        var direction = NormalizeDirection(row.Direction) ?? row.Direction;
        var protocol = NormalizeProtocol(row.Protocol);
        var scope = NormalizeScope(row.Scope);
        var ports = NormalizeScope(row.Ports);
        var profile = NormalizeProfile(row.Profile);
        return row with
        {
            AppIdentity = appIdentity,
            AppKey = appKey,
            Action = action,
            Direction = direction,
            Protocol = protocol,
            Scope = scope,
            Ports = ports,
            Profile = profile,
            Enabled = true,
            Deleted = false,
            DeletedUtc = string.Empty
        };
    }

    /// <summary>
    /// Disabled or deleted rows never enter a snapshot, so they cannot be restored by undo. Besides
    /// the explicit exclusions, only names with one of the four app prefixes qualify.
    /// </summary>
    private static bool IsUndoSupportedManagedRule(ManagedFirewallRuleRecord row)
    {
        if (row is null || row.Deleted || !row.Enabled)
        {
            return false;
        }

        var ruleName = (row.RuleName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(ruleName)
            || IsBlocklistRuleName(ruleName)
            || EphemeralRuleManager.IsEphemeralRuleName(ruleName)
            || ruleName.StartsWith("PortBlockGUI-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return ruleName.StartsWith("AppAllowGUI-", StringComparison.OrdinalIgnoreCase)
            || ruleName.StartsWith("AppBlockGUI-", StringComparison.OrdinalIgnoreCase)
            || ruleName.StartsWith("AppPermAllowGUI-", StringComparison.OrdinalIgnoreCase)
            || ruleName.StartsWith("AppPermBlockGUI-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Comparison trims and ignores case, so " rule add " qualifies.
    /// </summary>
    private static bool IsUndoableRuleLogAction(string? action)
    {
        var value = (action ?? string.Empty).Trim();
        return value.Equals("Rule Add", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Rule Delete", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both sides are normalized first, so duplicates, unsupported rules and input order do not
    /// affect the result. The fingerprint sequences must have the same length and match pairwise,
    /// ignoring case.
    /// </summary>
    private static bool RuleSetsEqual(
        IReadOnlyList<ManagedFirewallRuleRecord> left,
        IReadOnlyList<ManagedFirewallRuleRecord> right)
    {
        var leftFingerprints = NormalizeUndoRules(left)
            .Select(BuildUndoRuleFingerprint)
            .ToArray();
        var rightFingerprints = NormalizeUndoRules(right)
            .Select(BuildUndoRuleFingerprint)
            .ToArray();
        return leftFingerprints.AsSpan().SequenceEqual(rightFingerprints.AsSpan(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the fields joined here decide equality. Other fields, such as UpdatedUtc or the enabled
    /// and deleted flags, are ignored, so re-stamped restored records still match their snapshot.
    /// </summary>
    private static string BuildUndoRuleFingerprint(ManagedFirewallRuleRecord row)
    {
        return string.Join('|',
            (row.RuleName ?? string.Empty).Trim().ToLowerInvariant(),
            AppIdentity.NormalizeForKey(row.AppKey),
            AppIdentity.NormalizeForStorage(row.AppIdentity).ToLowerInvariant(),
            (NormalizeAction(row.Action) ?? row.Action).Trim().ToLowerInvariant(),
            (NormalizeDirection(row.Direction) ?? row.Direction).Trim().ToLowerInvariant(),
            NormalizeProtocol(row.Protocol).Trim().ToLowerInvariant(),
            NormalizeScope(row.Scope).Trim().ToLowerInvariant(),
            NormalizeScope(row.Ports).Trim().ToLowerInvariant(),
            NormalizeProfile(row.Profile));
    }
}
