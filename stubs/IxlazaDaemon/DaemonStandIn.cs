// Stand-in for the IxlaZa daemon: starts the HTTP server on 127.0.0.1 with a fresh ledger. Used by
// Program.Main and, in-process, by the tests. Each area maps its endpoints here with one line.
using System.Net;
using System.Text.Json;

namespace IxlazaDaemon;

public static class DaemonStandIn
{
    public const decimal DefaultPrice = 0.05m;

    public static RunningDaemon Start(int port, IDictionary<string, decimal> funds, decimal price = DefaultPrice)
    {
        var ledger = new Ledger(funds, price);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

        var app = builder.Build();
        app.MapCoreEndpoints(ledger);
        app.MapMiningEndpoints(ledger);
        app.MapStakingEndpoints(ledger);
        app.MapRoundtableEndpoints(ledger);
        app.MapEscrowEndpoints(ledger);

        app.StartAsync().GetAwaiter().GetResult();
        return new RunningDaemon(app, ledger, $"http://127.0.0.1:{port}");
    }
}

/// <summary>A started stand-in; disposing stops it.</summary>
public sealed class RunningDaemon(WebApplication app, Ledger ledger, string url) : IDisposable
{
    public Ledger Ledger { get; } = ledger;
    public string Url { get; } = url;

    /// <summary>Blocks until Ctrl+C or SIGTERM stops the server.</summary>
    public void WaitForShutdown() => app.WaitForShutdown();

    public void Dispose()
    {
        app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)app).Dispose();
    }
}
