/*
 * Inbound and outbound byte totals for one app within a time bucket.
 */
namespace GarvaTor.Core.Models;

public sealed record AppBandwidthBucketRecord(
    string AppPath,
    DateTimeOffset BucketStartUtc,
    long InBytes,
    long OutBytes);
