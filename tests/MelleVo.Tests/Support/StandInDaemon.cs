using System.Net;
using System.Net.Sockets;
using IxlazaDaemon;

namespace MelleVo.Tests.Support;

/// <summary>
/// The daemon stand-in, in-process on a free loopback port with the given funds; MELLEVO_DAEMON_URL
/// points at it until disposed.
/// </summary>
internal sealed class StandInDaemon : IDisposable
{
    private readonly RunningDaemon _daemon;

    private StandInDaemon(IDictionary<string, decimal> funds)
    {
        // Off the calling thread: the stand-in's start and stop block on tasks, which would deadlock
        // on the Avalonia test dispatcher.
        _daemon = Task.Run(() => DaemonStandIn.Start(FreePort(), funds)).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("MELLEVO_DAEMON_URL", _daemon.Url);
    }

    public Ledger Ledger => _daemon.Ledger;

    public static StandInDaemon Start(params (string Address, decimal Amount)[] funds) =>
        new(funds.ToDictionary(f => f.Address, f => f.Amount));

    /// <summary>A loopback port nothing listens on (for a daemon that is down, too).</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MELLEVO_DAEMON_URL", null);
        Task.Run(_daemon.Dispose).GetAwaiter().GetResult();
    }
}
