/*
 * Helpers for a Windows network monitor that prepare its event sources, read Windows event logs
 * and turn raw event fields into normalized values. auditpol and wevtutil are run to switch on
 * audit subcategories and the DNS client log. Event-log queries return the newest record ID of a
 * channel, or recent audit policy changes. Event XML and ETW payload objects are converted into
 * byte counts, ports, IP text, direction, protocol, device paths and domains. Most members are
 * static and share no state; the only mutable state touched is the per-snapshot drop-match cache
 * and the instance drop manager.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using System.Xml.Linq;
using GarvaTor.Service;
using GarvaTor.Service.Services;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace GarvaTor.Service.Services;

public sealed partial class WfpMonitorHostedService
{
    // ── ETW schema namespace (Windows Event Log XML uses schemas.microsoft.com/win/2004/08/events/event) ──
    private static readonly XNamespace EvNs = "http://schemas.microsoft.com/win/2004/08/events/event";

    private static readonly TimeSpan FlowStateCacheTtl = TimeSpan.FromMinutes(30);

    private static readonly TimeSpan LoopbackRetention = TimeSpan.FromHours(24);
    private static readonly TimeSpan LoopbackTrimInterval = TimeSpan.FromHours(1);

    private static readonly TimeSpan PersistDrainGracePeriod = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan PersistForcedStopGracePeriod = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan RecentUsageBufferTtl = TimeSpan.FromHours(2);
    private static readonly TimeSpan RecentTransientBufferTtl = TimeSpan.FromMinutes(30);

    // ── ETW event-id filter ────────────────────────────────────────────────
    private static readonly HashSet<int> EtwNetworkEventIds = new()
    {
        10, // TCP send
        11, // TCP receive
        26, // TCP send
        27, // TCP receive
        42, // UDP send
        43, // UDP receive
        58, // UDP send
        59,  // UDP receive
    };

    public readonly record struct EtwIngestSnapshot(
        bool Degraded,
        long SpooledEventCount,
        long CatastrophicDropCount,
        string LastOverflowUtc,
        string OverflowPath,
        bool HasPendingOverflow);

    /// <summary>
    /// Runs auditpol to enable success and failure auditing for one subcategory. Every failure
    /// except cancellation is logged to the console and swallowed, so a caller can go on without
    /// auditing.
    /// </summary>
    private static async Task EnsureAuditSubcategoryEnabledAsync(string subcategory, CancellationToken cancellationToken)
    {
        try
        {
            // A quote would close the quoted /subcategory argument early, and the remaining text
            // would be read as further auditpol arguments, so such names are refused before any
            // process starts.
            if ((subcategory ?? string.Empty).IndexOf('"') >= 0)
            {
                Console.WriteLine("Security audit warning: rejected subcategory name containing a quote.");
                return;
            }

            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "auditpol.exe",
                    Arguments = $"/set /subcategory:\"{subcategory}\" /success:enable /failure:enable",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                }
            };

            if (!process.Start())
            {
                Console.WriteLine($"Security audit warning: failed to start auditpol for '{subcategory}'.");
                return;
            }

            // Output is only read after exit, and only when the exit code is non-zero; a zero exit
            // returns silently.
            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode == 0)
            {
                return;
            }

            var stderr = await process.StandardError.ReadToEndAsync();
            var stdout = await process.StandardOutput.ReadToEndAsync();
            // stderr is preferred for the message; stdout is used only when stderr is blank.
            var detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
            Console.WriteLine($"Security audit warning ({subcategory}): auditpol exit {process.ExitCode}. {detail.Trim()}");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so shutdown is not mistaken for an auditpol failure.
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Security audit warning ({subcategory}): {ex.Message}");
        }
    }

    /// <summary>
    /// Same pattern as the auditpol helper: enables the DNS client Operational log through wevtutil
    /// and logs rather than throws on every failure except cancellation.
    /// </summary>
    private static async Task EnsureDnsClientOperationalLogEnabledAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "wevtutil.exe",
                    Arguments = "set-log \"Microsoft-Windows-DNS-Client/Operational\" /enabled:true",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                }
            };

            if (!process.Start())
            {
                Console.WriteLine("DNS log warning: failed to start wevtutil.");
                return;
            }

            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode == 0)
            {
                return;
            }

            var stderr = await process.StandardError.ReadToEndAsync();
            var stdout = await process.StandardOutput.ReadToEndAsync();
            var detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
            Console.WriteLine($"DNS log warning: wevtutil exit {process.ExitCode}. {detail.Trim()}");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"DNS log warning: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs the blocking EventLogReader on the thread pool. With ReverseDirection the first event
    /// read is the newest one with ID 5156 or 5157, so only one record is read. An empty log, or a
    /// record without an ID, yields 0.
    /// </summary>
    private static Task<long> GetLatestSecurityBlockRecordIdAsync(CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            // Cancellation is checked only here, before the query starts; a read already in
            // progress is not interrupted.
            cancellationToken.ThrowIfCancellationRequested();

            var query = new EventLogQuery(
                SecurityChannel,
                PathType.LogName,
                "*[System[(EventID=5156 or EventID=5157)]]")
            {
                ReverseDirection = true,
                TolerateQueryErrors = true,
            };

            using var reader = new EventLogReader(query);
            using var latestEvent = reader.ReadEvent();
            return latestEvent?.RecordId ?? 0L;
        }, cancellationToken);

    /// <summary>
    /// Same newest-first pattern as the Security query, but the XPath matches every event in the
    /// DNS client channel.
    /// </summary>
    private static Task<long> GetLatestDnsQueryRecordIdAsync(CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var query = new EventLogQuery(
                DnsClientChannel,
                PathType.LogName,
                "*[System[*]]")
            {
                ReverseDirection = true,
                TolerateQueryErrors = true,
            };

            using var reader = new EventLogReader(query);
            using var latestEvent = reader.ReadEvent();
            return latestEvent?.RecordId ?? 0L;
        }, cancellationToken);

    /// <summary>
    /// Collects audit policy change events (ID 4719) from the lookback window, oldest first because
    /// ReverseDirection is false.
    /// </summary>
    private static Task<List<AuditPolicyChangeInfo>> QueryRecentAuditPolicyChangesAsync(TimeSpan lookback, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // EventID 4719 is the Security audit policy change event.
            var lookbackMs = Math.Max(1, (long)Math.Ceiling(lookback.TotalMilliseconds));
            var query = new EventLogQuery(
                SecurityChannel,
                PathType.LogName,
                $"*[System[(EventID=4719) and TimeCreated[timediff(@SystemTime) <= {lookbackMs}]]]")
            {
                ReverseDirection = false,
                TolerateQueryErrors = true,
            };

            var events = new List<AuditPolicyChangeInfo>();
            using var reader = new EventLogReader(query);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each record is disposed as soon as its fields have been copied into the result.
                using var evt = reader.ReadEvent();
                if (evt == null)
                {
                    break;
                }

                events.Add(new AuditPolicyChangeInfo(
                    RecordId: evt.RecordId ?? 0L,
                    TimeCreated: evt.TimeCreated?.ToUniversalTime(),
                    Description: evt.FormatDescription() ?? string.Empty));
            }

            return events;
        }, cancellationToken);

    /// <summary>
    /// Flattens event XML into a case-insensitive name/value map. Empty or malformed XML yields an
    /// empty map instead of an exception.
    /// </summary>
    private static Dictionary<string, string> ParseEventData(string rawXml)
    {
        if (string.IsNullOrWhiteSpace(rawXml))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var doc = XDocument.Parse(rawXml, LoadOptions.None);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Only EventData and Data elements in the event schema namespace are matched; elements
            // without that namespace are ignored.
            var eventDataNode = doc.Root?.Element(EvNs + "EventData");
            if (eventDataNode is not null)
            {
                foreach (var dataNode in eventDataNode.Elements(EvNs + "Data"))
                {
                    var name = (dataNode.Attribute("Name")?.Value ?? string.Empty).Trim();
                    var value = (dataNode.Value ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(value))
                    {
                        // Pairs with a blank name or blank value are dropped. A repeated Name
                        // overwrites the earlier value, so the last one wins.
                        result[name] = value;
                    }
                }
            }

            var userDataNode = doc.Root?.Element(EvNs + "UserData");
            if (userDataNode is not null)
            {
                // UserData has no fixed schema, so every leaf element is keyed by its local name,
                // whatever its namespace.
                foreach (var node in userDataNode.Descendants().Where(x => !x.HasElements))
                {
                    var name = (node.Name.LocalName ?? string.Empty).Trim();
                    var value = (node.Value ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(name)
                        && !string.IsNullOrWhiteSpace(value)
                        && !result.ContainsKey(name))
                    {
                        result[name] = value;
                    }
                }
            }

            return result;
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Returns inbound and outbound byte counts. Explicit InBytes/OutBytes fields win when either
    /// one is positive. Otherwise a single packet length is assigned to the side given by
    /// direction, and an unrecognised direction yields (0, 0).
    /// </summary>
    private static (long inBytes, long outBytes) ResolveDirectionalBytes(
        IReadOnlyDictionary<string, string> data,
        string direction)
    {
        var inBytes = ParseNonNegativeLong(DataGet(data, "InBytes"));
        var outBytes = ParseNonNegativeLong(DataGet(data, "OutBytes"));
        if (inBytes > 0 || outBytes > 0)
        {
            return (inBytes, outBytes);
        }

        // FirstNonEmpty picks the first non-blank field even if it is not a number. PacketLength
        // "abc" with Bytes "100" parses "abc" and gives 0.
        var packetLength = ParseNonNegativeLong(FirstNonEmpty(
            DataGet(data, "PacketLength"),
            DataGet(data, "Bytes"),
            DataGet(data, "Size")));
        if (direction.Equals("In", StringComparison.OrdinalIgnoreCase))
        {
            return (packetLength, 0);
        }

        if (direction.Equals("Out", StringComparison.OrdinalIgnoreCase))
        {
            return (0, packetLength);
        }

        return (0, 0);
    }

    /// <summary>
    /// Parses a decimal or 0x-prefixed hexadecimal count. Negative values and null, empty or
    /// non-convertible input all yield 0.
    /// </summary>
    private static long ParseNonNegativeLong(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }

        var value = raw.Trim();
        // With HexNumber a full-width value is read as two's complement, so "0xFFFFFFFFFFFFFFFF"
        // becomes -1 and is clamped to 0. A 0x string that fails hex parsing also fails the
        // decimal parse below and returns 0.
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            if (long.TryParse(
                value[2..],
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var hex))
            {
                return Math.Max(0, hex);
            }
        }

        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return 0;
        }

        return Math.Max(0, parsed);
    }

    /// <summary>
    /// Parses a decimal or 0x-prefixed hexadecimal integer without clamping, so negative values are kept.
    /// Returns null for null / empty / non-convertible input.
    /// </summary>
    private static int? ParseNullableInt(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var value = raw.Trim();
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // Hex is read as two's complement, so "0xFFFFFFFF" returns -1 here.
            if (int.TryParse(
                value[2..],
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var hex))
            {
                return hex;
            }
        }

        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Converts a boxed number or numeric string to an int of 0 or more. Any value that cannot be
    /// converted, including an out-of-range one such as the long 5000000000, yields 0.
    /// </summary>
    private static int ParsePositiveInt(object? value)
    {
        if (value is null)
        {
            return 0;
        }

        try
        {
            // Convert.ToInt32 rounds fractional values to the nearest even integer on ties, so 3.7
            // gives 4 and 2.5 gives 2.
            var parsed = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return Math.Max(0, parsed);
        }
        catch
        {
        }

        if (value is string text && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt))
        {
            return Math.Max(0, parsedInt);
        }

        return 0;
    }

    /// <summary>
    /// Returns the port only when it lies within 1..65535; otherwise null.
    /// </summary>
    private static int? ParseNullablePort(object? value)
    {
        // Because ParsePositiveInt maps failures and negatives to 0, checking for 0 also rejects
        // unparsable input. 0 and 65536 both return null.
        var parsed = ParsePositiveInt(value);
        if (parsed <= 0 || parsed > 65535)
        {
            return null;
        }

        return parsed;
    }

    /// <summary>
    /// Boxed-object counterpart of ParseNonNegativeLong. The string fallback there also accepts 0x
    /// hex text, which Convert.ToInt64 rejects.
    /// </summary>
    private static long ParseNonNegativeLongObject(object? value)
    {
        if (value is null)
        {
            return 0;
        }

        try
        {
            return Math.Max(0L, Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }
        catch
        {
        }

        if (value is string text)
        {
            return ParseNonNegativeLong(text);
        }

        return 0;
    }

    /// <summary>
    /// Produces the textual form of an address from an IPAddress, a raw 4- or 16-byte array, or any
    /// value whose string form parses as an address.
    /// </summary>
    private static string ParseIp(object? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        if (value is System.Net.IPAddress ipAddress)
        {
            return ipAddress.ToString();
        }

        if (value is byte[] bytes)
        {
            // Only lengths 4 and 16 are valid IPv4 and IPv6 byte forms; other arrays fall through
            // to string conversion.
            if (bytes.Length is 4 or 16)
            {
                try
                {
                    return new System.Net.IPAddress(bytes).ToString();
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        // Parsed addresses are re-rendered in canonical form, so "2001:DB8::0001" becomes
        // "2001:db8::1". Text that does not parse is returned trimmed, not rejected.
        return System.Net.IPAddress.TryParse(text, out var parsed)
            ? parsed.ToString()
            : text.Trim();
    }

    /// <summary>
    /// Converts an event ID token to a positive int, with 0 for zero, negative or unreadable input.
    /// Each fallback is tried only when the previous one fails.
    /// </summary>
    private static int ParseEventId(object eventIdToken)
    {
        try
        {
            var parsedDirect = Convert.ToInt32(eventIdToken, CultureInfo.InvariantCulture);
            return parsedDirect > 0 ? parsedDirect : 0;
        }
        catch
        {
        }

        var text = Convert.ToString(eventIdToken, CultureInfo.InvariantCulture) ?? string.Empty;
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed > 0 ? parsed : 0;
        }

        // As a last resort every digit in the text is joined, so "Event(10)" gives 10, but
        // "v2_id11" gives 211.
        var digits = new string(text.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
            ? (parsed > 0 ? parsed : 0)
            : 0;
    }

    /// <summary>
    /// Opcodes are tested before event IDs, and IDs before the event name. In the name, "send" is
    /// checked before "recv"/"receive", so a name containing both yields Out. Empty means unknown.
    /// </summary>
    private static string ResolveDirection(int opcode, int eventId, string eventName)
    {
        if (opcode == 10 || opcode == 42 || eventId is 10 or 26 or 42 or 58)
        {
            return "Out";
        }

        if (opcode == 11 || opcode == 43 || eventId is 11 or 27 or 43 or 59)
        {
            return "In";
        }

        var lower = (eventName ?? string.Empty).ToLowerInvariant();
        if (lower.Contains("send", StringComparison.Ordinal))
        {
            return "Out";
        }

        if (lower.Contains("recv", StringComparison.Ordinal) || lower.Contains("receive", StringComparison.Ordinal))
        {
            return "In";
        }

        return string.Empty;
    }

    /// <summary>
    /// Same precedence as ResolveDirection. A name containing both "tcp" and "udp" yields TCP.
    /// </summary>
    private static string ResolveProtocol(int opcode, int eventId, string eventName)
    {
        if (opcode is 10 or 11 || eventId is 10 or 11 or 26 or 27)
        {
            return "TCP";
        }

        if (opcode is 42 or 43 || eventId is 42 or 43 or 58 or 59)
        {
            return "UDP";
        }

        var lower = (eventName ?? string.Empty).ToLowerInvariant();
        if (lower.Contains("tcp", StringComparison.Ordinal))
        {
            return "TCP";
        }

        if (lower.Contains("udp", StringComparison.Ordinal))
        {
            return "UDP";
        }

        return string.Empty;
    }

    /// <summary>
    /// Maps the direction field of a Security audit event, as either a message token or plain text,
    /// to In or Out after trimming and lower-casing. Anything else becomes empty.
    /// </summary>
    private static string DecodeDirection(string value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "%%14592" or "inbound" or "in" => "In",
            "%%14593" or "outbound" or "out" => "Out",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Builds a comparable image path: forward slashes become backslashes, paths already in
    /// \Device\ form pass through unchanged, and drive-letter paths are rewritten to device form.
    /// Letter case is not normalized, so equal paths with different casing stay distinct.
    /// </summary>
    private static string NormalizePathForIdentity(string rawPath)
    {
        var value = (rawPath ?? string.Empty).Trim().Replace('/', '\\');
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (value.StartsWith(@"\device\", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        // Only strings with a colon at index 1 are treated as drive paths. UNC and relative paths
        // are returned as trimmed.
        if (value.Length >= 2 && value[1] == ':')
        {
            var devicePath = ToDevicePath(value);
            if (!string.IsNullOrWhiteSpace(devicePath))
            {
                return devicePath;
            }
        }

        return value;
    }

    /// <summary>
    /// Replaces the drive letter with its NT device path via QueryDosDevice. For example,
    /// "C:\Windows\x.exe" becomes "\Device\HarddiskVolume3\Windows\x.exe" when C: maps to that
    /// volume. The input comes back unchanged if the lookup fails.
    /// </summary>
    private static string ToDevicePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length < 2 || path[1] != ':')
        {
            return path;
        }

        var driveLetter = path[..2];
        var suffix = path[2..];
        // A bare "C:" becomes the volume root, and a drive-relative "C:foo" is given a leading
        // backslash, so the device root and the suffix always join with one separator.
        if (string.IsNullOrEmpty(suffix))
        {
            suffix = "\\";
        }
        else if (!suffix.StartsWith(@"\", StringComparison.Ordinal))
        {
            suffix = @"\" + suffix;
        }

        var target = new StringBuilder(1024);
        if (QueryDosDevice(driveLetter, target, target.Capacity) == 0)
        {
            return path;
        }

        var deviceRoot = target.ToString();
        // QueryDosDevice can return several null-separated targets, and only the first one (the
        // current mapping) is kept.
        var nullIndex = deviceRoot.IndexOf('\0');
        if (nullIndex >= 0)
        {
            deviceRoot = deviceRoot[..nullIndex];
        }

        return string.IsNullOrWhiteSpace(deviceRoot)
            ? path
            : deviceRoot.TrimEnd('\\') + suffix;
    }

    /// <summary>
    /// Maps IP protocol numbers 6, 17, 1 and 58 to names. Any other value, including names already
    /// given as text, is returned upper-cased, so "tcp" becomes "TCP".
    /// </summary>
    private static string DecodeProtocol(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return normalized switch
        {
            "6" => "TCP",
            "17" => "UDP",
            "1" => "ICMP",
            "58" => "ICMPV6",
            _ => normalized.ToUpperInvariant(),
        };
    }

    private static string NormalizeAppPath(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        // Quotes are stripped only when the value both starts and ends with one. Trim('"') then
        // removes every leading and trailing quote.
        if (normalized.StartsWith("\"", StringComparison.Ordinal) && normalized.EndsWith("\"", StringComparison.Ordinal))
        {
            normalized = normalized.Trim('"');
        }

        return normalized;
    }

    /// <summary>
    /// Produces a lower-case domain without surrounding quotes or the root dot, so
    /// "\"Example.COM.\"" becomes "example.com". Only one trailing dot is removed.
    /// </summary>
    private static string NormalizeDomain(string value)
    {
        var normalized = (value ?? string.Empty).Trim().Trim('"', '\'').Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (normalized.EndsWith(".", StringComparison.Ordinal))
        {
            normalized = normalized[..^1];
        }

        return normalized.ToLowerInvariant();
    }

    private static string DataGet(IReadOnlyDictionary<string, string> data, string key)
        => data.TryGetValue(key, out var value) ? value : string.Empty;

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Saturating add of a positive increment. Zero or negative increments leave the total
    /// unchanged. With non-negative lhs the sum never wraps: long.MaxValue - 5 plus 10 gives
    /// long.MaxValue.
    /// </summary>
    private static long ClampAdd(long lhs, long rhs)
    {
        if (rhs <= 0)
        {
            return lhs;
        }

        var capacity = long.MaxValue - lhs;
        return rhs < capacity ? lhs + rhs : long.MaxValue;
    }

    /// <summary>
    /// Only ever shortens waitMs. A due time already in the past clamps to 0, meaning the work is
    /// due now.
    /// </summary>
    private static void LowerWaitToDue(double dueMs, ref double waitMs)
    {
        waitMs = Math.Min(waitMs, Math.Max(0d, dueMs));
    }

    /// <summary>
    /// DateTimeOffset.MinValue marks work that has never run; it is due immediately unless
    /// dueNowIfNever is false, in which case it does not affect the wait. Otherwise, with the last
    /// run 4000 ms ago and a 5000 ms interval, the wait is lowered to 1000 ms.
    /// </summary>
    private static void LowerWaitToInterval(DateTimeOffset lastUtc, int intervalMs, long nowUnixMs, ref double waitMs, bool dueNowIfNever = true)
    {
        if (lastUtc == DateTimeOffset.MinValue)
        {
            if (dueNowIfNever)
            {
                LowerWaitToDue(0d, ref waitMs);
            }

            return;
        }

        LowerWaitToDue(lastUtc.ToUnixTimeMilliseconds() + intervalMs - nowUnixMs, ref waitMs);
    }

    /// <summary>
    /// Memoizes drop-list lookups per usage snapshot, so each distinct trimmed IP is matched once
    /// per snapshot. Blank input returns NotListed without touching the cache.
    /// </summary>
    private DropManager.DropMatchResult GetCachedDropMatch(string? ip, GlobalUsageSnapshot snapshot)
    {
        var normalized = (ip ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return DropManager.DropMatchResult.NotListed;
        }

        if (snapshot.DropMatchCache.TryGetValue(normalized, out var cached))
        {
            return cached;
        }

        var result = _dropManager.MatchIp(normalized);
        snapshot.DropMatchCache[normalized] = result;
        return result;
    }

    /// <summary>
    /// Merges the level tags of a source/destination pair. If only one side is listed, its tag is
    /// returned; if neither is listed, the result is empty. When both are listed, tags differing
    /// only in case collapse to the source's spelling ("High"/"high" gives "High"), a blank tag
    /// defers to the other, and distinct tags join as "A,B".
    /// </summary>
    internal static string CombinePairLevelTags(DropManager.DropMatchResult src, DropManager.DropMatchResult dst)
    {
        if (src.Listed && dst.Listed)
        {
            if (string.Equals(src.LevelTag, dst.LevelTag, StringComparison.OrdinalIgnoreCase))
            {
                return src.LevelTag;
            }

            if (string.IsNullOrWhiteSpace(src.LevelTag))
            {
                return dst.LevelTag;
            }

            if (string.IsNullOrWhiteSpace(dst.LevelTag))
            {
                return src.LevelTag;
            }

            return src.LevelTag + "," + dst.LevelTag;
        }

        if (src.Listed)
        {
            return src.LevelTag;
        }

        if (dst.Listed)
        {
            return dst.LevelTag;
        }

        return string.Empty;
    }
}
