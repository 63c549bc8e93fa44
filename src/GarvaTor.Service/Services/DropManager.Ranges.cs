using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace GarvaTor.Service.Services;

public sealed partial class DropManager
{
    /// <summary>
    /// Address space that is not a remote internet host: this network, private, shared (CGNAT),
    /// loopback, link-local, multicast and reserved, and for IPv6 unspecified, loopback,
    /// link-local, unique-local and multicast. FireHOL level 1 lists these bogons; a block rule on
    /// them would cut off the local network, so they are never enforced.
    /// </summary>
    private static readonly string[] NonPublicCidrs =
    [
        "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16", "172.16.0.0/12",
        "192.168.0.0/16", "224.0.0.0/4", "240.0.0.0/4", "::/127", "fe80::/10", "fc00::/7", "ff00::/8"
    ];
    private static readonly (List<RangeV4> V4, List<RangeV6> V6) NonPublicRanges = BuildRanges(NonPublicCidrs);

    private static (List<RangeV4> V4, List<RangeV6> V6) BuildRanges(IEnumerable<string> cidrs)
    {
        var v4 = new List<RangeV4>();
        var v6 = new List<RangeV6>();
        foreach (var cidr in cidrs)
        {
            if (!TryParseCidrRange(cidr, out var family, out var start4, out var end4, out var start6, out var end6))
            {
                continue;
            }

            if (family == AddressFamily.InterNetwork)
            {
                v4.Add(new RangeV4(start4, end4));
            }
            else
            {
                v6.Add(new RangeV6(start6, end6));
            }
        }

        return (MergeRangesV4(v4), MergeRangesV6(v6));
    }

    /// <summary>
    /// A CIDR can go into a block rule when it parses and touches no non-public address space.
    /// </summary>
    private static bool IsEnforceableCidr(string cidr)
    {
        if (!TryParseCidrRange(cidr, out var family, out var start4, out var end4, out var start6, out var end6))
        {
            return false;
        }

        return family == AddressFamily.InterNetwork
            ? !NonPublicRanges.V4.Any(x => x.End >= start4 && x.Start <= end4)
            : !NonPublicRanges.V6.Any(x => x.End >= start6 && x.Start <= end6);
    }

    private static bool IsIpv6Cidr(string cidr)
    {
        return (cidr ?? string.Empty).Contains(':', StringComparison.Ordinal);
    }

    /// <summary>
    /// Parses an address or CIDR (bare addresses count as /32 or /128) into the first and last
    /// address it covers. Only the pair of the returned family is set; the other stays zero.
    /// </summary>
    private static bool TryParseCidrRange(
        string cidr,
        out AddressFamily family,
        out uint start4,
        out uint end4,
        out UInt128 start6,
        out UInt128 end6)
    {
        family = AddressFamily.Unknown;
        start4 = end4 = 0;
        start6 = end6 = UInt128.Zero;
        if (!TryNormalizeCidr(cidr, out var normalized))
        {
            return false;
        }

        var parts = normalized.Split('/');
        var ip = IPAddress.Parse(parts[0]);
        var prefix = int.Parse(parts[1], CultureInfo.InvariantCulture);
        family = ip.AddressFamily;
        if (family == AddressFamily.InterNetwork)
        {
            var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            start4 = ToUInt32(ip) & mask;
            end4 = start4 | ~mask;
            return true;
        }

        var mask6 = prefix == 0 ? UInt128.Zero : UInt128.MaxValue << (128 - prefix);
        start6 = ToUInt128(ip) & mask6;
        end6 = start6 | ~mask6;
        return true;
    }

    /// <summary>
    /// Sorts the ranges and joins overlapping or adjacent ones, so a lookup can binary-search them.
    /// </summary>
    private static List<RangeV4> MergeRangesV4(List<RangeV4> ranges)
    {
        var merged = new List<RangeV4>();
        foreach (var range in ranges.OrderBy(static x => x.Start))
        {
            if (merged.Count > 0 && (merged[^1].End == uint.MaxValue || range.Start <= merged[^1].End + 1))
            {
                if (range.End > merged[^1].End)
                {
                    merged[^1] = merged[^1] with { End = range.End };
                }

                continue;
            }

            merged.Add(range);
        }

        return merged;
    }

    private static List<RangeV6> MergeRangesV6(List<RangeV6> ranges)
    {
        var merged = new List<RangeV6>();
        foreach (var range in ranges.OrderBy(static x => x.Start))
        {
            if (merged.Count > 0 && (merged[^1].End == UInt128.MaxValue || range.Start <= merged[^1].End + 1))
            {
                if (range.End > merged[^1].End)
                {
                    merged[^1] = merged[^1] with { End = range.End };
                }

                continue;
            }

            merged.Add(range);
        }

        return merged;
    }

