/*
 * Runs the mining page and ties the miner's lifetime to the Hydra host's. The gate dialogs are
 * events answered by the view. AskAsync turns a missing handler into a refusal and rechecks
 * cancellation after each answer. Hydra's StartAsync must report Success before the miner starts,
 * and the miner is handed a callback reading Hydra's health snapshot. Miner events arrive on other
 * threads and pass through OnUi before they change bindable state. A one-second timer samples the
 * miner's hash count for the hashrate and uptime. Any start that does not end with IsMining set
 * stops Hydra in its finally block, so the two run together or not at all.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Input;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.Core.ViewModels;

/// <summary>One row of the mining console's wallet list; the active one receives the block rewards.</summary>
public class MiningWalletItem
{
    /// <summary>
    /// "▶" on the row whose address is the current wallet, empty on the others; set in
    /// InitializeAsync.
    /// </summary>
    public string ActiveIndicator { get; init; } = "";
    public string WalletName { get; init; } = "";
    public string Address { get; init; } = "";
}

/// <summary>
/// The mining console. Start runs the gates in order: the faith proof (the view burns 5 IXLAZA to
/// the pyre), the hardware warning when HardwareProbe advises against mining, the Hydra consent
/// (asked until given, then kept in the settings). It then starts the Hydra volunteer host and,
/// once that is healthy, the Argon2d miner for the current wallet. Stop, losing Hydra, or leaving
/// the page stops both.
/// </summary>
public class MiningViewModel : ViewModelBase
{
    private readonly LanguageService _lang = LanguageService.Instance;
    private readonly HydraV1VolunteerHostManager _hydra = HydraV1VolunteerHostManager.Instance;
    /// <summary>
    /// One miner per view model; each start records its TotalHashes as the rate baseline.
    /// </summary>
    private readonly Argon2dMiner _miner = new();
    /// <summary>
    /// The thread the view model was built on; OnUi posts miner and timer callbacks there.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    /// <summary>
    /// Token source of the latest start. StopMiningAsync cancels it so a start waiting on a dialog
    /// or on Hydra gives up.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private Timer? _statsTimer;
    /// <summary>
    /// Start time of the run, used for the uptime.
    /// </summary>
    private DateTime _startedUtc;
    /// <summary>
    /// Time and hash count of the previous stats sample, used for the hashrate.
    /// </summary>
    private DateTime _sampleUtc;
    private long _sampleHashes;
    /// <summary>
    /// The address of the running session, kept so found blocks are recorded to it even if the
    /// selected wallet changes while mining.
    /// </summary>
    private string? _miningAddress;

    private string _miningLog = "";
    private bool _isMining;
    private bool _isStarting;
    private bool _isBlockFound;
    private double _hashrate;
    private int _blocksMined;
    private string _difficulty = "—";
    private string _uptimeFormatted = "00:00:00";
    private long _currentHeight;
    private string _memoryInfo;
    private int _threads;
    private string _hydraOptInStatus = "";
    private IReadOnlyList<MiningWalletItem> _wallets = Array.Empty<MiningWalletItem>();

    /// <summary>The console last made (FaithProofDialog writes its decline there).</summary>
    public static MiningViewModel? Current { get; private set; }

    public MiningViewModel()
    {
        // Each new instance replaces Current, so it points at the most recently constructed
        // console.
        Current = this;
        _ui = SynchronizationContext.Current;
        MaxThreads = Environment.ProcessorCount;
        // The default is half the logical processors, at least 1: 8 processors give 4, and 1 gives
        // 1.
        _threads = Math.Max(1, MaxThreads / 2);
        _memoryInfo = _lang.Get("mining_memory_info", "—");

        // The command's enabled state follows CanStartMining. The task is discarded, so
        // StartMiningAsync catches its own errors.
        StartMiningCommand = new RelayCommand(() => _ = StartMiningAsync(), () => CanStartMining);
        StopMiningCommand = new RelayCommand(() => _ = StopMiningAsync(), () => CanStopMining);
        ClearLogCommand = new RelayCommand(() => { MiningLog = ""; LogMessages.Clear(); });

        // The miner may raise these on worker threads, so each handler goes through OnUi.
        _miner.WorkReceived += work => OnUi(() => ShowWork(work));
        _miner.BlockFound += block => OnUi(() => _ = RecordBlockAsync(block));
        _miner.Message += line => OnUi(() => Log(line));
        // ConditionLost leads to HydraLostAsync, which stops both workloads if mining.
        _miner.ConditionLost += () => OnUi(() => _ = HydraLostAsync());
    }

    /// <summary>The user must burn 5 IXLAZA; true when burned, false when declined.</summary>
    public event Func<CancellationToken, Task<bool>>? FaithProofRequired;

    /// <summary>(RAM GB, VRAM GB) below the recommendation; true to mine anyway.</summary>
    public event Func<double?, double?, CancellationToken, Task<bool>>? HardwareWarningRequired;

    /// <summary>The user must agree to run the Hydra host with the miner; true when agreed.</summary>
    public event Func<CancellationToken, Task<bool>>? HydraConsentRequired;

    public ICommand StartMiningCommand { get; }
    public ICommand StopMiningCommand { get; }
    public ICommand ClearLogCommand { get; }

    public string MiningLog { get => _miningLog; set => SetProperty(ref _miningLog, value); }

    public ObservableCollection<string> LogMessages { get; } = new();

    public IReadOnlyList<MiningWalletItem> Wallets { get => _wallets; private set => SetProperty(ref _wallets, value); }

    public bool IsMining
    {
        get => _isMining;
        private set
        {
            // CanStartMining and CanStopMining are raised only when IsMining actually changes.
            if (SetProperty(ref _isMining, value))
                RaiseCanStartStop();
        }
    }

    /// <summary>
    /// Private and not itself notified; its setter raises both Can properties on every assignment.
    /// </summary>
    private bool IsStarting
    {
        get => _isStarting;
        set
        {
            _isStarting = value;
            RaiseCanStartStop();
        }
    }

    public bool CanStartMining => !IsMining && !IsStarting;
    /// <summary>
    /// True while starting, so Stop can cancel a start that is waiting on a gate dialog.
    /// </summary>
    public bool CanStopMining => IsMining || IsStarting;

    public bool IsBlockFound { get => _isBlockFound; private set => SetProperty(ref _isBlockFound, value); }
    public double Hashrate { get => _hashrate; private set => SetProperty(ref _hashrate, value); }
    public string HashrateUnit => "H/s";
    public int BlocksMined { get => _blocksMined; private set => SetProperty(ref _blocksMined, value); }
    public string Difficulty { get => _difficulty; private set => SetProperty(ref _difficulty, value); }
    public string UptimeFormatted { get => _uptimeFormatted; private set => SetProperty(ref _uptimeFormatted, value); }
    public long CurrentHeight { get => _currentHeight; private set => SetProperty(ref _currentHeight, value); }
    public string MemoryInfo { get => _memoryInfo; private set => SetProperty(ref _memoryInfo, value); }
    /// <summary>
    /// Clamped to 1..MaxThreads: with 8 processors, 12 becomes 8 and 0 becomes 1.
    /// </summary>
    public int Threads { get => _threads; set => SetProperty(ref _threads, Math.Clamp(value, 1, MaxThreads)); }
    public int MaxThreads { get; }
    public string HydraOptInStatus { get => _hydraOptInStatus; private set => SetProperty(ref _hydraOptInStatus, value); }

    public string LocalizedMiningConsole => _lang.Get("mining_console");
    public string LocalizedHydraNoticeHeader => _lang.Get("hydra_notice_header");
    public string LocalizedHydraDisclosure => _lang.Get("hydra_disclosure");
    public string LocalizedHydraSafetyFooter => _lang.Get("hydra_safety_footer");
    public string LocalizedActiveMiningWallet => _lang.Get("active_mining_wallet");
    public string LocalizedStartMining => _lang.Get("start_mining");
    public string LocalizedStopMining => _lang.Get("stop_mining");
    public string LocalizedClearLog => _lang.Get("clear_log");
    public string LocalizedSpinningQuantum => _lang.Get("spinning_quantum");
    public string LocalizedHashrate => _lang.Get("hashrate");
    public string LocalizedBlocksFound => _lang.Get("blocks_found");
    public string LocalizedDifficulty => _lang.Get("difficulty");
    public string LocalizedUptime => _lang.Get("uptime");
    public string LocalizedHeight => _lang.Get("block_height");

    /// <summary>Runs on every visit of the page: the wallets, the Hydra status, the chain height, the labels.</summary>
    public async Task InitializeAsync()
    {
        string? current = WalletService.Instance.CurrentAddress;
        Wallets = WalletService.Instance.Wallets.Select(w => new MiningWalletItem
        {
            ActiveIndicator = w.Address == current ? "▶" : "",
            WalletName = w.Name,
            Address = w.Address
        }).ToList();
        ShowHydraStatus();
        // An empty name refreshes every binding, labels included.
        OnPropertyChanged(string.Empty);

        var info = await DaemonHttpService.Instance.GetInfoAsync();
        // The daemon height is shown only while idle. During mining, ShowWork and RecordBlockAsync
        // set it.
        if (info != null && !IsMining)
            CurrentHeight = info.Height;
    }

    /// <summary>Runs the gates, then starts Hydra and the miner. A declined gate or a failed start leaves both off.</summary>
    public async Task StartMiningAsync()
    {
        // Repeats the command's check for callers that bypass CanExecute.
        if (!CanStartMining) return;
        string? address = WalletService.Instance.CurrentAddress;
        if (string.IsNullOrEmpty(address))
        {
            Log("⚠️ No wallet to mine to.");
            return;
        }

        // Set before the first await so the Start button disables while the dialogs are open.
        IsStarting = true;
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;
        try
        {
            Log("🔥 Faith proof: 5 IXLAZA to the pyre to join grouped mining.");
            // AskAsync answers false when the view attached no handler, so mining cannot start
            // without the faith proof.
            if (!await AskAsync(FaithProofRequired, ask => ask(ct), ct))
            {
                Log("Faith proof not given — mining not started.");
                return;
            }

            // The hardware is probed on the thread pool so it does not block the UI. The warning
            // dialog appears only when ShouldWarn says so.
            var (ramGb, vramGb) = await Task.Run(() => (HardwareProbe.TotalRamGb(), HardwareProbe.TotalVramGb()), ct);
            if (HardwareProbe.ShouldWarn(ramGb, vramGb)
                && !await AskAsync(HardwareWarningRequired, ask => ask(ramGb, vramGb, ct), ct))
            {
                Log("Hardware below the recommendation — mining not started.");
                return;
            }

            if (!_hydra.HasConsent)
            {
                if (!await AskAsync(HydraConsentRequired, ask => ask(ct), ct))
                {
                    Log("Hydra consent declined — neither workload started.");
                    return;
                }
                // Consent is stored only after a yes, and later starts skip the question.
                _hydra.SetConsent(true);
            }

            Log("🐉 Starting the Hydra volunteer host…");
            var hydra = await _hydra.StartAsync(ct);
            ShowHydraStatus();
            if (!hydra.Success)
            {
                Log($"❌ Hydra is not healthy ({hydra.Code}) — mining not started.");
                return;
            }
            // A Stop pressed while Hydra was starting ends the start here, before the miner runs.
            // The finally block then stops Hydra.
            ct.ThrowIfCancellationRequested();

            _miningAddress = address;
            _startedUtc = _sampleUtc = DateTime.UtcNow;
            // Baseline so the first hashrate sample counts only this run's hashes.
            _sampleHashes = _miner.TotalHashes;
            // The last argument lets the miner query Hydra's current health itself.
            _miner.Start(address, Threads, () => _hydra.GetSnapshot().Healthy);
            // The timer fires on a pool thread every second after a one-second delay, and OnUi
            // moves UpdateStats to the UI thread.
            _statsTimer = new Timer(_ => OnUi(UpdateStats), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            IsMining = true;
            Log($"⛏️ Hydra healthy — Argon2d mining to {address} on {Threads} threads.");
        }
        catch (OperationCanceledException)
        {
            Log("Mining start cancelled.");
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("MINING", "Mining start failed", ex);
            Log("❌ " + ex.Message);
        }
        finally
        {
            // Runs on every exit. After a decline, failure or cancel, IsMining is still false, so
            // Hydra is stopped as well.
            IsStarting = false;
            if (!IsMining)
                await _hydra.StopAsync();
        }
    }

    /// <summary>Stops the miner and the Hydra host, and cancels a start still waiting on a gate.</summary>
    public async Task StopMiningAsync()
    {
        try
        {
            // Cancelling first makes a start that is still awaiting a dialog or Hydra throw at its
            // next check.
            _runCts?.Cancel();
            bool wasMining = IsMining;
            // The timer is dropped before the workloads stop, so no further stats ticks are
            // scheduled.
            _statsTimer?.Dispose();
            _statsTimer = null;
            await _miner.StopAsync();
            await _hydra.StopAsync();
            IsMining = false;
            Hashrate = 0;
            ShowHydraStatus();
            if (wasMining)
                Log("⏹ Mining and Hydra stopped.");
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("MINING", "Stopping mining failed", ex);
        }
    }

    private static async Task<bool> AskAsync<T>(T? handler, Func<T, Task<bool>> ask, CancellationToken ct) where T : Delegate
    {
        // No handler means false. Cancellation is checked after the answer, so a Stop pressed
        // during a dialog wins over a yes.
        bool answer = handler != null && await ask(handler);
        ct.ThrowIfCancellationRequested();
        return answer;
    }

    private async Task HydraLostAsync()
    {
        // Ignored when not mining, e.g. when a loss is reported after a stop already ran.
        if (!IsMining) return;
        Log("🐉 Hydra is no longer healthy — both workloads stop.");
        await StopMiningAsync();
    }

    private void ShowWork(MiningWork work)
    {
        // Work is for the next block, so the chain height shown is one less: work for height 1001
        // shows 1000.
        CurrentHeight = work.Height - 1;
        Difficulty = work.Difficulty.ToString("N0");
        // Below 1024 KiB the figure stays in KiB; from 1024 up it is shown in MiB with at most one
        // decimal. For example, 262144 gives "256 MiB" and 1536 gives "1.5 MiB".
        MemoryInfo = _lang.Get("mining_memory_info", work.MemoryKb >= 1024 ? $"{work.MemoryKb / 1024.0:0.#} MiB" : $"{work.MemoryKb} KiB");
    }

    private async Task RecordBlockAsync(BlockSubmitResult block)
    {
        BlocksMined++;
        CurrentHeight = block.Height;
        IsBlockFound = true;
        Log($"💎 Block {block.Height:N0} found — +{block.Reward} IXLAZA ({block.BlockHash})");
        TransactionSoundEvents.RaiseBlockMined(block.Height, block.Reward);
        try
        {
            // Recorded as a confirmed Mining row to the run's address. A save failure is only
            // logged, and BlocksMined keeps its increment.
            await PersistentDataService.Instance.AddTransactionAsync(new Transaction
            {
                TxHash = block.BlockHash,
                ToAddress = _miningAddress,
                Extra = Encoding.UTF8.GetBytes("coinbase"),
                Amount = block.Reward,
                Type = TransactionType.Mining,
                Status = TransactionStatus.Confirmed,
                BlockHeight = block.Height,
                Timestamp = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("MINING", "Saving the block to the history failed", ex);
        }
        // The found-block flag clears three seconds later; each block found runs its own delay.
        await Task.Delay(3000);
        IsBlockFound = false;
    }

    private void UpdateStats()
    {
        if (!IsMining) return;
        var now = DateTime.UtcNow;
        long hashes = _miner.TotalHashes;
        // Rate over the time since the last sample: 5,000 new hashes in 1.0 s give 5000 H/s. A
        // zero interval keeps the previous rate.
        double seconds = (now - _sampleUtc).TotalSeconds;
        if (seconds > 0)
            Hashrate = (hashes - _sampleHashes) / seconds;
        _sampleHashes = hashes;
        _sampleUtc = now;
        UptimeFormatted = (now - _startedUtc).ToString(@"hh\:mm\:ss");
        ShowHydraStatus();
    }

    private void ShowHydraStatus()
    {
        var snapshot = _hydra.GetSnapshot();
        HydraOptInStatus = _lang.Get("hydra_optin_status", snapshot.State, snapshot.Reason);
    }

    private void Log(string line)
    {
        string stamped = $"[{DateTime.Now:HH:mm:ss}] {line}";
        // Lines are joined with "\n" in the text and also kept one by one in LogMessages;
        // ClearLogCommand empties both.
        MiningLog += (MiningLog.Length > 0 ? "\n" : "") + stamped;
        LogMessages.Add(stamped);
    }

    private void RaiseCanStartStop()
    {
        OnPropertyChanged(nameof(CanStartMining));
        OnPropertyChanged(nameof(CanStopMining));
    }

    /// <summary>Runs on the thread the view model was made on (the UI thread), or here when it has none.</summary>
    private void OnUi(Action action)
    {
        // Runs inline when there is no captured context or it is already current. Otherwise it is
        // posted, so the action runs later.
        if (_ui == null || _ui == SynchronizationContext.Current) action();
        else _ui.Post(_ => action(), null);
    }
}
