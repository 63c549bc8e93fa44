namespace GarvaTor.Contracts.Ipc;

/// <summary>
/// One row of aggregated per-app data returned to the UI grid.
/// </summary>
/// <remarks>
/// <para>
/// Per-direction counters <see cref="InAllow"/> / <see cref="OutAllow"/> /
/// <see cref="InBlock"/> / <see cref="OutBlock"/> carry the IN/OUT split so the
/// UI can render directional verdict columns.
/// </para>
/// <para>
/// <see cref="FlowStates"/> holds the connection states observed in the app's
/// recent verdicts.
/// </para>
/// </remarks>
public sealed record AppListItem(
    string App,
    string Rules,
    string LastSeenLocal,
    long InBytes,
    long OutBytes,
    int InAllow,
    int OutAllow,
    int InBlock,
    int OutBlock,
    string FlowStates = "");
