/*
 * Holds the state used when asking about firewall rules that came from outside the service, each
 * identified by a rule name. A pending prompt is built once with Create and then merged with each
 * later sighting through UpdateFrom, which counts hits and fills in details that earlier sightings
 * lacked. A display name that is blank, looks like a GUID or merely repeats the rule name is
 * treated as a placeholder and is replaced by a name derived from the app identity when one can be
 * derived. The prompt can be turned into a serializable snapshot, or back into a FirewallRuleInfo.
 */
using System.Security.Principal;
using System.Collections.Concurrent;
using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage;
using System.Text.Json;

namespace GarvaTor.Service.Services;

public sealed partial class LockdownGuardian
{
    private sealed record ExternalRulePromptHint(
        string DisplayName,
        string AppIdentity,
        string Action,
        string Direction,
        string Protocol,
        string Scope,
        string Ports,
        DateTimeOffset LastSeenUtc)
    {
        /// <summary>
        /// Builds a rule that is always disabled. A null rule name becomes empty and is trimmed.
        /// Blank action, direction and protocol become "Unknown", blank scope and ports become
        /// "ANY", and a blank display name becomes empty. LastSeenUtc is not carried over.
        /// </summary>
        public FirewallRuleInfo ToRuleInfo(string ruleName)
        {
            return new FirewallRuleInfo(
                (ruleName ?? string.Empty).Trim(),
                GarvaTor.Core.Models.AppIdentity.NormalizeForStorage(AppIdentity),
                string.IsNullOrWhiteSpace(Action) ? "Unknown" : Action,
                string.IsNullOrWhiteSpace(Direction) ? "Unknown" : Direction,
                string.IsNullOrWhiteSpace(Protocol) ? "Unknown" : Protocol,
                false,
                string.IsNullOrWhiteSpace(Scope) ? "ANY" : Scope,
                string.IsNullOrWhiteSpace(Ports) ? "ANY" : Ports,
                string.IsNullOrWhiteSpace(DisplayName) ? string.Empty : DisplayName);
        }
    }

    /// <summary>
    /// Setters are private, so only Create and UpdateFrom change the state, and HitCount counts
    /// sightings of the same rule.
    /// </summary>
    private sealed class PendingExternalRulePrompt
    {
        public string RuleName { get; private set; }
        public string DisplayName { get; private set; }
        public string AppIdentity { get; private set; }
        public string Action { get; private set; }
        public string Direction { get; private set; }
        public string Protocol { get; private set; }
        public string Scope { get; private set; }
        public string Ports { get; private set; }
        public string Context { get; private set; }
        public int HitCount { get; private set; }
        public DateTimeOffset FirstSeenUtc { get; private set; }
        public DateTimeOffset LastSeenUtc { get; private set; }

        private PendingExternalRulePrompt(
            string ruleName,
            string displayName,
            string appIdentity,
            string action,
            string direction,
            string protocol,
            string scope,
            string ports,
            string context,
            DateTimeOffset firstSeenUtc,
            DateTimeOffset lastSeenUtc,
            int hitCount)
        {
            RuleName = ruleName;
            DisplayName = displayName;
            AppIdentity = appIdentity;
            Action = action;
            Direction = direction;
            Protocol = protocol;
            Scope = scope;
            Ports = ports;
            Context = context;
            FirstSeenUtc = firstSeenUtc;
            LastSeenUtc = lastSeenUtc;
            HitCount = hitCount;
        }

        public static PendingExternalRulePrompt Create(
            string ruleName,
            FirewallRuleInfo? rule,
            string context,
            DateTimeOffset nowUtc,
            string? appIdentityHint = null,
            string? displayNameHint = null)
        {
            // The rule's own identity wins, and the hint is used only when the normalized rule
            // value comes out blank, as when the rule is null.
            var appIdentity = GarvaTor.Core.Models.AppIdentity.NormalizeForStorage(rule?.AppIdentity ?? string.Empty);
            if (string.IsNullOrWhiteSpace(appIdentity))
            {
                appIdentity = GarvaTor.Core.Models.AppIdentity.NormalizeForStorage(appIdentityHint ?? string.Empty);
            }

            // Fallback chain for the name: the rule's display name, then the trimmed hint, then
            // the rule name itself.
            var displayName = string.IsNullOrWhiteSpace(rule?.DisplayName) ? string.Empty : rule!.DisplayName;
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = (displayNameHint ?? string.Empty).Trim();
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = ruleName;
            }

            // Example: with no display name and no hint, displayName equals ruleName, so the
            // equality test passes and the name derived from the app identity replaces it. If
            // nothing can be derived, the placeholder is kept.
            if (string.IsNullOrWhiteSpace(displayName)
                || LooksLikeGuidLabel(displayName)
                || string.Equals(displayName, ruleName, StringComparison.OrdinalIgnoreCase))
            {
                var derived = GarvaTor.Core.Models.AppIdentity.ToDisplay(appIdentity);
                if (!string.IsNullOrWhiteSpace(derived))
                {
                    displayName = derived;
                }
            }

