/*
 * Per-app summary: last-seen time, allow and block counts per direction, byte totals and
 * zero-defaulted counters.
 */
namespace GarvaTor.Core.Models;

public sealed record AppSummaryRecord(
    string AppPath,
    string LastSeenUtc,
    int InAllow,
    int OutAllow,
    int InBlock,
    int OutBlock,
    long InBytes = 0,
    long OutBytes = 0,
    int InitiateCount = 0,
    int ReplyCount = 0,
    int StatefulCount = 0);
