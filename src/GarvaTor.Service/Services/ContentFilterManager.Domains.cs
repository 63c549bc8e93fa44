using System.Globalization;
using System.Net;

namespace GarvaTor.Service.Services;

public sealed partial class ContentFilterManager
{
    private static readonly IdnMapping Idn = new();

    /// <summary>
    /// The DNS-over-TLS providers the resolver can forward to, keyed as ServiceRuntimeState
    /// normalises them; the addresses match DropManager's resolver whitelist.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SecureUpstreamProvider> SecureUpstreamProviders =
        new Dictionary<string, SecureUpstreamProvider>(StringComparer.OrdinalIgnoreCase)
        {
            ["cloudflare"] = new("cloudflare", "Cloudflare", "cloudflare-dns.com", ["1.1.1.1", "1.0.0.1", "2606:4700:4700::1111", "2606:4700:4700::1001"]),
            ["quad9"] = new("quad9", "Quad9", "dns.quad9.net", ["9.9.9.9", "149.112.112.112", "2620:fe::fe", "2620:fe::9"]),
            ["google"] = new("google", "Google", "dns.google", ["8.8.8.8", "8.8.4.4", "2001:4860:4860::8888", "2001:4860:4860::8844"]),
            ["adguard"] = new("adguard", "AdGuard", "dns.adguard-dns.com", ["94.140.14.14", "94.140.15.15", "2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff"])
        };

    /// <summary>
    /// Known secure (DoT/DoH) resolvers: reaching one directly bypasses the local resolver. Built
    /// after SecureUpstreamProviders, which sits above it in this file.
    /// </summary>
    private static readonly IReadOnlyList<ResolverMatcher> SecureResolverMatchers = SecureUpstreamProviders.Values
        .SelectMany(provider => provider.Addresses.Select(address => BuildResolverMatcher(address, provider.Label)))
        .ToList();

    private static ResolverMatcher BuildResolverMatcher(string scope, string label)
    {
        var parts = scope.Split('/', 2);
        var address = IPAddress.Parse(parts[0]);
        var bytes = address.GetAddressBytes();
        var prefixBits = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : bytes.Length * 8;
        return new ResolverMatcher(scope, label, address.AddressFamily, bytes, prefixBits);
    }

    /// <summary>
    /// Lower-case, without quotes, a "*." wildcard or outer dots; international names become
    /// punycode. IP addresses, single labels and names with characters DNS names cannot hold give
    /// an empty string.
    /// </summary>
    private static string NormalizeDomain(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().Trim('"', '\'').Trim();
        if (normalized.StartsWith("*.", StringComparison.Ordinal))
        {
            normalized = normalized[2..];
        }

        normalized = normalized.Trim('.').ToLowerInvariant();
        if (normalized.Length <= 0 || IPAddress.TryParse(normalized, out _))
        {
            return string.Empty;
        }

        if (normalized.Any(c => c > 127))
        {
            try
            {
                normalized = Idn.GetAscii(normalized);
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        var labels = normalized.Split('.');
        if (normalized.Length > 253 ||
            labels.Length < 2 ||
            labels.Any(label => label.Length is 0 or > 63 || !label.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_')))
        {
            return string.Empty;
        }

        return normalized;
    }

    /// <summary>
    /// Normalised, blanks and invalid names dropped, first occurrence kept.
    /// </summary>
    private static List<string> NormalizeDomains(IEnumerable<string>? values)
    {
        return (values ?? [])
            .Select(NormalizeDomain)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Trimmed and lower-cased like ServiceRuntimeState stores them; a key with characters other
    /// than letters, digits, '-' and '_' gives an empty string. Unknown but well-formed keys stay,
    /// so the feed check reports them as unavailable.
    /// </summary>
    private static string NormalizeCategoryKey(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_')
            ? normalized
            : string.Empty;
    }

    /// <summary>
    /// Order is kept, since the first matching category names a feed match.
    /// </summary>
    private static List<string> NormalizeCategoryKeys(IEnumerable<string>? values)
    {
        return (values ?? [])
            .Select(NormalizeCategoryKey)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A token matches itself and every name below it: "ads.example" matches "x.ads.example" but
    /// not "badads.example".
    /// </summary>
    private static bool DomainMatchesToken(string domain, string token)
    {
        return domain.Equals(token, StringComparison.OrdinalIgnoreCase) ||
               domain.EndsWith("." + token, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks up the name and each parent in turn, so a large feed set needs one lookup per label.
    /// The matched entry comes back in matchedToken.
    /// </summary>
    private static bool DomainMatchesSet(string domain, HashSet<string> domains, out string matchedToken)
    {
        var candidate = domain;
        while (!string.IsNullOrEmpty(candidate))
        {
            if (domains.Contains(candidate))
            {
                matchedToken = candidate;
                return true;
            }

            var dot = candidate.IndexOf('.');
            candidate = dot < 0 ? string.Empty : candidate[(dot + 1)..];
        }

        matchedToken = string.Empty;
        return false;
    }

    private static bool TryGetSecureUpstreamProvider(string providerId, out SecureUpstreamProvider provider)
    {
        return SecureUpstreamProviders.TryGetValue(providerId ?? string.Empty, out provider);
    }

    /// <summary>
    /// The resolver scopes the DNS lockdown blocks: every known secure resolver except the
    /// selected upstream provider, which the local resolver itself must still reach.
    /// </summary>
    private static IReadOnlyList<ResolverScope> BuildEffectiveSecureResolverScopes(string selectedProviderId)
    {
        var selectedAddresses = TryGetSecureUpstreamProvider(selectedProviderId, out var selected)
            ? new HashSet<string>(selected.Addresses, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return SecureResolverMatchers
            .Where(x => !selectedAddresses.Contains(x.Scope))
            .Select(x => new ResolverScope(x.Scope, x.Label))
            .ToList();
    }

    /// <summary>
    /// IPv4-mapped IPv6 addresses are compared as IPv4. Only the first PrefixBits bits count.
    /// </summary>
    private static bool TryGetSecureResolverLabel(string? remoteIp, out string label)
    {
        label = string.Empty;
        if (!IPAddress.TryParse((remoteIp ?? string.Empty).Trim(), out var address))
        {
            return false;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        var bytes = address.GetAddressBytes();
        foreach (var matcher in SecureResolverMatchers)
        {
            if (matcher.Family != address.AddressFamily)
            {
                continue;
            }

            var fullBytes = matcher.PrefixBits / 8;
            var remainingBits = matcher.PrefixBits % 8;
            var matches = bytes.AsSpan(0, fullBytes).SequenceEqual(matcher.NetworkBytes.AsSpan(0, fullBytes));
            if (matches && remainingBits > 0)
            {
                var mask = (byte)(0xFF << (8 - remainingBits));
                matches = (bytes[fullBytes] & mask) == (matcher.NetworkBytes[fullBytes] & mask);
            }

            if (matches)
            {
                label = matcher.Label;
                return true;
            }
        }

        return false;
    }
}
