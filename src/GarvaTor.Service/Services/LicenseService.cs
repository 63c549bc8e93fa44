/*
 * Defines immutable records that carry license state: a flat snapshot of activation, trial, expiry
 * and machine-binding fields, and an activation result that pairs a success flag and message with
 * one such snapshot.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace GarvaTor.Service.Services;

/// <summary>
/// Trial and expiry times are held as strings, while the remaining time is a whole-second count.
/// </summary>
public sealed record LicenseStatusSnapshot(
    bool IsActive,
    string Mode,
    bool IsTrial,
    string Customer,
    string Email,
    string Edition,
    string LicenseId,
    string TrialStartedUtc,
    string TrialExpiresUtc,
    string ExpiresUtc,
    long RemainingSeconds,
    string FeaturesCsv,
    string StatusMessage,
    string CurrentMachineHash,
    string BoundMachineHash,
    bool MachineMatch);

public sealed record LicenseActivationResult(
    bool Success,
    string Message,
    LicenseStatusSnapshot Status);
