namespace GarvaTor.Contracts.Ipc;

/// <summary>
/// Canonical named-pipe names for service communication.
/// </summary>
public static class PipeNames
{
    /// <summary>
    /// Current canonical pipe name used by WFP service and UI.
    /// </summary>
    public const string ServiceV1 = "GarvaTor.WFP.v1";

    /// <summary>
    /// Legacy compatibility pipe name from pre-rebrand builds.
    /// </summary>
    public const string LegacyServiceV1 = "GarvaTor.Service.v1";
}
