/*
 * Carries the result of a pipe call: a success flag, a message, and an optional code and data.
 */
namespace GarvaTor.Contracts.Ipc;

public sealed record ServiceResponse(
    bool Success,
    string Message,
    string? ErrorCode = null,
    Dictionary<string, string>? Data = null);
