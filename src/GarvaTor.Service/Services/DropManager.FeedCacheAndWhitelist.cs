/*
 * Holds the drop list's address data. It downloads feeds with conditional HTTP requests, parses
 * feed text into CIDR strings, saves and loads them as a JSON document on disk, and turns them
 * into numeric ranges for matching. Feed and file entries go through TryNormalizeCidr, so a bare
 * address becomes a /32 or /128 entry and duplicates collapse. LoadCacheFromDisk publishes the
 * loaded lists, rebuilds ranges and clears the match cache in one block under _sync. Methods
 * ending in Locked read or write shared fields and expect the caller to hold _sync, as the calls
 * in LoadCacheFromDisk and InvalidateMatchCache do. ApplyWhitelistToCidrs takes the lock only to
 * copy the whitelist ranges, then cuts whitelisted spans out of each CIDR.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarvaTor.Service.Services;

public sealed partial class DropManager
{
    /// <summary>
    /// Builds a FeedLoadResult only from the previously held per-level lists and HTTP cache
    /// entries. It returns false when the requested levels hold no usable CIDRs.
    /// </summary>
    private static bool TryBuildFeedLoadFallbackFromPrevious(
        IReadOnlyList<int> levels,
        IReadOnlyDictionary<int, List<string>> previousByLevel,
        IReadOnlyDictionary<string, FeedHttpCacheEntry> previousFeedHttpCacheByUrl,
        out FeedLoadResult fallback)
    {
        // A case-insensitive union across all requested levels, so a CIDR listed under two levels
        // appears once in the flat list.
        var merged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byLevel = new Dictionary<int, List<string>>();
        foreach (var level in NormalizeLevels(levels))
        {
            // A level whose list is missing, null or empty gets no key in byLevel at all, not an
            // empty list.
            if (!previousByLevel.TryGetValue(level, out var cidrs) || cidrs == null || cidrs.Count == 0)
            {
                continue;
            }

            var normalized = cidrs
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A list made only of blank strings ends up empty and is skipped like a missing one.
            if (normalized.Count == 0)
            {
                continue;
            }

            byLevel[level] = normalized;
            foreach (var cidr in normalized)
            {
                merged.Add(cidr);
            }
        }

        // Even on false the out value holds non-null empty collections, so a caller that reads it
        // anyway does not get null.
        if (merged.Count == 0)
        {
            fallback = new FeedLoadResult(
                new List<string>(),
                new Dictionary<int, List<string>>(),
                new Dictionary<string, FeedHttpCacheEntry>(StringComparer.OrdinalIgnoreCase));
            return false;
        }

        // The HTTP cache map is copied into a new dictionary with case-insensitive URL keys, so
        // the result does not share the caller's dictionary.
        fallback = new FeedLoadResult(
            merged.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
            byLevel,
            previousFeedHttpCacheByUrl.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>
    /// A 304 reply returns a result marked unchanged with empty text. Any other non-success status
    /// throws from EnsureSuccessStatusCode, and success returns the body text. Both returned
    /// results carry the entry built by BuildFeedHttpCacheEntry.
    /// </summary>
    private static async Task<FeedDownloadResult> DownloadFeedWithConditionalAsync(
        Uri uri,
        FeedHttpCacheEntry? priorCacheEntry,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (priorCacheEntry is not null)
        {
            // An ETag that EntityTagHeaderValue cannot parse, such as one stored without its
            // quotes, is left out of the request rather than sent.
            var etag = (priorCacheEntry.ETag ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(etag) && EntityTagHeaderValue.TryParse(etag, out var tag))
            {
                request.Headers.IfNoneMatch.Add(tag);
            }

            var lastModified = (priorCacheEntry.LastModifiedUtc ?? string.Empty).Trim();
            // BuildFeedHttpCacheEntry stores this value in round-trip "O" format, which
            // DateTimeOffset.TryParse reads back with its offset.
            if (!string.IsNullOrWhiteSpace(lastModified) &&
                DateTimeOffset.TryParse(lastModified, out var modifiedSince))
            {
                request.Headers.IfModifiedSince = modifiedSince;
            }
        }

        // ResponseHeadersRead returns once headers arrive, so a 304 is handled without buffering a
        // body.
        using var response = await Http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        var nextCache = BuildFeedHttpCacheEntry(response, priorCacheEntry);
        // This check must come before EnsureSuccessStatusCode, because 304 is not a 2xx status and
        // would throw.
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            return new FeedDownloadResult(true, string.Empty, nextCache);
        }

        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return new FeedDownloadResult(false, text, nextCache);
    }

    /// <summary>
    /// Takes the validators from the response and falls back to the prior entry's values for any
    /// header that is absent. A 304 without an ETag header therefore keeps the old ETag for the
    /// next request.
    /// </summary>
    private static FeedHttpCacheEntry BuildFeedHttpCacheEntry(
        HttpResponseMessage response,
        FeedHttpCacheEntry? priorCacheEntry)
    {
        var etag = response.Headers.ETag?.ToString();
        if (string.IsNullOrWhiteSpace(etag))
        {
            etag = priorCacheEntry?.ETag ?? string.Empty;
        }

        // Last-Modified is a content header in this API, so it is read from Content.Headers rather
        // than response.Headers.
        var lastModified = response.Content.Headers.LastModified?.ToString("O");
        if (string.IsNullOrWhiteSpace(lastModified))
        {
            lastModified = priorCacheEntry?.LastModifiedUtc ?? string.Empty;
        }

        return new FeedHttpCacheEntry(
            etag?.Trim() ?? string.Empty,
            lastModified?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Adds accepted CIDRs to sink and passes each one to onAccepted. Whole-line comments start
    /// with ';', '#' or '!', and text after a ';' inside a line is dropped.
    /// </summary>
    private static void ParseFeed(string text, HashSet<string> sink, Action<string>? onAccepted = null)
    {
        if (sink is null)
        {
            return;
        }

        // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF without blank entries.
        // TrimEntries lets indented comment markers still be recognised.
        var lines = (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var rawLine in lines)
        {
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                continue;
            }

            if (rawLine.StartsWith(';') || rawLine.StartsWith('#') || rawLine.StartsWith('!'))
            {
                continue;
            }

            var beforeComment = rawLine.Split(';', 2, StringSplitOptions.TrimEntries)[0];
            if (string.IsNullOrWhiteSpace(beforeComment))
            {
                continue;
            }

            var tokens = beforeComment.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var token in tokens)
            {
                var candidate = (token ?? string.Empty).Trim('[', ']', '(', ')', ',');
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                // A token with no '/', '.' or ':' cannot be an address or CIDR, so it is skipped
                // before parsing.
                if (!candidate.Contains('/') && !candidate.Contains('.') && !candidate.Contains(':'))
                {
                    continue;
                }

                if (!TryNormalizeCidr(candidate, out var normalized))
                {
                    continue;
                }

                if (sink.Add(normalized))
                {
                    // Callback exceptions are swallowed so one failing callback does not stop the
                    // parse. The CIDR stays in sink either way.
                    try
                    {
                        onAccepted?.Invoke(normalized);
                    }
                    catch
                    {
                    }
                    break;
                }
            }
        }
    }

    private static bool TryNormalizeCidr(string raw, out string normalized)
    {
        normalized = string.Empty;
        var trimmed = (raw ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        if (!trimmed.Contains('/', StringComparison.Ordinal))
        {
            if (!IPAddress.TryParse(trimmed, out var singleIp))
            {
                return false;
            }

            // Every non-IPv4 address gets /128. For example, "2001:DB8::1" becomes
            // "2001:db8::1/128" because IPAddress prints IPv6 in lower case.
            normalized = singleIp.AddressFamily == AddressFamily.InterNetwork
                ? $"{singleIp}/32"
                : $"{singleIp}/128";
            return true;
        }

        var parts = trimmed.Split('/', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var ip))
        {
            return false;
        }

        // Invariant culture with NumberStyles.Integer accepts surrounding spaces and a sign. "+24"
        // passes, while "-1" parses and is then rejected by the range check.
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var prefix))
        {
            return false;
        }

        var maxPrefix = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        if (prefix < 0 || prefix > maxPrefix)
        {
            return false;
        }

        normalized = $"{ip}/{prefix}";
        return true;
    }

    /// <summary>
    /// Uses CommonApplicationData, a machine-wide folder rather than a per-user profile.
    /// </summary>
    private static string ResolveCachePath()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(folder, "GarvaTor", "firehol_blocklist_cache.json");
    }

    /// <summary>
    /// All parsing happens into locals and the shared fields are assigned only at the end. Any
    /// exception, such as malformed JSON or an unreadable file, is swallowed and leaves the
    /// in-memory state as it was.
    /// </summary>
    private void LoadCacheFromDisk()
    {
        try
        {
            if (!File.Exists(_cachePath))
            {
                return;
            }

            var data = JsonSerializer.Deserialize<DropCacheDocument>(File.ReadAllText(_cachePath));
            if (data is null)
            {
                return;
            }

            // The flat list keeps file order while dropping invalid and duplicate entries. Unlike
            // the per-level lists, it is not sorted here.
            var normalized = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cidr in data.Cidrs ?? Enumerable.Empty<string>())
            {
                if (!TryNormalizeCidr(cidr, out var normalizedCidr))
                {
                    continue;
                }

                if (seen.Add(normalizedCidr))
                {
                    normalized.Add(normalizedCidr);
                }
            }

            // If LevelsCsv yields no levels, the single Level field is used, and a zero or
            // negative value is treated as 1.
            var parsedLevels = ParseLevelsCsv(data.LevelsCsv);
            if (parsedLevels.Count == 0)
            {
                parsedLevels = NormalizeLevels(new int[] { data.Level > 0 ? data.Level : 1 }).ToList();
            }

            var byLevel = new Dictionary<int, List<string>>();
            // Keys are strings in the JSON, and non-numeric ones are skipped. If two keys clamp to
            // the same level, the one enumerated later replaces the earlier.
            if (data.LevelCidrs is not null && data.LevelCidrs.Count > 0)
            {
                foreach (var kv in data.LevelCidrs)
                {
                    if (!int.TryParse(kv.Key, out var levelKey))
                    {
                        continue;
                    }

                    var clamped = ClampLevel(levelKey);
                    var list = new List<string>();
                    var localSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var cidr in kv.Value ?? new List<string>())
                    {
                        if (!TryNormalizeCidr(cidr, out var normalizedCidr))
                        {
                            continue;
                        }

                        if (localSeen.Add(normalizedCidr))
                        {
                            list.Add(normalizedCidr);
                        }
                    }

                    byLevel[clamped] = list
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
            }

            // A document without per-level data maps every active level to its own copy of the
            // flat list.
            if (byLevel.Count == 0)
            {
                foreach (var level in NormalizeLevels(parsedLevels))
                {
                    byLevel[level] = new List<string>(normalized);
                }
            }

            // Blank URLs and null entries are dropped, and stored validator values are trimmed.
            var loadedFeedHttpCache = new Dictionary<string, FeedHttpCacheEntry>(StringComparer.OrdinalIgnoreCase);
            if (data.FeedHttpCache is not null && data.FeedHttpCache.Count > 0)
            {
                foreach (var kv in data.FeedHttpCache)
                {
                    var url = (kv.Key ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        continue;
                    }

                    var value = kv.Value;
                    if (value is null)
                    {
                        continue;
                    }

                    loadedFeedHttpCache[url] = new FeedHttpCacheEntry(
                        (value.ETag ?? string.Empty).Trim(),
                        (value.LastModifiedUtc ?? string.Empty).Trim());
                }
            }

            // Everything is swapped in one locked block so no reader sees new CIDRs with old
            // ranges. RebuildRangesLocked reads _cidrs and _cidrsByLevel, so it must follow their
            // assignment. The match cache is cleared because earlier results came from the old
            // ranges.
            lock (_sync)
            {
                _cidrs = normalized;
                _cidrsByLevel = byLevel;
                _feedHttpCacheByUrl = loadedFeedHttpCache;
                RebuildSummaryCountsLocked();
                _activeLevels = NormalizeLevels(parsedLevels);
                _lastRefreshAttemptUtc = ParseIsoOrMin(data.LastRefreshAttemptUtc);
                _lastRefreshSuccessUtc = ParseIsoOrMin(data.LastRefreshSuccessUtc);
                _nextRefreshUtc = ParseIsoOrMin(data.NextRefreshUtc);
                _lastRefreshError = data.LastRefreshError ?? string.Empty;
                RebuildRangesLocked();
                ClearMatchCacheLocked();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies state under the lock, then serializes and writes outside it so disk I/O does not hold
    /// _sync. The JSON goes to a ".tmp" sibling first and is then moved over the cache file with
    /// overwrite. Errors are swallowed.
    /// </summary>
    private void SaveCacheNoThrow()
    {
        DropCacheDocument? payload = null;
        lock (_sync)
        {
            var normalizedLevels = NormalizeLevels(_activeLevels);
            // The last normalized level becomes Level, or 1 when none are active.
            // LoadCacheFromDisk reads Level only when LevelsCsv yields nothing.
            var primaryLevel = normalizedLevels.Count > 0 ? normalizedLevels[normalizedLevels.Count - 1] : 1;
            payload = new DropCacheDocument
            {
                Level = primaryLevel,
                LevelsCsv = LevelsToCsv(normalizedLevels),
                Cidrs = _cidrs.ToList(),
                LevelCidrs = _cidrsByLevel.ToDictionary(
                    kv => kv.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    kv => kv.Value.ToList()),
                FeedHttpCache = _feedHttpCacheByUrl.ToDictionary(
                    kv => kv.Key,
                    kv => kv.Value,
                    StringComparer.OrdinalIgnoreCase),
                LastRefreshAttemptUtc = ToIso(_lastRefreshAttemptUtc),
                LastRefreshSuccessUtc = ToIso(_lastRefreshSuccessUtc),
                NextRefreshUtc = ToIso(_nextRefreshUtc),
                LastRefreshError = _lastRefreshError
            };
        }

        try
        {
            var directory = Path.GetDirectoryName(_cachePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var tempPath = _cachePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(payload));
            File.Move(tempPath, _cachePath, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Null, blank or unparsable text yields DateTimeOffset.MinValue rather than throwing.
    /// </summary>
    private static DateTimeOffset ParseIsoOrMin(string value)
    {
        return DateTimeOffset.TryParse(value, out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Converts _cidrs and each per-level list into numeric start/end ranges per address family.
    /// Each list is merged through MergeRangesV4 or MergeRangesV6, and entries TryParseCidrRange
    /// rejects are skipped. It replaces the four range fields, so it needs _sync held.
    /// </summary>
    private void RebuildRangesLocked()
    {
        var v4 = new List<RangeV4>();
        var v6 = new List<RangeV6>();

        foreach (var cidr in _cidrs)
        {
            if (!TryParseCidrRange(cidr, out var addressFamily, out var start4, out var end4, out var start6, out var end6))
            {
                continue;
            }

            if (addressFamily == AddressFamily.InterNetwork)
            {
                v4.Add(new RangeV4(start4, end4));
            }
            else if (addressFamily == AddressFamily.InterNetworkV6)
            {
                v6.Add(new RangeV6(start6, end6));
            }
        }

        var byLevelV4 = new Dictionary<int, List<RangeV4>>();
        var byLevelV6 = new Dictionary<int, List<RangeV6>>();
        foreach (var kv in _cidrsByLevel)
        {
            var level = ClampLevel(kv.Key);
            var levelV4 = new List<RangeV4>();
            var levelV6 = new List<RangeV6>();

            foreach (var cidr in kv.Value ?? new List<string>())
            {
                if (!TryParseCidrRange(cidr, out var addressFamily, out var start4, out var end4, out var start6, out var end6))
                {
                    continue;
                }

                if (addressFamily == AddressFamily.InterNetwork)
                {
                    levelV4.Add(new RangeV4(start4, end4));
                }
                else if (addressFamily == AddressFamily.InterNetworkV6)
                {
                    levelV6.Add(new RangeV6(start6, end6));
                }
            }

            // Each level gets a key in both family dictionaries, even when its list held addresses
            // of only one family.
            byLevelV4[level] = MergeRangesV4(levelV4);
            byLevelV6[level] = MergeRangesV6(levelV6);
        }

        _rangesV4 = MergeRangesV4(v4);
        _rangesV6 = MergeRangesV6(v6);
        _rangesV4ByLevel = byLevelV4;
        _rangesV6ByLevel = byLevelV6;
    }

    /// <summary>
    /// Performs the same conversion for _customCidrs alone, writing only the two custom range
    /// fields.
    /// </summary>
    private void RebuildCustomRangesLocked()
    {
        var v4 = new List<RangeV4>();
        var v6 = new List<RangeV6>();

        foreach (var cidr in _customCidrs)
        {
            if (!TryParseCidrRange(cidr, out var addressFamily, out var start4, out var end4, out var start6, out var end6))
            {
                continue;
            }

            if (addressFamily == AddressFamily.InterNetwork)
            {
                v4.Add(new RangeV4(start4, end4));
            }
            else if (addressFamily == AddressFamily.InterNetworkV6)
            {
                v6.Add(new RangeV6(start6, end6));
            }
        }

        _customRangesV4 = MergeRangesV4(v4);
        _customRangesV6 = MergeRangesV6(v6);
    }

    /// <summary>
    /// Hashes trimmed non-blank URLs one per line, then a "---" line, then the trimmed inline text,
    /// and returns SHA-256 as 64 upper-case hex characters. Reordering URLs changes the result, but
    /// whitespace at the ends of the inline text does not. The separator keeps URL "a" with no
    /// inline text ("a\n---\n") apart from no URLs with inline "a" ("---\na").
    /// </summary>
    private static string BuildCustomSourceFingerprint(IReadOnlyList<string> urls, string inlineText)
    {
        var sb = new StringBuilder();
        foreach (var url in urls ?? Array.Empty<string>())
        {
            var trimmed = (url ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                sb.AppendLine(trimmed);
            }
        }

        sb.AppendLine("---");
        if (!string.IsNullOrWhiteSpace(inlineText))
        {
            sb.Append(inlineText.Trim());
        }

        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Both collections are cleared together so they stay consistent with each other.
    /// </summary>
    private void ClearMatchCacheLocked()
    {
        _matchCache.Clear();
        _matchCacheOrder.Clear();
    }

    /// <summary>
    /// Takes _sync for callers that do not already hold it.
    /// </summary>
    private void InvalidateMatchCache()
    {
        lock (_sync)
        {
            ClearMatchCacheLocked();
        }
    }

    /// <summary>
    /// Rebuilds the merged whitelist ranges from the effective whitelist. Entries TryParseCidrRange
    /// rejects are skipped.
    /// </summary>
    private void RebuildWhitelistSetsLocked()
    {
        var v4 = new List<RangeV4>();
        var v6 = new List<RangeV6>();
        foreach (var cidr in EnumerateEffectiveWhitelistCidrsLocked())
        {
            if (!TryParseCidrRange(cidr, out var family, out var start4, out var end4, out var start6, out var end6))
            {
                continue;
            }

            if (family == AddressFamily.InterNetwork)
            {
                v4.Add(new RangeV4(start4, end4));
            }
            else if (family == AddressFamily.InterNetworkV6)
            {
                v6.Add(new RangeV6(start6, end6));
            }
        }

        _whitelistRangesV4 = MergeRangesV4(v4);
        _whitelistRangesV6 = MergeRangesV6(v6);
    }

    private IEnumerable<string> EnumerateEffectiveWhitelistCidrsLocked()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var cidr in _runtimeState.BlocklistWhitelistIps)
        {
            var normalized = (cidr ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized) || !seen.Add(normalized))
            {
                continue;
            }

            yield return normalized;
        }

        if (!_runtimeState.ContentFilterEnabled)
        {
            yield break;
        }

        var provider = (_runtimeState.ContentFilterSecureUpstreamProvider ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(provider))
        {
            yield break;
        }

        if (!SecureUpstreamWhitelistCidrs.TryGetValue(provider, out var upstreamCidrs) || upstreamCidrs is null)
        {
            yield break;
        }

        foreach (var cidr in upstreamCidrs)
        {
            var normalized = (cidr ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized) || !seen.Add(normalized))
            {
                continue;
            }

            yield return normalized;
        }
    }

    /// <summary>
    /// Addresses of any family other than IPv4 or IPv6 are never whitelisted.
    /// </summary>
    private bool IsWhitelistedLocked(IPAddress ip)
    {
        return ip.AddressFamily switch
        {
            AddressFamily.InterNetwork => IsIpv4ListedInRangesLocked(ToUInt32(ip), _whitelistRangesV4),
            AddressFamily.InterNetworkV6 => IsIpv6ListedInRangesLocked(ToUInt128(ip), _whitelistRangesV6),
            _ => false
        };
    }

    private List<string> ApplyWhitelistToCidrs(IReadOnlyList<string> cidrs)
    {
        List<RangeV4> whitelistV4;
        List<RangeV6> whitelistV6;
        lock (_sync)
        {
            // The whitelist is copied under the lock so the rest runs without holding _sync and is
            // unaffected by a concurrent rebuild.
            whitelistV4 = new List<RangeV4>(_whitelistRangesV4);
            whitelistV6 = new List<RangeV6>(_whitelistRangesV6);
        }

        // This path returns the input as a new list without normalizing, validating or
        // deduplicating it. Only the path below drops invalid or duplicate entries.
        if (cidrs is null || cidrs.Count == 0 || (whitelistV4.Count == 0 && whitelistV6.Count == 0))
        {
            return (cidrs ?? Array.Empty<string>()).ToList();
        }

        var output = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawCidr in cidrs)
        {
            if (!TryNormalizeCidr(rawCidr, out var normalized) ||
                !TryParseCidrRange(normalized, out var family, out var startV4, out var endV4, out var startV6, out var endV6))
            {
                continue;
            }

            if (family == AddressFamily.InterNetwork)
            {
                // A whitelist range overlaps when it ends at or after the CIDR's start and starts
                // at or before its end. Matches are sorted by start before subtraction.
                var overlaps = whitelistV4
                    .Where(x => x.End >= startV4 && x.Start <= endV4)
                    .OrderBy(x => x.Start)
                    .ToList();
                if (overlaps.Count == 0)
                {
                    if (seen.Add(normalized))
                    {
                        output.Add(normalized);
                    }
                    continue;
                }

                // The span is cut by each overlap in turn, stopping once nothing remains, as when
                // a whitelist range covers the whole CIDR.
                var pieces = new List<RangeV4> { new RangeV4(startV4, endV4) };
                foreach (var remove in overlaps)
                {
                    pieces = ExcludeIpv4Range(pieces, remove);
                    if (pieces.Count == 0)
                    {
                        break;
                    }
                }

                foreach (var piece in pieces)
                {
                    var splitCidrs = ExpandRangeV4ToCidrs(piece.Start, piece.End);
                    foreach (var split in splitCidrs)
                    {
                        if (seen.Add(split))
                        {
                            output.Add(split);
                        }
                    }
                }
            }
            else if (family == AddressFamily.InterNetworkV6)
            {
                var overlaps = whitelistV6
                    .Where(x => x.End >= startV6 && x.Start <= endV6)
                    .OrderBy(x => x.Start)
                    .ToList();
                if (overlaps.Count == 0)
                {
                    if (seen.Add(normalized))
                    {
                        output.Add(normalized);
                    }
                    continue;
                }

                var pieces = new List<RangeV6> { new RangeV6(startV6, endV6) };
                foreach (var remove in overlaps)
                {
                    pieces = ExcludeIpv6Range(pieces, remove);
                    if (pieces.Count == 0)
                    {
                        break;
                    }
                }

                foreach (var piece in pieces)
                {
                    var splitCidrs = ExpandRangeV6ToCidrs(piece.Start, piece.End);
                    foreach (var split in splitCidrs)
                    {
                        if (seen.Add(split))
                        {
                            output.Add(split);
                        }
                    }
                }
            }
            else if (seen.Add(normalized))
            {
                output.Add(normalized);
            }
        }

        return output;
    }

    /// <summary>
    /// Subtracts excluded from every range. A range that does not overlap is kept whole, and an
    /// overlapping one leaves up to a left and a right piece. For example, 10–20 minus 13–15 gives
    /// 10–12 and 16–20, while 10–20 minus 5–25 gives nothing.
    /// </summary>
    private static List<RangeV4> ExcludeIpv4Range(IReadOnlyList<RangeV4> ranges, RangeV4 excluded)
    {
        var results = new List<RangeV4>(ranges.Count + 1);
        foreach (var range in ranges)
        {
            if (excluded.End < range.Start || excluded.Start > range.End)
            {
                results.Add(range);
                continue;
            }

            // The -1u and +1u cannot wrap. A left piece exists only when excluded.Start exceeds
            // range.Start, so it is at least 1. A right piece exists only when excluded.End is
            // below range.End, so it is below the maximum.
            if (excluded.Start > range.Start)
            {
                results.Add(new RangeV4(range.Start, excluded.Start - 1u));
            }

            if (excluded.End < range.End)
            {
                results.Add(new RangeV4(excluded.End + 1u, range.End));
            }
        }

        return results;
    }

    /// <summary>
    /// Does the same subtraction on 128-bit values, with the same no-wrap reasoning for the -1 and
    /// +1.
    /// </summary>
    private static List<RangeV6> ExcludeIpv6Range(IReadOnlyList<RangeV6> ranges, RangeV6 excluded)
    {
        var results = new List<RangeV6>(ranges.Count + 1);
        foreach (var range in ranges)
        {
            if (excluded.End < range.Start || excluded.Start > range.End)
            {
                results.Add(range);
                continue;
            }

            if (excluded.Start > range.Start)
            {
                results.Add(new RangeV6(range.Start, excluded.Start - 1));
            }

            if (excluded.End < range.End)
            {
                results.Add(new RangeV6(excluded.End + 1, range.End));
            }
        }

        return results;
    }
}
