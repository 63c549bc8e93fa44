namespace GarvaTor.Contracts.Ipc;

/// <summary>
/// One request line from a client: the command name and its optional arguments, all as text.
/// </summary>
public sealed record ServiceRequest(
    string? Command,
    Dictionary<string, string>? Args = null);
