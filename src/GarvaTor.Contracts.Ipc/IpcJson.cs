using System.Text.Json;

namespace GarvaTor.Contracts.Ipc;

/// <summary>
/// The JSON settings both pipe ends share. Property names stay as the records declare them; reading
/// ignores their case.
/// </summary>
public static class IpcJson
{
    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
