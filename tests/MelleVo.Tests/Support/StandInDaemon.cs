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
        _daemon = OnOwnThread(() => DaemonStandIn.Start(FreePort(), funds));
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
        OnOwnThread(() => { _daemon.Dispose(); return 0; });
    }

    /// <summary>
    /// Runs the call on a thread of its own and waits for it. (Task.Run(...).GetAwaiter().GetResult()
    /// may run the call inline on the waiting thread, the dispatcher's own, and hang there.)
    /// </summary>
    public static T OnOwnThread<T>(Func<T> call) =>
        Task.Factory.StartNew(call, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).GetAwaiter().GetResult();
}
