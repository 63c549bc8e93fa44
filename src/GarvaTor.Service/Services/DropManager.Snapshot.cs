using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage;

namespace GarvaTor.Service.Services;

/// <summary>
/// Core engine for external IP blocklist feeds. Fetches Spamhaus, FireHOL, or Custom
/// CIDR lists, parses them, consolidates ranges, and applies Windows Firewall block
/// rules. Features: startup check, scheduled refresh, and operation tracking
/// (current_operation_phase/target/status_text).
/// </summary>
public sealed partial class DropManager
{
    /// <summary>
    /// Immutable status view of the feed engine, passed as one record so a reader sees counts,
    /// timestamps and operation state together. Timestamps are strings, and per-level modes, entry
    /// counts and rule counts are JSON strings, so each field holds text rather than typed values.
    /// ListCount and AppliedRuleCount are separate because parsed entries are consolidated before
    /// rules are built.
    /// </summary>
    public sealed record SpamhausDropSnapshot(
        string Provider,
        int Level,
        string LevelsCsv,
        bool Enabled,
        bool MonitorEnabled,
        int ListCount,
        int PreviewListCount,
        int AppliedRuleCount,
        string LastRefreshAttemptUtc,
        string LastRefreshSuccessUtc,
        string NextRefreshUtc,
        string LastError,
        bool RefreshInFlight,
        string LoadedLevelsCsv,
        string OperationPhase,
        string OperationTarget,
        string StatusText,
        string LevelModesJson,
        string LevelEntryCountsJson,
        string LevelRuleCountsJson,
        string CustomMode,
        string CustomUrlsCsv,
        int CustomListCount,
        int CustomRuleCount,
        string CustomLastRefreshSuccessUtc,
        string CustomLastError,
        string WhitelistIpsCsv,
        int WhitelistIpCount);
}
