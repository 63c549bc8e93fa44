using System.Globalization;
using System.Text.Json;
using GarvaTor.Contracts.Ipc;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Page size of query_dns_events and query_blocklist_hits when the request names none.
    /// </summary>
    private const int DnsHistoryDefaultPageLimit = 100;

    private static readonly char[] ArgListSeparators = { ',', ';', '\n', '\r', '\t' };

    /// <summary>
    /// set_blocklist_enabled and set_spamhaus_drop_enabled: in state the Spamhaus DROP toggle is
    /// the blocklist's own, so both switch the FireHOL levels through one call. "enabled" enforces,
    /// "monitorEnabled" alone identifies; enforcing implies monitoring.
    /// </summary>
    private async Task<ServiceResponse> HandleSetBlocklistEnabledAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryGetBool(args, "enabled", out var enabled))
        {
            return new ServiceResponse(false, "Missing enabled.", "ValidationFailed");
        }

        TryGetBool(args, "monitorEnabled", out var monitorEnabled);
        var result = await _dropManager.SetEnabledAsync(enabled, monitorEnabled, cancellationToken);
        return ToBlocklistResponse(result);
    }

    /// <summary>
    /// Levels come from "levels", "levelsCsv" or "level", clamped to 1..4 by TryGetBlocklistLevels.
    /// </summary>
    private async Task<ServiceResponse> HandleSetBlocklistLevelAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryGetBlocklistLevels(args, out var levels))
        {
            return new ServiceResponse(false, "Missing block list level.", "ValidationFailed");
        }

        var result = await _dropManager.SetLevelsAsync(levels, cancellationToken);
        return ToBlocklistResponse(result);
    }

    /// <summary>
    /// The whole block list configuration as the settings page saves it. "levelModes" is a JSON
    /// object of level to mode, as blocklistLevelModesJson shows it; list arguments are separated
    /// by commas, semicolons or line breaks. An absent argument is passed on as null, which the
    /// state reads as it does: URLs and whitelist unchanged, levels and custom list "disable",
    /// inline text empty.
    /// </summary>
    private async Task<ServiceResponse> HandleSetBlocklistConfigAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        Dictionary<int, string>? levelModes = null;
        if (TryGetString(args, "levelModes", out var levelModesJson))
        {
            try
            {
                levelModes = JsonSerializer.Deserialize<Dictionary<int, string>>(levelModesJson);
            }
            catch (JsonException)
            {
                return new ServiceResponse(false, "Invalid levelModes: expected a JSON object of level to mode.", "ValidationFailed");
            }
        }

        var customMode = TryGetString(args, "customMode", out var mode) ? mode : null;
        var customInlineText = TryGetStringAllowEmpty(args, "customInlineText", out var inline) ? inline : null;
        var result = await _dropManager.SetConfigAsync(
            levelModes,
            customMode,
            GetArgList(args, "customUrls"),
            customInlineText,
            GetArgList(args, "whitelistIps"),
            cancellationToken);
        return ToBlocklistResponse(result);
    }

    /// <summary>
    /// refresh_blocklist and refresh_spamhaus_drop: the next worker pass downloads every list in
    /// use again.
    /// </summary>
    private async Task<ServiceResponse> HandleRefreshBlocklistAsync(CancellationToken cancellationToken)
    {
        var result = await _dropManager.RefreshAsync(cancellationToken);
        return ToBlocklistResponse(result);
    }

    /// <summary>
    /// Absent arguments keep the current setting. The block list's whitelist sources are told of
    /// the change afterwards, so derived whitelist sets and cached matches are rebuilt.
    /// </summary>
    private async Task<ServiceResponse> HandleSetContentFilterConfigAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        bool Flag(string key, bool current) => TryGetBool(args, key, out var value) ? value : current;
        var (ok, message, snapshot) = await _contentFilterManager.SetConfigAsync(
            Flag("enabled", _runtimeState.ContentFilterEnabled),
            Flag("monitorEnabled", _runtimeState.ContentFilterMonitorEnabled),
            Flag("dnsHistoryEnabled", _runtimeState.ContentFilterDnsHistoryEnabled),
            Flag("customDomainsEnabled", _runtimeState.ContentFilterCustomDomainsEnabled),
            Flag("dnsLockdownEnabled", _runtimeState.ContentFilterDnsLockdownEnabled),
            GetArgList(args, "categories") ?? _runtimeState.ContentFilterCategories,
            GetArgList(args, "customDomains") ?? _runtimeState.ContentFilterCustomDomains,
            GetArgList(args, "excludedDomains") ?? _runtimeState.ContentFilterExcludedDomains,
            TryGetStringAllowEmpty(args, "secureUpstreamProvider", out var provider) ? provider : _runtimeState.ContentFilterSecureUpstreamProvider,
            cancellationToken);
        await _dropManager.NotifyContentFilterWhitelistSourcesChangedAsync(cancellationToken);
        return new ServiceResponse(ok, message, ok ? null : "FirewallUpdateFailed", BuildContentFilterSnapshotData(snapshot));
    }

    /// <summary>
    /// One page of DNS history in the range of "fromUtc"/"toUtc" (last 24 h by default), ascending
    /// by record id; "latest" jumps to the newest page. The offset answered is the one the store
    /// used after clamping.
    /// </summary>
    private async Task<ServiceResponse> HandleQueryDnsEventsAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        ParseTimeRange(args, out var fromUtc, out var toUtc);
        TryGetStringAllowEmpty(args, "searchText", out var searchText);
        TryGetBool(args, "showOnlyBlocked", out var showOnlyBlocked);
        TryGetBool(args, "latest", out var latest);
        var (events, totalCount, offset) = await _eventRepository.QueryDnsEventsAsync(
            fromUtc, toUtc, GetPageLimit(args), GetPageOffset(args), searchText, showOnlyBlocked, latest, cancellationToken);
        return BuildPageResponse("eventsJson", JsonSerializer.Serialize(events, IpcJson.SerializerOptions), events.Count, totalCount, offset);
    }

    /// <summary>
    /// One page of block list hits, paged like query_dns_events; each hit carries its level tag.
    /// </summary>
    private async Task<ServiceResponse> HandleQueryBlocklistHitsAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        ParseTimeRange(args, out var fromUtc, out var toUtc);
        TryGetStringAllowEmpty(args, "searchText", out var searchText);
        TryGetBool(args, "latest", out var latest);
        var (hits, totalCount, offset) = await _eventRepository.QueryBlocklistHitsAsync(
            fromUtc, toUtc, GetPageLimit(args), GetPageOffset(args), searchText, latest, cancellationToken);
        return BuildPageResponse("hitsJson", JsonSerializer.Serialize(hits, IpcJson.SerializerOptions), hits.Count, totalCount, offset);
    }

    private async Task<ServiceResponse> HandleClearDnsHistoryAsync(CancellationToken cancellationToken)
    {
        var removed = await _eventRepository.ClearDnsHistoryAsync(cancellationToken);
        return new ServiceResponse(true, $"Cleared {removed} DNS history record(s).", null, new Dictionary<string, string>
        {
            ["removedCount"] = removed.ToString(CultureInfo.InvariantCulture)
        });
    }

    private static ServiceResponse ToBlocklistResponse((bool Success, string Message, DropManager.SpamhausDropSnapshot Snapshot) result)
        => new(result.Success, result.Message, result.Success ? null : "FirewallUpdateFailed", BuildBlocklistSnapshotData(result.Snapshot));

    private static ServiceResponse BuildPageResponse(string itemsKey, string itemsJson, int count, int totalCount, int offset)
        => new(true, "ok", null, new Dictionary<string, string>
        {
            [itemsKey] = itemsJson,
            ["count"] = count.ToString(CultureInfo.InvariantCulture),
            ["totalCount"] = totalCount.ToString(CultureInfo.InvariantCulture),
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture)
        });

    private static int GetPageLimit(Dictionary<string, string> args)
        => TryGetInt(args, "limit", out var limit) ? limit : DnsHistoryDefaultPageLimit;

    private static int GetPageOffset(Dictionary<string, string> args)
        => TryGetInt(args, "offset", out var offset) ? offset : 0;

    /// <summary>
    /// A list argument split on commas, semicolons, tabs and line breaks; null when the key is
    /// absent, an empty list when it is present but blank.
    /// </summary>
    private static List<string>? GetArgList(Dictionary<string, string> args, string key)
        => TryGetStringAllowEmpty(args, key, out var raw)
            ? raw.Split(ArgListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            : null;
}
