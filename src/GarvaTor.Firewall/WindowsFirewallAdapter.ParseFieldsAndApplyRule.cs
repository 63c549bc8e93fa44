/*
 * Turns the text fields of a firewall rule request into normalized values, finds an existing rule
 * that this adapter owns and that matches the request, and writes the request onto a rule object
 * reached through dynamic properties. The parsers return false, or give back "*", instead of
 * throwing; TryParsePorts also returns an error message. FindExistingRule selects a rule by
 * direction, by the profile token stored in the rule's name and by identity. ApplyRule then
 * overwrites every field that matters, so an updated rule and a new rule end up alike.
 * SetRuleProperty wraps the errors raised by the required writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using GarvaTor.Core.Models;
using Microsoft.Win32;

namespace GarvaTor.Firewall
{
    public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
    {
        /// <summary>
        /// Trims the input and compares it ignoring case, so " IN " and "Inbound" both give
        /// Inbound. A null input becomes empty, which matches nothing and returns false with
        /// direction left at its default.
        /// </summary>
        private static bool TryParseDirection(string value, out RuleDirection direction)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Equals("in", StringComparison.OrdinalIgnoreCase) || normalized.Equals("inbound", StringComparison.OrdinalIgnoreCase))
            {
                direction = RuleDirection.Inbound;
                return true;
            }

            if (normalized.Equals("out", StringComparison.OrdinalIgnoreCase) || normalized.Equals("outbound", StringComparison.OrdinalIgnoreCase))
            {
                direction = RuleDirection.Outbound;
                return true;
            }

            direction = default;
            return false;
        }

        /// <summary>
        /// A blank value, "all", "any" or "*" gives Any, so a missing protocol is not an error. The
        /// only number accepted is "1", which gives Icmp; "6" or "17" return false rather than Tcp
        /// or Udp.
        /// </summary>
        private static bool TryParseProtocol(string value, out RuleProtocol protocol)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized)
                || normalized.Equals("all", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("any", StringComparison.OrdinalIgnoreCase)
                || normalized == "*")
            {
                protocol = RuleProtocol.Any;
                return true;
            }

            if (normalized.Equals("tcp", StringComparison.OrdinalIgnoreCase))
            {
                protocol = RuleProtocol.Tcp;
                return true;
            }

            if (normalized.Equals("udp", StringComparison.OrdinalIgnoreCase))
            {
                protocol = RuleProtocol.Udp;
                return true;
            }

            if (normalized.Equals("icmp", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("icmpv4", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("1", StringComparison.OrdinalIgnoreCase))
            {
                protocol = RuleProtocol.Icmp;
                return true;
            }

            protocol = default;
            return false;
        }

        private static string NormalizeScope(string scope)
        {
            var normalized = (scope ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Equals("any", StringComparison.OrdinalIgnoreCase) || normalized == "*")
            {
                return "*";
            }

            return normalized.Replace(" ", string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only trims the input and turns wildcards into "*". It does not check ports or protocol
        /// the way TryParsePorts does.
        /// </summary>
        private static string NormalizePortsInput(string ports)
        {
            var normalized = (ports ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Equals("any", StringComparison.OrdinalIgnoreCase) || normalized == "*")
            {
                return "*";
            }

            return normalized;
        }

        /// <summary>
        /// Gives "*" and a null error by default, so each early return of true means "any port".
        /// </summary>
        private static bool TryParsePorts(string value, RuleProtocol protocol, out string portsNormalized, out string error)
        {
            portsNormalized = "*";
            error = null;
            var normalized = (value ?? string.Empty).Trim();

            // The wildcard check comes before the protocol check, so an ICMP or Any rule can still
            // have "*" ports.
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Equals("any", StringComparison.OrdinalIgnoreCase) || normalized == "*")
            {
                return true;
            }

            if (protocol != RuleProtocol.Tcp && protocol != RuleProtocol.Udp)
            {
                error = "Port-specific rules require TCP or UDP.";
                return false;
            }

            // Splits on commas and removes spaces inside each entry, so "1000 - 2000" becomes the
            // single token "1000-2000".
            var tokens = normalized
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => x.Replace(" ", string.Empty, StringComparison.Ordinal))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            // Input made only of separators, such as ",,", leaves no tokens and is treated as "any
            // port".
            if (tokens.Count == 0)
            {
                return true;
            }

            var outputTokens = new List<string>(tokens.Count);
            foreach (var token in tokens)
            {
                var part = token.Trim();
                if (part.Contains('-', StringComparison.Ordinal))
                {
                    // Splits at the first dash only. "1-2-3" gives "2-3" as the end, which fails
                    // to parse, and "-5" gives an empty start, which also fails.
                    var rangeParts = part.Split('-', 2, StringSplitOptions.TrimEntries);
                    if (rangeParts.Length != 2
                        || !int.TryParse(rangeParts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var start)
                        || !int.TryParse(rangeParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var end)
                        || start < 1 || start > 65535
                        || end < 1 || end > 65535
                        || end < start)
                    {
                        error = "Invalid port range: " + token;
                        return false;
                    }

                    // Rebuilds each range from the parsed integers, so leading zeros are dropped:
                    // "0080-0090" becomes "80-90". A range with equal ends, such as "5-5", is
                    // accepted.
                    outputTokens.Add($"{start}-{end}");
                    continue;
                }

                if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)
                    || port < 1
                    || port > 65535)
                {
                    // The error message quotes the raw token, not the trimmed one.
                    error = "Invalid port: " + token;
                    return false;
                }

                // Worked example: "80, 0443,1000-2000" gives "80,443,1000-2000". The order of the
                // input is kept and duplicates are not removed.
                outputTokens.Add(port.ToString(CultureInfo.InvariantCulture));
            }

            portsNormalized = outputTokens.Count == 0 ? "*" : string.Join(",", outputTokens);
            return true;
        }

        /// <summary>
        /// Checks for cancellation before each rule is examined. It returns the first rule, in
        /// enumeration order, that passes all four filters, or null if none does. Direction is
        /// compared as an integer against the enum value of the request.
        /// </summary>
        private static dynamic FindExistingRule(dynamic policy, ParsedRuleRequest request, CancellationToken cancellationToken)
        {
            foreach (var rawRule in (IEnumerable)EnumerateRules(policy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var rule = (dynamic)rawRule;
                if (!IsOurRule(rule))
                {
                    continue;
                }

                if (ToInt(GetDynamicProperty(rule, "Direction")) != (int)request.Direction)
                {
                    continue;
                }

                if (!RuleMatchesProfile(rule, request.ProfileToken))
                {
                    continue;
                }

                if (!IdentityMatches(rule, request.Identity))
                {
                    continue;
                }

                return rule;
            }

            return null;
        }

        /// <summary>
        /// An Any identity matches only a rule with both ServiceName and ApplicationName blank. A
        /// Service identity compares ServiceName alone, so the ApplicationName that ApplyRule may
        /// fill with the resolved path does not affect the match.
        /// </summary>
        private static bool IdentityMatches(object rule, ParsedIdentity identity)
        {
            switch (identity.Kind)
            {
                case IdentityKind.Any:
                    return string.IsNullOrWhiteSpace(SafeString(GetDynamicProperty(rule, "ServiceName")))
                        && string.IsNullOrWhiteSpace(SafeString(GetDynamicProperty(rule, "ApplicationName")));
                case IdentityKind.Service:
                    return SafeString(GetDynamicProperty(rule, "ServiceName")).Equals(identity.Value, StringComparison.OrdinalIgnoreCase);
                case IdentityKind.System:
                    return SafeString(GetDynamicProperty(rule, "ApplicationName")).Equals(@"System", StringComparison.OrdinalIgnoreCase);
                default:
                    // Program identities are compared after both sides go through
                    // NormalizeProgramPathForCompare, ignoring case, so spelling differences in
                    // the path that this function removes do not block a match.
                    return NormalizeProgramPathForCompare(SafeString(GetDynamicProperty(rule, "ApplicationName")))
                        .Equals(NormalizeProgramPathForCompare(identity.Value), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The profile comes from a token inside the rule name, not from the Profiles property.
        /// That property is always written as int.MaxValue by ApplyRule.
        /// </summary>
        private static bool RuleMatchesProfile(object rule, string requestedProfileToken)
        {
            var expectedToken = NormalizeProfileToken(requestedProfileToken);
            var currentToken = ExtractProfileTokenFromRuleName(SafeString(GetDynamicProperty(rule, "Name")));
            return currentToken.Equals(expectedToken, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A write done through SetRuleProperty aborts the apply with an InvalidOperationException.
        /// Grouping, RemotePorts, EdgeTraversalOptions and the clearing of identity fields go
        /// through TrySetDynamicProperty instead.
        /// </summary>
        private static void ApplyRule(object rule, string ruleName, string description, ParsedRuleRequest request)
        {
            SetRuleProperty(rule, "Name", ruleName);
            SetRuleProperty(rule, "Description", description);
            TrySetDynamicProperty(rule, "Grouping", PrimaryRuleGroup);
            SetRuleProperty(rule, "Action", (int)request.Action);
            SetRuleProperty(rule, "Direction", (int)request.Direction);
            SetRuleProperty(rule, "Enabled", true);
            // int.MaxValue sets every profile bit, so scoping by profile depends only on the token
            // in ruleName.
            SetRuleProperty(rule, "Profiles", int.MaxValue);
            // Protocol is written before both port fields. This matches TryParsePorts, which
            // produces ports other than "*" only for TCP or UDP.
            SetRuleProperty(rule, "Protocol", (int)request.Protocol);
            SetRuleProperty(rule, "LocalAddresses", request.LocalScopeNormalized);
            SetRuleProperty(rule, "RemoteAddresses", request.RemoteScopeNormalized);
            SetRuleProperty(rule, "LocalPorts", request.LocalPortsNormalized);
            TrySetDynamicProperty(rule, "RemotePorts", request.RemotePortsNormalized);
            SetRuleProperty(rule, "InterfaceTypes", "All");
            TrySetDynamicProperty(rule, "EdgeTraversalOptions", 0);

            switch (request.Identity.Kind)
            {
                case IdentityKind.Service:
                    SetRuleProperty(rule, "ServiceName", request.Identity.Value);
                    // When the service's program path cannot be resolved, ApplicationName is
                    // cleared, so the rule is bound only by the service name.
                    if (TryResolveServiceProgramPath(request.Identity.Value, out var servicePath))
                    {
                        SetRuleProperty(rule, "ApplicationName", servicePath);
                    }
                    else
                    {
                        TrySetDynamicProperty(rule, "ApplicationName", string.Empty);
                    }
                    break;
                case IdentityKind.System:
                    SetRuleProperty(rule, "ApplicationName", @"System");
                    TrySetDynamicProperty(rule, "ServiceName", string.Empty);
                    break;
                case IdentityKind.Any:
                    TrySetDynamicProperty(rule, "ServiceName", string.Empty);
                    TrySetDynamicProperty(rule, "ApplicationName", string.Empty);
                    break;
                default:
                    SetRuleProperty(rule, "ApplicationName", request.Identity.Value);
                    TrySetDynamicProperty(rule, "ServiceName", string.Empty);
                    break;
            }
        }

        /// <summary>
        /// If a write fails, the error is rethrown with the property name and the value formatted
        /// in the invariant culture; a null value is shown as "&lt;null&gt;". The original
        /// exception is kept as the inner exception.
        /// </summary>
        private static void SetRuleProperty(object rule, string propertyName, object value)
        {
            try
            {
                SetDynamicProperty(rule, propertyName, value);
            }
            catch (Exception ex)
            {
                var serializedValue = value == null
                    ? "<null>"
                    : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "<null>";
                throw new InvalidOperationException(
                    $"Failed to set firewall property '{propertyName}'='{serializedValue}': {ExplainException(ex)}",
                    ex);
            }
        }
    }
}