    /// <summary>
    /// Binary search over merged ranges: the last range starting at or before the address is the
    /// only one that can hold it.
    /// </summary>
    private static bool IsIpv4ListedInRangesLocked(uint ip, List<RangeV4> ranges)
    {
        int lo = 0, hi = ranges.Count - 1;
        while (lo <= hi)
        {
            var mid = lo + ((hi - lo) / 2);
            if (ranges[mid].Start <= ip)
            {
                if (ip <= ranges[mid].End)
                {
                    return true;
                }

                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return false;
    }

    private static bool IsIpv6ListedInRangesLocked(UInt128 ip, List<RangeV6> ranges)
    {
        int lo = 0, hi = ranges.Count - 1;
        while (lo <= hi)
        {
            var mid = lo + ((hi - lo) / 2);
            if (ranges[mid].Start <= ip)
            {
                if (ip <= ranges[mid].End)
                {
                    return true;
                }

                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return false;
    }

    /// <summary>
    /// The fewest CIDRs that cover start..end exactly: each step takes the largest block that is
    /// aligned at the current address and does not pass the end.
    /// </summary>
    private static List<string> ExpandRangeV4ToCidrs(uint start, uint end)
    {
        var result = new List<string>();
        var current = start;
        while (true)
        {
            var bits = current == 0 ? 32 : (int)uint.TrailingZeroCount(current);
            while (bits > 0 && (bits == 32 ? uint.MaxValue : (1u << bits) - 1) > end - current)
            {
                bits--;
            }

            var blockEnd = current + (bits == 32 ? uint.MaxValue : (1u << bits) - 1);
            var bytes = BitConverter.GetBytes(current);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            result.Add($"{new IPAddress(bytes)}/{32 - bits}");
            if (blockEnd >= end)
            {
                return result;
            }

            current = blockEnd + 1;
        }
    }

    private static List<string> ExpandRangeV6ToCidrs(UInt128 start, UInt128 end)
    {
        var result = new List<string>();
        var current = start;
        while (true)
        {
            var bits = current == UInt128.Zero ? 128 : (int)UInt128.TrailingZeroCount(current);
            while (bits > 0 && (bits == 128 ? UInt128.MaxValue : (UInt128.One << bits) - 1) > end - current)
            {
                bits--;
            }

            var blockEnd = current + (bits == 128 ? UInt128.MaxValue : (UInt128.One << bits) - 1);
            var bytes = new byte[16];
            var value = current;
            for (var i = 15; i >= 0; i--)
            {
                bytes[i] = (byte)(value & 0xFF);
                value >>= 8;
            }

            result.Add($"{new IPAddress(bytes)}/{128 - bits}");
            if (blockEnd >= end)
            {
                return result;
            }

            current = blockEnd + 1;
        }
    }

    private static uint ToUInt32(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        if (bytes.Length != 4)
        {
            return 0;
        }

        uint value = 0;
        foreach (var b in bytes)
        {
            value = (value << 8) | b;
        }

        return value;
    }

    private static UInt128 ToUInt128(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        if (bytes.Length != 16)
        {
            return UInt128.Zero;
        }

        var value = UInt128.Zero;
        foreach (var b in bytes)
        {
            value = (value << 8) | b;
        }

        return value;
    }

    private static int ClampLevel(int level) => Math.Clamp(level, 1, 4);

    /// <summary>
    /// Clamped to 1..4, distinct and ascending; an empty input gives an empty list.
    /// </summary>
    private static IReadOnlyList<int> NormalizeLevelsAllowEmpty(IEnumerable<int>? levels)
    {
        return (levels ?? Array.Empty<int>()).Select(ClampLevel).Distinct().OrderBy(static x => x).ToList();
    }

    /// <summary>
    /// As NormalizeLevelsAllowEmpty, but never empty: no level means level 1, the same default
    /// ServiceRuntimeState applies to an empty level mask.
    /// </summary>
    private static List<int> NormalizeLevels(IEnumerable<int>? levels)
    {
        var normalized = NormalizeLevelsAllowEmpty(levels).ToList();
        return normalized.Count > 0 ? normalized : [1];
    }

    private static List<int> ParseLevelsCsv(string? raw)
    {
        var levels = new List<int>();
        foreach (var part in (raw ?? string.Empty).Split([',', ';', ' ', '\t', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
            {
                levels.Add(level);
            }
        }

        return NormalizeLevelsAllowEmpty(levels).ToList();
    }

    private static string LevelsToCsv(IEnumerable<int> levels)
    {
        return string.Join(",", NormalizeLevelsAllowEmpty(levels));
    }

    private static bool AreSameLevels(IEnumerable<int> left, IEnumerable<int> right)
    {
        return NormalizeLevelsAllowEmpty(left).SequenceEqual(NormalizeLevelsAllowEmpty(right));
    }

    /// <summary>
    /// Levels of the given set whose entries differ between the two loads, ignoring order and
    /// case. A level present in only one of them counts as changed.
    /// </summary>
    private static HashSet<int> ComputeChangedLevels(
        IReadOnlyDictionary<int, List<string>> previousByLevel,
        IReadOnlyDictionary<int, List<string>> currentByLevel,
        IEnumerable<int> levels)
    {
        var changed = new HashSet<int>();
        foreach (var level in NormalizeLevelsAllowEmpty(levels))
        {
            var previous = new HashSet<string>(
                previousByLevel.TryGetValue(level, out var before) ? before ?? new List<string>() : new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            var current = currentByLevel.TryGetValue(level, out var after) ? after ?? new List<string>() : new List<string>();
            if (!previous.SetEquals(current))
            {
                changed.Add(level);
            }
        }

        return changed;
    }
}
