/*
 * Keeps temporary firewall rules: timed allows, timed blocks and one-shot blocks that are consumed
 * by the next matching blocked connection. Each Add method normalizes its inputs and builds a
 * deterministic rule name for each direction. It then upserts the rules through the firewall
 * adapter, removes the ones it already created if any upsert fails, and records the rest in an
 * in-memory table that SaveState writes to a JSON file. The cleanup methods and the block-event
 * handler change the table only for names the adapter reports as removed. One lock guards the
 * table, and firewall calls and file I/O run outside it.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Service.Services;

public sealed class EphemeralRuleManager
{
    /// <summary>
    /// Every firewall change goes through this adapter; this class itself only decides which rule
    /// names to create or remove and records them.
    /// </summary>
    private readonly IFirewallAdapter _firewallAdapter;
    /// <summary>
    /// Fixed at construction by ResolveStatePath; every later load and save uses this one path.
    /// </summary>
    private readonly string _statePath;
    /// <summary>
    /// Guards only _entries. It is taken briefly to read or change the table and is never held
    /// across an await or during file writes.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by firewall rule name, case-insensitively, to match the OrdinalIgnoreCase comparisons
    /// used on names from the firewall. Each created rule has exactly one entry, and re-adding the
    /// same name overwrites it.
    /// </summary>
    private readonly Dictionary<string, EphemeralRuleEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public EphemeralRuleManager(IFirewallAdapter firewallAdapter, string? statePath = null)
    {
        _firewallAdapter = firewallAdapter;
        _statePath = ResolveStatePath(statePath);
        // Runs synchronously in the constructor, so state from an earlier run is present before
        // any cleanup call; a missing or unreadable file leaves the table empty.
        LoadState();
    }

    /// <summary>
    /// Creates one allow rule per requested direction that expires after the clamped number of
    /// minutes. Any invalid input returns a failure before the firewall is touched.
    /// </summary>
    public async Task<(bool Success, string Message, IReadOnlyList<string> RuleNames)> AddTemporaryAllowAsync(
        string appIdentity,
        IReadOnlyList<string> directions,
        string scope,
        int minutes,
        string profile,
        string protocol,
        string ports,
        CancellationToken cancellationToken)
    {
        // A blank identity after normalization fails here, so no rule is ever built for an empty
        // application.
        var normalizedApp = NormalizeIdentity(appIdentity);
        if (string.IsNullOrWhiteSpace(normalizedApp))
        {
            return (false, "Missing app identity.", Array.Empty<string>());
        }

        // Unrecognized directions are dropped and duplicates collapse, e.g. ["in", "Inbound",
        // "up"] becomes ["In"]; only an all-invalid list fails.
        var normalizedDirections = NormalizeDirections(directions);
        if (normalizedDirections.Count == 0)
        {
            return (false, "At least one direction is required.", Array.Empty<string>());
        }

        var normalizedScope = NormalizeScope(scope);
        var protocolNorm = NormalizeProtocol(protocol);
        // Port validation needs the normalized protocol, because specific ports are rejected
        // unless the protocol is TCP or UDP.
        if (!TryNormalizePorts(ports, protocolNorm, out var portsNorm, out var portError))
        {
            return (false, portError ?? "Invalid port selection.", Array.Empty<string>());
        }

        var profileName = NormalizeProfileName(profile);
        var profileToken = ToProfileToken(profileName);
        // Limits the lifetime to between 1 minute and one day, e.g. 0 becomes 1 and 5000 becomes
        // 1440.
        var ttlMinutes = Math.Clamp(minutes, 1, 1440);
        // One expiry is shared by all directions created in this call, so they lapse together in
        // CleanupExpiredAsync.
        var expiresUtc = DateTimeOffset.UtcNow.AddMinutes(ttlMinutes);
        var createdEntries = new List<(string RuleName, string Direction)>();

        foreach (var direction in normalizedDirections)
        {
            // Cancellation is checked before each direction, so a cancel takes effect between
            // upserts rather than in the middle of one.
            cancellationToken.ThrowIfCancellationRequested();
            // The name is a hash of all the rule parameters, so repeating the same request yields
            // the same name. The upsert then replaces the existing rule and the table entry gets
            // the new expiry instead of a duplicate.
            var ruleName = BuildRuleName("AppTempAllowGUI", profileToken, normalizedApp, direction, normalizedScope, protocolNorm, portsNorm);
            var description = $"Temp Allow {direction} {AppIdentity.ToDisplay(normalizedApp)} ({ttlMinutes}m) [{ToProtocolDisplay(protocolNorm)}] Ports={ToPortsDisplay(portsNorm)}";
            var request = new FirewallRuleRequest(
                normalizedApp,
                "Allow",
                direction,
                normalizedScope,
                Protocol: ToProtocolRequest(protocolNorm),
                Profile: profileName,
                Ports: portsNorm);

            var upsert = await _firewallAdapter.UpsertNamedRuleAsync(ruleName, description, request, cancellationToken);
            // A failure in a later direction removes the rules already created for earlier
            // directions, so a call never leaves only some of its directions in place.
            if (!upsert.Success)
            {
                await CleanupCreatedRulesAsync();
                // On failure the returned names are the ones that were just rolled back, not rules
                // that remain active.
                return (false, upsert.Message, createdEntries.Select(x => x.RuleName).ToList());
            }

            createdEntries.Add((ruleName, direction));
        }

        // Entries are recorded only after every upsert has succeeded, so the table never lists a
        // rule from a rolled-back call.
        lock (_sync)
        {
            foreach (var created in createdEntries)
            {
                // Each direction gets its own entry holding a single-element Directions list,
                // because each direction is a separate named rule.
                _entries[created.RuleName] = new EphemeralRuleEntry(
                    created.RuleName,
                    normalizedApp,
                    "Allow",
                    new[] { created.Direction },
                    normalizedScope,
                    protocolNorm,
                    DateTimeOffset.UtcNow,
                    expiresUtc,
                    OneShot: false,
                    Profile: profileName,
                    Ports: portsNorm);
            }
        }

        // Saved after the lock is released; SaveState takes its own snapshot under the lock.
        SaveState();
        return (true, $"Created {createdEntries.Count} temporary allow rule(s).", createdEntries.Select(x => x.RuleName).ToList());

        // Local function that shares createdEntries and cancellationToken with the enclosing
        // method, so it removes exactly the rules this call has created so far.
        async Task CleanupCreatedRulesAsync()
        {
            // If the first upsert fails there is nothing to undo and the adapter is not called.
            if (createdEntries.Count <= 0)
            {
                return;
            }

            try
            {
                await _firewallAdapter.RemoveRulesByNameAsync(createdEntries.Select(x => x.RuleName).ToList(), cancellationToken);
            }
            catch
            {
                // Ignore cleanup failures during rollback.
            }
        }
    }

    /// <summary>
    /// Same flow as the temporary allow, except the lifetime is in seconds and the rules block
    /// traffic.
    /// </summary>
    public async Task<(bool Success, string Message, IReadOnlyList<string> RuleNames)> AddTemporaryBlockAsync(
        string appIdentity,
        IReadOnlyList<string> directions,
        string scope,
        int ttlSeconds,
        string profile,
        string protocol,
        string ports,
        CancellationToken cancellationToken)
    {
        var normalizedApp = NormalizeIdentity(appIdentity);
        if (string.IsNullOrWhiteSpace(normalizedApp))
        {
            return (false, "Missing app identity.", Array.Empty<string>());
        }

        var normalizedDirections = NormalizeDirections(directions);
        if (normalizedDirections.Count == 0)
        {
            return (false, "At least one direction is required.", Array.Empty<string>());
        }

        var normalizedScope = NormalizeScope(scope);
        var protocolNorm = NormalizeProtocol(protocol);
        if (!TryNormalizePorts(ports, protocolNorm, out var portsNorm, out var portError))
        {
            return (false, portError ?? "Invalid port selection.", Array.Empty<string>());
        }

        var profileName = NormalizeProfileName(profile);
        var profileToken = ToProfileToken(profileName);
        // Lifetime is limited to between 5 seconds and 7 days (604800 s), e.g. 2 becomes 5.
        var ttl = Math.Clamp(ttlSeconds, 5, 604800);
        var expiresUtc = DateTimeOffset.UtcNow.AddSeconds(ttl);
        var createdEntries = new List<(string RuleName, string Direction)>();
        foreach (var direction in normalizedDirections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The prefix is part of both the hash and the name, so a block and an allow with
            // identical parameters get different names and do not replace each other.
            var ruleName = BuildRuleName("AppTempBlockGUI", profileToken, normalizedApp, direction, normalizedScope, protocolNorm, portsNorm);
            var description = $"Temp Block {direction} {AppIdentity.ToDisplay(normalizedApp)} ({ttl}s) [{ToProtocolDisplay(protocolNorm)}] Ports={ToPortsDisplay(portsNorm)}";
            var request = new FirewallRuleRequest(
                normalizedApp,
                "Block",
                direction,
                normalizedScope,
                Protocol: ToProtocolRequest(protocolNorm),
                Profile: profileName,
                Ports: portsNorm);

            var upsert = await _firewallAdapter.UpsertNamedRuleAsync(ruleName, description, request, cancellationToken);
            if (!upsert.Success)
            {
                await CleanupCreatedRulesAsync();
                return (false, upsert.Message, createdEntries.Select(x => x.RuleName).ToList());
            }

            createdEntries.Add((ruleName, direction));
        }

        lock (_sync)
        {
            foreach (var created in createdEntries)
            {
                _entries[created.RuleName] = new EphemeralRuleEntry(
                    created.RuleName,
                    normalizedApp,
                    "Block",
                    new[] { created.Direction },
                    normalizedScope,
                    protocolNorm,
                    DateTimeOffset.UtcNow,
                    expiresUtc,
                    OneShot: false,
                    Profile: profileName,
                    Ports: portsNorm);
            }
        }

        SaveState();
        return (true, $"Created {createdEntries.Count} temporary block rule(s).", createdEntries.Select(x => x.RuleName).ToList());

        async Task CleanupCreatedRulesAsync()
        {
            if (createdEntries.Count <= 0)
            {
                return;
            }

            try
            {
                await _firewallAdapter.RemoveRulesByNameAsync(createdEntries.Select(x => x.RuleName).ToList(), cancellationToken);
            }
            catch
            {
                // Ignore cleanup failures during rollback.
            }
        }
    }

    /// <summary>
    /// Creates a single block rule that OnSecurityBlockEventAsync removes at the first matching
    /// blocked connection; the expiry only removes it if no such event arrives.
    /// </summary>
    public async Task<(bool Success, string Message, IReadOnlyList<string> RuleNames)> AddOneShotBlockAsync(
        string appIdentity,
        string direction,
        string scope,
        int ttlSeconds,
        string profile,
        string protocol,
        string ports,
        CancellationToken cancellationToken)
    {
        var normalizedApp = NormalizeIdentity(appIdentity);
        if (string.IsNullOrWhiteSpace(normalizedApp))
        {
            return (false, "Missing app identity.", Array.Empty<string>());
        }

        // Only one direction is accepted here, and anything other than in/inbound/out/outbound
        // fails.
        var directionNorm = NormalizeDirection(direction);
        if (string.IsNullOrWhiteSpace(directionNorm))
        {
            return (false, "Direction must be In or Out.", Array.Empty<string>());
        }

        var normalizedScope = NormalizeScope(scope);
        var protocolNorm = NormalizeProtocol(protocol);
        if (!TryNormalizePorts(ports, protocolNorm, out var portsNorm, out var portError))
        {
            return (false, portError ?? "Invalid port selection.", Array.Empty<string>());
        }

        var profileName = NormalizeProfileName(profile);
        var profileToken = ToProfileToken(profileName);
        // Fallback lifetime is limited to between 5 seconds and one day (86400 s).
        var ttl = Math.Clamp(ttlSeconds, 5, 86400);
        var expiresUtc = DateTimeOffset.UtcNow.AddSeconds(ttl);
        // The TTL is not part of the hash, so re-issuing the same one-shot block reuses the name
        // and refreshes its expiry.
        var ruleName = BuildRuleName("AppTempBlockOnceGUI", profileToken, normalizedApp, directionNorm, normalizedScope, protocolNorm, portsNorm);
        var description = $"Temp BlockOnce {directionNorm} {AppIdentity.ToDisplay(normalizedApp)} [{ToProtocolDisplay(protocolNorm)}] Ports={ToPortsDisplay(portsNorm)}";
        var request = new FirewallRuleRequest(
            normalizedApp,
            "Block",
            directionNorm,
            normalizedScope,
            Protocol: ToProtocolRequest(protocolNorm),
            Profile: profileName,
            Ports: portsNorm);

        var upsert = await _firewallAdapter.UpsertNamedRuleAsync(ruleName, description, request, cancellationToken);
        if (!upsert.Success)
        {
            // Only one rule is involved, so a failed upsert has nothing to roll back.
            return (false, upsert.Message, Array.Empty<string>());
        }

        lock (_sync)
        {
            // OneShot true is set only here, and OnSecurityBlockEventAsync considers only entries
            // carrying this flag.
            _entries[ruleName] = new EphemeralRuleEntry(
                ruleName,
                normalizedApp,
                "Block",
                new[] { directionNorm },
                normalizedScope,
                protocolNorm,
                DateTimeOffset.UtcNow,
                expiresUtc,
                OneShot: true,
                Profile: profileName,
                Ports: portsNorm);
        }

        SaveState();
        return (true, $"Created one-shot block rule {ruleName}.", new[] { ruleName });
    }

    /// <summary>
    /// Removes the firewall rules for every tracked entry whose expiry has passed and drops those
    /// entries from the table.
    /// </summary>
    public async Task<(int RemovedCount, IReadOnlyList<string> RemovedRules)> CleanupExpiredAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        List<string> expired;
        lock (_sync)
        {
            // Names are copied under the lock so the firewall call below runs without holding it.
            // Every entry is compared with one captured time.
            expired = _entries.Where(kv => kv.Value.ExpiresAtUtc <= now).Select(kv => kv.Key).ToList();
        }

        if (expired.Count == 0)
        {
            return (0, Array.Empty<string>());
        }

        var removal = await _firewallAdapter.RemoveRulesByNameAsync(expired, cancellationToken);
        // On failure, or when nothing was removed, the table is left unchanged, so the same
        // entries are expired again on the next call.
        if (!removal.Success || removal.RemovedRuleNames.Count == 0)
        {
            return (0, Array.Empty<string>());
        }

        lock (_sync)
        {
            // Only names the adapter reports as removed are dropped; expired names it did not
            // remove stay tracked for a later attempt.
            foreach (var name in removal.RemovedRuleNames)
            {
                _entries.Remove(name);
            }
        }

        SaveState();
        return (removal.RemovedRuleNames.Count, removal.RemovedRuleNames);
    }

    /// <summary>
    /// Reconciles the firewall with the table in both directions. Live temporary rules that are not
    /// tracked are removed from the firewall, and tracked entries with no live rule are removed
    /// from the table.
    /// </summary>
    public async Task<(bool Ok, string Message, int RemovedRuleCount, int PrunedStateRuleCount, IReadOnlyList<string> RemovedRules)> CleanupOrphanedRulesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<FirewallRuleInfo> managedRules;
        try
        {
            // Include inactive remnants so cleanup can still remove ghost rules that no longer bind to a live app.
            managedRules = await _firewallAdapter.QueryOurRulesAsync(cancellationToken, includeBlocklists: false);
        }
        catch (OperationCanceledException)
        {
            return (false, "Canceled", 0, 0, Array.Empty<string>());
        }
        catch (Exception ex)
        {
            return (false, ex.Message, 0, 0, Array.Empty<string>());
        }

        HashSet<string> trackedRuleNames;
        lock (_sync)
        {
            trackedRuleNames = new HashSet<string>(_entries.Keys, StringComparer.OrdinalIgnoreCase);
        }

        // Only names with one of the three temporary prefixes are considered; a null name becomes
        // empty and fails the prefix test, so other managed rules are left alone.
        var liveEphemeral = managedRules
            .Select(x => x.RuleName ?? string.Empty)
            .Where(IsEphemeralRuleName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var liveEphemeralSet = new HashSet<string>(liveEphemeral, StringComparer.OrdinalIgnoreCase);

        // True orphans: exist in firewall but are not tracked in ephemeral_rules.json.
        var orphanCandidates = liveEphemeral
            .Where(x => !trackedRuleNames.Contains(x))
            .ToList();

        // Stale state: tracked in json but missing from firewall.
        var staleTrackedRules = trackedRuleNames
            .Where(x => !liveEphemeralSet.Contains(x))
            .ToList();

        var removedRules = Array.Empty<string>();
        if (orphanCandidates.Count > 0)
        {
            // Untracked temporary rules are deleted outright, since nothing here would ever expire
            // them.
            var removal = await _firewallAdapter.RemoveRulesByNameAsync(orphanCandidates, cancellationToken);
            if (!removal.Success)
            {
                // A failed removal returns before any stale entries are pruned, so the table is
                // unchanged on this path.
                return (false, removal.Message, 0, 0, Array.Empty<string>());
            }

            removedRules = removal.RemovedRuleNames.ToArray();
        }

        var prunedStateCount = 0;
        if (staleTrackedRules.Count > 0)
        {
            lock (_sync)
            {
                foreach (var ruleName in staleTrackedRules)
                {
                    // Counting only successful removals keeps the count accurate if another call
                    // has already removed the same entry.
                    if (_entries.Remove(ruleName))
                    {
                        prunedStateCount++;
                    }
                }
            }
        }

        // The file is rewritten only when something changed in the firewall or the table.
        if (removedRules.Length > 0 || prunedStateCount > 0)
        {
            SaveState();
        }

        // Picks the singular or plural noun, e.g. 1 gives "1 stale state entry" and 3 gives "3
        // stale state entries".
        var message = $"Removed {removedRules.Length} orphaned temporary rule(s); pruned {prunedStateCount} stale state entr{(prunedStateCount == 1 ? "y" : "ies")}.";
        return (true, message, removedRules.Length, prunedStateCount, removedRules);
    }

    /// <summary>
    /// Consumes one-shot blocks. Each tracked one-shot block that matches a blocked connection's
    /// application, direction, protocol, remote address and port is removed from the firewall and
    /// from the table.
    /// </summary>
    public async Task OnSecurityBlockEventAsync(SecurityEventRecord ev, CancellationToken cancellationToken)
    {
        // Only blocked connections consume a one-shot rule; other verdicts return at once.
        if (!ev.Verdict.Equals("BLOCK", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Both the event path and the stored identity are passed through NormalizeForKey before
        // comparison, because entries are stored in storage form.
        var evAppIdentity = AppIdentity.NormalizeForKey(ev.AppPath);
        var evDirection = NormalizeDirection(ev.Direction);
        var evProtocol = NormalizeProtocol(ev.Protocol);
        if (string.IsNullOrWhiteSpace(evAppIdentity) || string.IsNullOrWhiteSpace(evDirection))
        {
            return;
        }

        // The remote side depends on direction: the destination for outbound traffic and the
        // source for inbound.
        var remoteIp = evDirection.Equals("Out", StringComparison.OrdinalIgnoreCase)
            ? ev.DstIp
            : ev.SrcIp;
        // The port always comes from DstPort; a missing port becomes 0, which only matches entries
        // whose ports are ANY.
        var remotePort = ev.DstPort ?? 0;

        var toRemove = new List<string>();
        lock (_sync)
        {
            // Every test must pass for an entry to be collected, and all matching entries are
            // removed, not just the first.
            foreach (var (name, entry) in _entries)
            {
                if (!entry.OneShot)
                {
                    continue;
                }

                if (!entry.Action.Equals("Block", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!AppIdentity.NormalizeForKey(entry.AppIdentity).Equals(evAppIdentity, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!entry.Directions.Contains(evDirection, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!ProtocolMatches(entry.Protocol, evProtocol))
                {
                    continue;
                }

                if (!IpMatchesScope(remoteIp, entry.Scope))
                {
                    continue;
                }

                if (!PortMatches(entry.Ports, remotePort))
                {
                    continue;
                }

                toRemove.Add(name);
            }
        }

        if (toRemove.Count == 0)
        {
            return;
        }

        // Removal happens outside the lock, using the names gathered above.
        var removal = await _firewallAdapter.RemoveRulesByNameAsync(toRemove, cancellationToken);
        if (!removal.Success || removal.RemovedRuleNames.Count == 0)
        {
            return;
        }

        lock (_sync)
        {
            foreach (var removed in removal.RemovedRuleNames)
            {
                _entries.Remove(removed);
            }
        }

        SaveState();
    }

    /// <summary>
    /// Fills the table from the JSON file written by SaveState; it is called only from the
    /// constructor.
    /// </summary>
    private void LoadState()
    {
        try
        {
            if (!File.Exists(_statePath))
            {
                return;
            }

            var json = File.ReadAllText(_statePath);
            // Default serializer options are used, so property names must match the record members
            // exactly as SaveState wrote them.
            var doc = JsonSerializer.Deserialize<EphemeralStateDocument>(json);
            if (doc?.Rules == null)
            {
                return;
            }

            lock (_sync)
            {
                // The table is cleared first, so it mirrors the file. Entries with blank names are
                // skipped, and a repeated name keeps the last occurrence.
                _entries.Clear();
                foreach (var rule in doc.Rules)
                {
                    if (string.IsNullOrWhiteSpace(rule.RuleName))
                    {
                        continue;
                    }

                    _entries[rule.RuleName] = rule;
                }
            }
        }
        catch
        {
            // Ignore malformed state file and continue with empty set.
        }
    }

    /// <summary>
    /// Writes the whole table to the state file; any I/O failure is swallowed, leaving the previous
    /// file in place.
    /// </summary>
    private void SaveState()
    {
        List<EphemeralRuleEntry> snapshot;
        lock (_sync)
        {
            // Entries are sorted by name so the file lists them in a stable order, independent of
            // dictionary ordering.
            snapshot = _entries.Values.OrderBy(r => r.RuleName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        try
        {
            var directory = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // Creates the folder on first save, e.g. the GarvaTor folder under the common
                // application data path.
                Directory.CreateDirectory(directory);
            }

            // The timestamp uses the round-trip "O" format, which keeps the full UTC offset and
            // fractional seconds.
            var doc = new EphemeralStateDocument(snapshot, DateTimeOffset.UtcNow.ToString("O"));
            var json = JsonSerializer.Serialize(doc);
            var tempPath = _statePath + ".tmp";
            File.WriteAllText(tempPath, json);
            // Writing to a temporary file and then moving it over the target replaces the state
            // file in one step rather than rewriting it in place.
            File.Move(tempPath, _statePath, overwrite: true);
        }
        catch
        {
            // Best effort persistence.
        }
    }

    /// <summary>
    /// An entry with protocol ALL matches any event, but an event whose protocol normalized to ALL
    /// matches only an ALL entry.
    /// </summary>
    private static bool ProtocolMatches(string entryProtocol, string eventProtocol)
    {
        if (entryProtocol.Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return entryProtocol.Equals(eventProtocol, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tests an IP text against a comma-separated scope of wildcards, exact addresses and CIDR
    /// blocks, returning true on the first token that matches.
    /// </summary>
    private static bool IpMatchesScope(string ipText, string scope)
    {
        if (string.IsNullOrWhiteSpace(scope) || scope.Equals("*", StringComparison.OrdinalIgnoreCase) || scope.Equals("ANY", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // With a specific scope, an address that cannot be parsed never matches, so the entry is
        // not consumed.
        if (!IPAddress.TryParse(ipText, out var ip))
        {
            return false;
        }

        var tokens = scope.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            if (token.Equals("*", StringComparison.OrdinalIgnoreCase) || token.Equals("ANY", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (token.Contains('/'))
            {
                // A malformed CIDR token is skipped rather than failing the whole scope.
                if (TryParseCidr(token, out var network, out var bits) && IsInCidr(ip, network, bits))
                {
                    return true;
                }
            }
            else if (IPAddress.TryParse(token, out var exact) && exact.Equals(ip))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits "address/bits" and checks that bits fit the address family. On failure network is
    /// IPAddress.None and bits is 0.
    /// </summary>
    private static bool TryParseCidr(string token, out IPAddress network, out int bits)
    {
        network = IPAddress.None;
        bits = 0;
        var parts = token.Split('/', StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
        {
            return false;
        }

        if (!IPAddress.TryParse(parts[0], out network))
        {
            return false;
        }

        if (!int.TryParse(parts[1], out bits))
        {
            return false;
        }

        var maxBits = network.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        return bits >= 0 && bits <= maxBits;
    }

    /// <summary>
    /// Compares the first bits bits of the two addresses: whole bytes first, then the masked
    /// leading bits of the next byte.
    /// </summary>
    private static bool IsInCidr(IPAddress ip, IPAddress network, int bits)
    {
        var ipBytes = ip.GetAddressBytes();
        var netBytes = network.GetAddressBytes();
        // An IPv4 address (4 bytes) never matches an IPv6 network (16 bytes), or the reverse.
        if (ipBytes.Length != netBytes.Length)
        {
            return false;
        }

        // e.g. bits 20 gives 2 whole bytes plus 4 bits of the third byte.
        var fullBytes = bits / 8;
        var remBits = bits % 8;
        for (var i = 0; i < fullBytes; i++)
        {
            if (ipBytes[i] != netBytes[i])
            {
                return false;
            }
        }

        // A prefix that is a whole number of bytes, such as /24, is decided by the loop alone, and
        // /0 matches everything.
        if (remBits == 0)
        {
            return true;
        }

        var mask = (byte)(0xFF << (8 - remBits));
        return (ipBytes[fullBytes] & mask) == (netBytes[fullBytes] & mask);
    }

    /// <summary>
    /// Uses the given path after expanding environment variables, but only if the result is fully
    /// qualified. Otherwise it falls back to GarvaTor\ephemeral_rules.json under the common
    /// application data folder, e.g. a bare "state.json" is ignored.
    /// </summary>
    private static string ResolveStatePath(string? explicitPath)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            var expanded = Environment.ExpandEnvironmentVariables(explicitPath);
            if (Path.IsPathFullyQualified(expanded))
            {
                return expanded;
            }
        }

        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(programData, "GarvaTor", "ephemeral_rules.json");
    }

    /// <summary>
    /// Produces names of the form Prefix-P2-Out-&lt;10 hex chars&gt;. Identical inputs always give
    /// the same name, while differing app, scope, protocol or ports change the hash part.
    /// </summary>
    private static string BuildRuleName(string prefix, string profileToken, string appIdentity, string direction, string scope, string protocol, string ports)
    {
        // Fields are joined with '|' and the identity goes through NormalizeForKey, so identities
        // that normalize to the same key share a name.
        var raw = $"{prefix}|{profileToken}|{AppIdentity.NormalizeForKey(appIdentity)}|{direction}|{scope}|{protocol}|{ports}";
        using var sha1 = SHA1.Create();
        var hash = Convert.ToHexString(sha1.ComputeHash(Encoding.UTF8.GetBytes(raw)));
        // Only the first 10 hex characters (40 bits) of the lowercased hash are kept to keep the
        // name short.
        var shortHash = hash.ToLowerInvariant()[..10];
        return $"{prefix}-{profileToken}-{direction}-{shortHash}";
    }

    private static string NormalizeIdentity(string appIdentity)
    {
        return AppIdentity.NormalizeForStorage(appIdentity);
    }

    /// <summary>
    /// Keeps the first occurrence of each valid direction, in input order.
    /// </summary>
    private static List<string> NormalizeDirections(IReadOnlyList<string> directions)
    {
        var normalized = new List<string>();
        foreach (var direction in directions)
        {
            var norm = NormalizeDirection(direction);
            if (string.IsNullOrWhiteSpace(norm) || normalized.Contains(norm, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            normalized.Add(norm);
        }

        return normalized;
    }

    /// <summary>
    /// Accepts in/inbound and out/outbound in any case and with surrounding spaces; anything else,
    /// including null, becomes empty.
    /// </summary>
    private static string NormalizeDirection(string direction)
    {
        var value = (direction ?? string.Empty).Trim();
        if (value.Equals("in", StringComparison.OrdinalIgnoreCase) || value.Equals("inbound", StringComparison.OrdinalIgnoreCase))
        {
            return "In";
        }

        if (value.Equals("out", StringComparison.OrdinalIgnoreCase) || value.Equals("outbound", StringComparison.OrdinalIgnoreCase))
        {
            return "Out";
        }

        return string.Empty;
    }

    private static string NormalizeScope(string scope)
    {
        var value = (scope ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value) || value.Equals("*", StringComparison.OrdinalIgnoreCase) || value.Equals("any", StringComparison.OrdinalIgnoreCase))
        {
            return "ANY";
        }

        return value.Replace(" ", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts names or IANA protocol numbers (6, 17, 1); anything unrecognized, including empty,
    /// becomes ALL.
    /// </summary>
    private static string NormalizeProtocol(string protocol)
    {
        var value = (protocol ?? string.Empty).Trim();
        if (value.Equals("tcp", StringComparison.OrdinalIgnoreCase) || value.Equals("6", StringComparison.OrdinalIgnoreCase))
        {
            return "TCP";
        }

        if (value.Equals("udp", StringComparison.OrdinalIgnoreCase) || value.Equals("17", StringComparison.OrdinalIgnoreCase))
        {
            return "UDP";
        }

        if (value.Equals("icmp", StringComparison.OrdinalIgnoreCase) || value.Equals("icmpv4", StringComparison.OrdinalIgnoreCase) || value.Equals("1", StringComparison.OrdinalIgnoreCase))
        {
            return "ICMP";
        }

        return "ALL";
    }

    /// <summary>
    /// Accepts full names or p2/p3 shorthand; anything else, including empty, becomes profile1.
    /// </summary>
    private static string NormalizeProfileName(string profileRaw)
    {
        var value = (profileRaw ?? string.Empty).Trim();
        if (value.Equals("profile2", StringComparison.OrdinalIgnoreCase) || value.Equals("p2", StringComparison.OrdinalIgnoreCase))
        {
            return "profile2";
        }

        if (value.Equals("profile3", StringComparison.OrdinalIgnoreCase) || value.Equals("p3", StringComparison.OrdinalIgnoreCase))
        {
            return "profile3";
        }

        return "profile1";
    }

    /// <summary>
    /// Short token used in the rule name and in the hashed key; unrecognized names map to P1.
    /// </summary>
    private static string ToProfileToken(string profileName)
    {
        if (profileName.Equals("profile2", StringComparison.OrdinalIgnoreCase))
        {
            return "P2";
        }

        if (profileName.Equals("profile3", StringComparison.OrdinalIgnoreCase))
        {
            return "P3";
        }

        return "P1";
    }

    private static string ToProtocolDisplay(string protocolNorm)
    {
        return protocolNorm.Equals("ALL", StringComparison.OrdinalIgnoreCase) ? "All" : protocolNorm;
    }

    /// <summary>
    /// Sent to the adapter in FirewallRuleRequest; ALL becomes "All" and other values pass through
    /// unchanged.
    /// </summary>
    private static string ToProtocolRequest(string protocolNorm)
    {
        return protocolNorm.Equals("ALL", StringComparison.OrdinalIgnoreCase) ? "All" : protocolNorm;
    }

    /// <summary>
    /// Text shown in rule descriptions; blank or ANY shows as "Any".
    /// </summary>
    private static string ToPortsDisplay(string portsNorm)
    {
        return string.IsNullOrWhiteSpace(portsNorm) || portsNorm.Equals("ANY", StringComparison.OrdinalIgnoreCase)
            ? "Any"
            : portsNorm;
    }

    /// <summary>
    /// Turns a port list into canonical "p,a-b" form. A wildcard or blank input yields ANY for any
    /// protocol; specific ports are allowed only for TCP and UDP. On failure error holds a message
    /// naming the bad token.
    /// </summary>
    internal static bool TryNormalizePorts(string ports, string protocolNorm, out string normalizedPorts, out string? error)
    {
        normalizedPorts = "ANY";
        error = null;

        var raw = (ports ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw) || raw.Equals("ANY", StringComparison.OrdinalIgnoreCase) || raw == "*")
        {
            return true;
        }

        if (!protocolNorm.Equals("TCP", StringComparison.OrdinalIgnoreCase) && !protocolNorm.Equals("UDP", StringComparison.OrdinalIgnoreCase))
        {
            error = "Port-specific rules require TCP or UDP.";
            return false;
        }

        // e.g. " 80, 443 , 1000-2000" becomes the tokens "80", "443" and "1000-2000".
        var tokens = raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Replace(" ", string.Empty, StringComparison.Ordinal))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        if (tokens.Count == 0)
        {
            // Input made only of separators, e.g. ",,", is treated as ANY.
            return true;
        }

        var parsed = new List<string>(tokens.Count);
        foreach (var token in tokens)
        {
            if (token.Contains('-', StringComparison.Ordinal))
            {
                // Splitting at the first '-' means "80-" or "1-2-3" fails to parse and is
                // rejected; a reversed range such as "2000-1000" is rejected by the end < start
                // test.
                var parts = token.Split('-', 2, StringSplitOptions.TrimEntries);
                if (parts.Length != 2 || !int.TryParse(parts[0], out var start) || !int.TryParse(parts[1], out var end) ||
                    start < 1 || start > 65535 || end < 1 || end > 65535 || end < start)
                {
                    error = $"Invalid port range: {token}";
                    return false;
                }

                parsed.Add($"{start}-{end}");
                continue;
            }

            if (!int.TryParse(token, out var port) || port < 1 || port > 65535)
            {
                error = $"Invalid port: {token}";
                return false;
            }

            // Re-formatting the parsed value removes leading zeros, e.g. "080" becomes "80", so
            // equal port sets produce the same rule name.
            parsed.Add(port.ToString());
        }

        normalizedPorts = parsed.Count == 0 ? "ANY" : string.Join(",", parsed);
        return true;
    }

    /// <summary>
    /// Matches a port against the stored list from TryNormalizePorts, e.g. "80,1000-2000" matches
    /// 1500 but not 0 or 81. Tokens that fail to parse are skipped.
    /// </summary>
    private static bool PortMatches(string entryPorts, int relevantPort)
    {
        if (string.IsNullOrWhiteSpace(entryPorts) || entryPorts.Equals("ANY", StringComparison.OrdinalIgnoreCase) || entryPorts == "*")
        {
            return true;
        }

        if (relevantPort <= 0)
        {
            return false;
        }

        var tokens = entryPorts.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            if (token.Contains('-', StringComparison.Ordinal))
            {
                var parts = token.Split('-', 2, StringSplitOptions.TrimEntries);
                if (parts.Length == 2 && int.TryParse(parts[0], out var start) && int.TryParse(parts[1], out var end) &&
                    relevantPort >= start && relevantPort <= end)
                {
                    return true;
                }

                continue;
            }

            if (int.TryParse(token, out var exact) && exact == relevantPort)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The trailing '-' matches the separator BuildRuleName places after each prefix, so the allow
    /// prefix does not also match longer names that merely begin with it.
    /// </summary>
    internal static bool IsEphemeralRuleName(string ruleName)
    {
        return ruleName.StartsWith("AppTempAllowGUI-", StringComparison.OrdinalIgnoreCase)
            || ruleName.StartsWith("AppTempBlockGUI-", StringComparison.OrdinalIgnoreCase)
            || ruleName.StartsWith("AppTempBlockOnceGUI-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Root object of the state file: the list of entries plus the save time in "O" format.
    /// </summary>
    private sealed record EphemeralStateDocument(IReadOnlyList<EphemeralRuleEntry> Rules, string UpdatedAtUtc);

    /// <summary>
    /// One tracked rule. Profile and Ports have defaults, which also apply when a state file entry
    /// lacks those properties.
    /// </summary>
    private sealed record EphemeralRuleEntry(
        string RuleName,
        string AppIdentity,
        string Action,
        IReadOnlyList<string> Directions,
        string Scope,
        string Protocol,
        DateTimeOffset CreatedAtUtc,
        DateTimeOffset ExpiresAtUtc,
        bool OneShot,
        string Profile = "profile1",
        string Ports = "ANY");
}
