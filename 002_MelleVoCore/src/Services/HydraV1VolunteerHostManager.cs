namespace MelleVo.Core.Services;

/// <summary>
/// Reason explains the reported State.
/// </summary>
public sealed record HydraV1VolunteerSnapshot(
    HydraV1VolunteerState State,
    string Reason,
    bool ProcessRunning,
    bool Healthy,
    bool Consented);

/// <summary>
/// Success is the outcome; Code carries the status code on both success and failure.
/// </summary>
public sealed record HydraV1OperationResult(
    bool Success,
    string Code)
{
    public static HydraV1OperationResult Ok(string code) => new(true, code);

    public static HydraV1OperationResult Fail(string code) => new(false, code);
}
