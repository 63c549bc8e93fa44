/*
 * Declares nested private immutable records that hold undo payloads, planned undo steps, storage
 * encryption status and firewall rule lookup results.
 */
using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Pairs the rule lists from before and after one change with an action label and a schema
    /// version number.
    /// </summary>
    private sealed record RuleChangeUndoPayload(
        int SchemaVersion,
        string Action,
        IReadOnlyList<ManagedFirewallRuleRecord> BeforeRules,
        IReadOnlyList<ManagedFirewallRuleRecord> AfterRules);

    /// <summary>
    /// Groups per-group undo plans under one undo id; each group also carries its own UndoId.
    /// </summary>
    private sealed record UndoMutationPlan(
        long UndoId,
        IReadOnlyList<UndoGroupMutationPlan> Groups);

    /// <summary>
    /// For one app key and profile, holds the desired rules, the rule names to remove and the rules
    /// to restore.
    /// </summary>
    private sealed record UndoGroupMutationPlan(
        long UndoId,
        string AppKey,
        string Profile,
        IReadOnlyList<ManagedFirewallRuleRecord> DesiredRules,
        IReadOnlyList<string> RemoveRuleNames,
        IReadOnlyList<UndoRestoreRulePlan> RestoreRules);

    /// <summary>
    /// Bundles a stored rule record with its name, display name and the firewall request that
    /// recreates it.
    /// </summary>
    private sealed record UndoRestoreRulePlan(
        ManagedFirewallRuleRecord Rule,
        string RuleName,
        string DisplayName,
        FirewallRuleRequest Request);

    /// <summary>
    /// A record struct is a value type with value equality, so two snapshots are equal when all
    /// four fields match.
    /// </summary>
    private readonly record struct StorageHealthSnapshot(
        bool DatabaseEncrypted,
        string DatabaseEncryptionMode,
        bool DatabaseEncryptionAvailable,
        string DatabaseEncryptionWarning);

    /// <summary>
    /// Holds the rules found, the requested names not found, the answering backend and a
    /// PresenceOnly flag, beside the success state and message.
    /// </summary>
    private sealed record ExactManagedRuleLookupResult(
        bool Success,
        IReadOnlyList<FirewallRuleInfo> Rules,
        IReadOnlyList<string> MissingRuleNames,
        string Backend,
        string Message,
        bool PresenceOnly);

    /// <summary>
    /// Maps each app key to a summary text and to a display identity, alongside the verified rules
    /// list.
    /// </summary>
    private sealed record VerifiedRuleSummarySnapshot(
        IReadOnlyDictionary<string, string> SummaryByAppKey,
        IReadOnlyDictionary<string, string> DisplayIdentityByAppKey,
        IReadOnlyList<FirewallRuleInfo> VerifiedRules);
}
