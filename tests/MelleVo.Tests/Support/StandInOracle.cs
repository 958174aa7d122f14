using AiOracle;

namespace MelleVo.Tests.Support;

/// <summary>
/// The AI Oracle stand-in, in-process on a free loopback port; MELLEVO_AI_ENDPOINT points at it
/// until disposed.
/// </summary>
internal sealed class StandInOracle : IDisposable
{
    private readonly RunningOracle _oracle;

    private StandInOracle()
    {
        _oracle = StandInDaemon.OnOwnThread(() => OracleStandIn.Start(StandInDaemon.FreePort()));
        Environment.SetEnvironmentVariable("MELLEVO_AI_ENDPOINT", _oracle.Endpoint);
    }

    public static StandInOracle Start() => new();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MELLEVO_AI_ENDPOINT", null);
        StandInDaemon.OnOwnThread(() => { _oracle.Dispose(); return 0; });
    }
}
