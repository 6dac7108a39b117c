namespace CovertAction.Core;

/// <summary>
/// Every restored-content switch defaults to off, so new() and None change nothing.
/// </summary>
public sealed record CutContentOptions(
    bool CapturedDossier = false,
    bool StandaloneChase = false,
    bool HardestCircuit = false,
    bool FillerTexts = false,
    bool ChaseGrounds = false,
    bool HomeRooms = false
)
{
    /// Defaults used when no feature flag context is supplied.
    public static CutContentOptions None { get; } = new();
}
