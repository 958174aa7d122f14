using IxlazaDaemon;
using MelleVo.Tests.Support;

namespace MelleVo.Tests.Vault;

/// <summary>
/// The daemon stand-in for [AvaloniaFact] tests: started on a pool thread, and stopped there
/// without blocking the UI thread, which the server's shutdown waits for.
/// </summary>
internal sealed class UiStandInDaemon : IAsyncDisposable
{
    private readonly StandInDaemon _daemon;

    public UiStandInDaemon(params (string Address, decimal Amount)[] funds) => _daemon = Task.Run(() => StandInDaemon.Start(funds)).Result;

    public Ledger Ledger => _daemon.Ledger;

    public ValueTask DisposeAsync() => new(Task.Run(_daemon.Dispose));
}