            // A new prompt starts with first and last seen both set to nowUtc and a hit count of
            // 1.
            return new PendingExternalRulePrompt(
                ruleName,
                displayName,
                appIdentity,
                string.IsNullOrWhiteSpace(rule?.Action) ? "Unknown" : rule!.Action,
                string.IsNullOrWhiteSpace(rule?.Direction) ? "Unknown" : rule!.Direction,
                string.IsNullOrWhiteSpace(rule?.Protocol) ? "Unknown" : rule!.Protocol,
                string.IsNullOrWhiteSpace(rule?.Scope) ? "ANY" : rule!.Scope,
                string.IsNullOrWhiteSpace(rule?.Ports) ? "ANY" : rule!.Ports,
                (context ?? string.Empty).Trim(),
                nowUtc,
                nowUtc,
                1);
        }

        /// <summary>
        /// Merge rule: non-blank incoming values overwrite, and blank ones leave existing state
        /// alone, so a later sighting with less detail never erases what is already known.
        /// </summary>
        public void UpdateFrom(FirewallRuleInfo? rule, string context, DateTimeOffset nowUtc, string? appIdentityHint = null, string? displayNameHint = null)
        {
            // A display name from the rule always wins. The hint may only replace a current name
            // that looks like a placeholder.
            if (!string.IsNullOrWhiteSpace(rule?.DisplayName))
            {
                DisplayName = rule!.DisplayName;
            }
            else if (string.IsNullOrWhiteSpace(DisplayName) || LooksLikeGuidLabel(DisplayName) || string.Equals(DisplayName, RuleName, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(displayNameHint))
                {
                    DisplayName = displayNameHint.Trim();
                }
            }

            var normalizedAppIdentity = GarvaTor.Core.Models.AppIdentity.NormalizeForStorage(rule?.AppIdentity ?? string.Empty);
            if (string.IsNullOrWhiteSpace(normalizedAppIdentity))
            {
                normalizedAppIdentity = GarvaTor.Core.Models.AppIdentity.NormalizeForStorage(appIdentityHint ?? string.Empty);
            }

            // The identity is replaced only by a non-blank value, so a null rule with no hint
            // keeps the stored identity.
            if (!string.IsNullOrWhiteSpace(normalizedAppIdentity))
            {
                AppIdentity = normalizedAppIdentity;
            }

            // The placeholder check runs again because AppIdentity may have just changed and may
            // now yield a better derived name.
            if (string.IsNullOrWhiteSpace(DisplayName) || LooksLikeGuidLabel(DisplayName) || string.Equals(DisplayName, RuleName, StringComparison.OrdinalIgnoreCase))
            {
                var derived = GarvaTor.Core.Models.AppIdentity.ToDisplay(AppIdentity);
                if (!string.IsNullOrWhiteSpace(derived))
                {
                    DisplayName = derived;
                }
            }

            if (!string.IsNullOrWhiteSpace(rule?.Action)) Action = rule!.Action;
            if (!string.IsNullOrWhiteSpace(rule?.Direction)) Direction = rule!.Direction;
            if (!string.IsNullOrWhiteSpace(rule?.Protocol)) Protocol = rule!.Protocol;
            if (!string.IsNullOrWhiteSpace(rule?.Scope)) Scope = rule!.Scope;
            if (!string.IsNullOrWhiteSpace(rule?.Ports)) Ports = rule!.Ports;

            // Context is trimmed and replaced only when the new value is non-blank.
            var normalizedContext = (context ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(normalizedContext))
            {
                Context = normalizedContext;
            }

            LastSeenUtc = nowUtc;
            // In an unchecked context, HitCount at int.MaxValue wraps to int.MinValue when
            // incremented, and Math.Max then yields 1.
            HitCount = Math.Max(1, HitCount + 1);
        }

        /// <summary>
        /// Returns false for null or whitespace. Otherwise it accepts anything Guid.TryParse parses
        /// after trimming, or text wrapped in braces whose inner part parses.
        /// </summary>
        private static bool LooksLikeGuidLabel(string? value)
        {
            var candidate = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }

            if (Guid.TryParse(candidate, out _))
            {
                return true;
            }

            return candidate.StartsWith("{", StringComparison.Ordinal)
                && candidate.EndsWith("}", StringComparison.Ordinal)
                && Guid.TryParse(candidate[1..^1], out _);
        }

        /// <summary>
        /// Timestamps use the "O" round-trip format, which keeps the offset and full precision, so
        /// they can be parsed back exactly.
        /// </summary>
        public ExternalRulePromptSnapshot ToSnapshot()
        {
            return new ExternalRulePromptSnapshot(
                RuleName,
                DisplayName,
                AppIdentity,
                Action,
                Direction,
                Protocol,
                Scope,
                Ports,
                Context,
                HitCount,
                FirstSeenUtc.ToString("O"),
                LastSeenUtc.ToString("O"));
        }

        /// <summary>
        /// Defaults to a disabled rule. Unlike ToSnapshot, this drops Context, HitCount and the
        /// timestamps.
        /// </summary>
        public FirewallRuleInfo ToRuleInfo(bool enabled = false)
        {
            return new FirewallRuleInfo(
                RuleName,
                AppIdentity,
                Action,
                Direction,
                Protocol,
                enabled,
                Scope,
                Ports,
                DisplayName);
        }
    }

    /// <summary>
    /// Public shape of a pending prompt, with timestamps held as round-trip strings rather than
    /// DateTimeOffset values.
    /// </summary>
    public sealed record ExternalRulePromptSnapshot(
        string RuleName,
        string DisplayName,
        string AppIdentity,
        string Action,
        string Direction,
        string Protocol,
        string Scope,
        string Ports,
        string Context,
        int HitCount,
        string FirstSeenUtc,
        string LastSeenUtc);
}
