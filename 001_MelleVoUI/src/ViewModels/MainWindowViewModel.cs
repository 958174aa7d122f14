/*
 * Backs the main wallet window: it holds the header, status, lock and update-overlay state that
 * views bind to, and routes navigation between lazily built page views. The constructor wires
 * commands and service events, starts a self-rescheduling daemon status poll and a spinner timer,
 * applies the saved language, and then shows either wallet setup or the unlock screen. A
 * successful unlock or a finished setup loads the active wallet, starts balance monitoring and
 * hooks a per-address balance cache that drives the header balance and its USD line. Timer and
 * service callbacks mostly hand their property updates to the Avalonia dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Services;
using MelleVo.UI.Views;
using MelleVo.Core.Models;
using MelleVo.Core.Helpers;
using MelleVo.Core.Interfaces;
using Avalonia.Media;

namespace MelleVo.UI.ViewModels
{
    /// <summary>
    /// Exposes bindable state through INotifyPropertyChanged. Computed properties such as the page
    /// flags, the short address and AI button visibility have no storage of their own, so they are
    /// refreshed by explicit OnPropertyChanged calls from the setters and handlers they depend on.
    /// </summary>
    public class MainWindowViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills the name with the calling property's name, so setters can call it
        /// bare while other methods pass nameof for dependent properties.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs under the type's
        /// default equality. It returns whether a change happened, and setters use that result to
        /// chain notifications for derived properties only on real changes.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        // Balance display
        private string _totalBalance = "0.00000000";
        private string _usdValue = "$0.00 USD";
        /// <summary>
        /// The header label and colour start in the syncing state. The status poller replaces both
        /// after its first tick, which comes about one second after construction.
        /// </summary>
        private string _connectionStatus = "Syncing";
        private IBrush _connectionStatusColor = Brushes.Yellow;
        /// <summary>
        /// Set from the daemon's reported height on each successful poll. It is reset to 0 when an
        /// existing wallet starts locked or a new wallet finishes setup.
        /// </summary>
        private long _blockHeight;
        /// <summary>
        /// The control the window displays. Null shows no page view, which is the state during the
        /// unlock screen.
        /// </summary>
        private Control? _currentPage;
        
        // Status widget - activity-aware timer-based refresh
        private Timer? _statusTimer;
        /// <summary>
        /// Fires every 200 ms while synchronizing to advance the spinner glyph. SetSpinnerActive
        /// parks it by setting both its due time and its period to infinite.
        /// </summary>
        private Timer? _spinnerTimer;
        /// <summary>
        /// Created only when the debug metrics environment variable equals 1. It prints RPC metrics
        /// every 60 seconds.
        /// </summary>
        private Timer? _metricsTimer;
        // Seconds the node has been unreachable. A slow block download or a
        // transient failure must not flip the status to "Retrying"; the
        // warning only shows after we've been off-air for this long.
        private int _disconnectSeconds;
        private const int DISCONNECT_WARNING_THRESHOLD = 120;
        /// <summary>
        /// Poll intervals in seconds chosen by RescheduleStatusPoller. Locked takes precedence over
        /// AFK, and AFK takes precedence over the default.
        /// </summary>
        private const int DEFAULT_POLL_SECONDS = 24;
        private const int AFK_POLL_SECONDS = 120;
        private const int LOCKED_HEARTBEAT_SECONDS = 5;
        /// <summary>
        /// Eight frames, so one full turn of the spinner takes 8 × 200 ms = 1.6 s.
        /// </summary>
        private static readonly string[] _spinnerFrames = { "|", "/", "─", "\\", "|", "/", "─", "\\" };
        /// <summary>
        /// Index into _spinnerFrames. It is only changed inside the spinner's posted UI-thread
        /// update, and it wraps with a modulo.
        /// </summary>
        private int _spinnerIndex;
        /// <summary>
        /// Starts true to match the spinner timer, which is created already running.
        /// SetSpinnerActive compares against this flag so that a repeated request does not touch
        /// the timer.
        /// </summary>
        private bool _isSynchronizing = true;
        private bool _isNetworkConnected = false;
        
        // Wallet lock state
        private bool _isWalletLocked = true;
        /// <summary>
        /// Bound to the unlock password box. It is cleared on lock and after a successful unlock,
        /// so the typed text does not stay in the view model.
        /// </summary>
        private string _unlockPassword = "";
        /// <summary>
        /// Message shown on the unlock screen. Null shows none, as after Logout or at the start of
        /// an unlock attempt.
        /// </summary>
        private string? _unlockError;

        // Child views
        private MelleVo.UI.Views.StakeVaultView? _stakeVaultView;
        /// <summary>
        /// Kept so that NavigateTo("WalletSetup") can hand back the view built by ShowWalletSetup
        /// instead of constructing a new one.
        /// </summary>
        private MelleVo.UI.Views.WalletSetupView? _walletSetupView;
        /// <summary>
        /// Gate read by NavigateTo: while true, every page other than WalletSetup is refused.
        /// </summary>
        private bool _isFirstBoot;
        /// <summary>
        /// While true, IsAIButtonVisible is false, whatever the AI setting says.
        /// </summary>
        private bool _isWalletSetupActive = false;
        private bool _showCreateWalletWarning = false;
        
        // Update notification properties
        private bool _updateAvailable = false;
        private string _updateVersion = "";
        private string _updateChangelog = "";
        private bool _updateMandatory = false;
        
        // 🛡️ Security threat detection properties - Dual Key Verification
        private bool _securityThreatDetected = false;
        /// <summary>
        /// Filled by CheckForUpdatesAsync from the version check result. A compromised-site or
        /// threat verdict forces this flag to false.
        /// </summary>
        private bool _dualKeyVerified = false;
        private string _verificationWarning = "";
        private bool _websiteCompromised = false;
        /// <summary>
        /// Read only by OpenEmergencyDownload, which just logs and returns when it is empty.
        /// </summary>
        private string _emergencyDownloadUrl = "";
        private bool _daemonSourceOfTruth = false;
        private string _updateDownloadUrl = "";

        // ── Auto-update overlay state ─────────────────────────────────────────
        private bool   _showUpdateToast      = false;
        /// <summary>
        /// The toast teaser, the overlay itself, and the download lifecycle shown inside it.
        /// OpenUpdateOverlay and CloseUpdateOverlay reset the download fields together.
        /// </summary>
        private bool   _showUpdateOverlay    = false;
        private bool   _isDownloading        = false;
        /// <summary>
        /// Progress value passed by UpdateService's progress callback. Each report is posted to the
        /// UI thread before it is assigned.
        /// </summary>
        private double _downloadProgress     = 0;
        private bool   _downloadComplete     = false;
        private string _downloadedFilePath   = "";
        private string _downloadedFileName   = "";
        private string _updatePlatformName   = "";
        private string _updateErrorMessage   = "";

        public bool ShowCreateWalletWarning
        {
            get => _showCreateWalletWarning;
            set => SetProperty(ref _showCreateWalletWarning, value);
        }

        /// <summary>
        /// Set only by the live version check, and only when that check reports success and a newer
        /// wallet version. The manifest check surfaces its result through ShowUpdateToast instead.
        /// </summary>
        public bool UpdateAvailable
        {
            get => _updateAvailable;
            set => SetProperty(ref _updateAvailable, value);
        }

        public string UpdateVersion
        {
            get => _updateVersion;
            set => SetProperty(ref _updateVersion, value);
        }

        public string UpdateChangelog
        {
            get => _updateChangelog;
            set => SetProperty(ref _updateChangelog, value);
        }

        public bool UpdateMandatory
        {
            get => _updateMandatory;
            set => SetProperty(ref _updateMandatory, value);
        }

        // 🛡️ Security threat detection properties
        public bool SecurityThreatDetected
        {
            get => _securityThreatDetected;
            set => SetProperty(ref _securityThreatDetected, value);
        }

        public bool DualKeyVerified
        {
            get => _dualKeyVerified;
            set => SetProperty(ref _dualKeyVerified, value);
        }

        public string VerificationWarning
        {
            get => _verificationWarning;
            set => SetProperty(ref _verificationWarning, value);
        }

        public bool WebsiteCompromised
        {
            get => _websiteCompromised;
            set => SetProperty(ref _websiteCompromised, value);
        }

        public string EmergencyDownloadUrl
        {
            get => _emergencyDownloadUrl;
            set => SetProperty(ref _emergencyDownloadUrl, value);
        }

        public bool DaemonSourceOfTruth
        {
            get => _daemonSourceOfTruth;
            set => SetProperty(ref _daemonSourceOfTruth, value);
        }

        public string UpdateDownloadUrl
        {
            get => _updateDownloadUrl;
            set => SetProperty(ref _updateDownloadUrl, value);
        }

        // ── Auto-update overlay properties ───────────────────────────────────
        public bool ShowUpdateToast
        {
            get => _showUpdateToast;
            set => SetProperty(ref _showUpdateToast, value);
        }

        public bool ShowUpdateOverlay
        {
            get => _showUpdateOverlay;
            set => SetProperty(ref _showUpdateOverlay, value);
        }

        public bool IsDownloading
        {
            get => _isDownloading;
            set => SetProperty(ref _isDownloading, value);
        }

        public double DownloadProgress
        {
            get => _downloadProgress;
            set => SetProperty(ref _downloadProgress, value);
        }

        public bool DownloadComplete
        {
            get => _downloadComplete;
            set => SetProperty(ref _downloadComplete, value);
        }

        public string DownloadedFilePath
        {
            get => _downloadedFilePath;
            set => SetProperty(ref _downloadedFilePath, value);
        }

        public string DownloadedFileName
        {
            get => _downloadedFileName;
            set => SetProperty(ref _downloadedFileName, value);
        }

        public string UpdatePlatformName
        {
            get => _updatePlatformName;
            set => SetProperty(ref _updatePlatformName, value);
        }

        public string UpdateErrorMessage
        {
            get => _updateErrorMessage;
            set => SetProperty(ref _updateErrorMessage, value);
        }

        public bool IsWalletSetupActive
        {
            get => _isWalletSetupActive;
            set
            {
                // IsAIButtonVisible depends on this flag, so it is re-announced only when the flag
                // really changes.
                if (SetProperty(ref _isWalletSetupActive, value))
                {
                    OnPropertyChanged(nameof(IsAIButtonVisible));
                }
            }
        }

        // AI Button Visibility - Hidden during wallet setup, visible based on Settings toggle
        public bool IsAIButtonVisible => IsAIEnabled && !IsWalletSetupActive;

        // AI enabled state from settings
        public bool IsAIEnabled => SettingsService.Instance.Settings.AIEnabled;
        
        // Refresh AI button visibility when settings change
        public void RefreshAIEnabledState()
        {
            // IsAIEnabled reads the settings on every get, so raising these two names is all
            // bindings need to pick up a changed toggle.
            OnPropertyChanged(nameof(IsAIEnabled));
            OnPropertyChanged(nameof(IsAIButtonVisible));
        }

        public bool IsFirstBoot
        {
            get => _isFirstBoot;
            set => SetProperty(ref _isFirstBoot, value);
        }

        public bool IsWalletLocked
        {
            get => _isWalletLocked;
            // Starts true. Within this class, CheckFirstBoot, LockWallet, UnlockWallet and
            // ShowWalletSetup move it.
            set => SetProperty(ref _isWalletLocked, value);
        }

        public string UnlockPassword
        {
            get => _unlockPassword;
            set => SetProperty(ref _unlockPassword, value);
        }
        
        public string? UnlockError
        {
            get => _unlockError;
            set => SetProperty(ref _unlockError, value);
        }

        // Drives the unlock-screen handoff. IsUnlocking is set while an unlock
        // attempt runs; UnlockSucceeded holds the success flash until the
        // wallet finishes opening.
        private bool _isUnlocking;
        /// <summary>
        /// Also serves as the re-entry guard in UnlockWallet, so a second submit while an attempt
        /// runs does nothing.
        /// </summary>
        public bool IsUnlocking
        {
            get => _isUnlocking;
            set => SetProperty(ref _isUnlocking, value);
        }

        private bool _unlockSucceeded;
        /// <summary>
        /// Held true through the 1150 ms flash delay. It is cleared at the start of the next unlock
        /// attempt, not when the wallet opens.
        /// </summary>
        public bool UnlockSucceeded
        {
            get => _unlockSucceeded;
            set => SetProperty(ref _unlockSucceeded, value);
        }

        /// <summary>
        /// Written with eight decimals in invariant culture. WarmPriceAsync parses this text back
        /// to recompute the USD line, so the format has to stay parseable that way.
        /// </summary>
        public string TotalBalance
        {
            get => _totalBalance;
            set => SetProperty(ref _totalBalance, value);
        }

        public string UsdValue
        {
            get => _usdValue;
            set => SetProperty(ref _usdValue, value);
        }

        public string ConnectionStatus
        {
            get => _connectionStatus;
            set => SetProperty(ref _connectionStatus, value);
        }

        public IBrush ConnectionStatusColor
        {
            get => _connectionStatusColor;
            set => SetProperty(ref _connectionStatusColor, value);
        }

        public long BlockHeight
        {
            get => _blockHeight;
            set => SetProperty(ref _blockHeight, value);
        }

        /// <summary>
        /// Replaced in the constructor with the localized connecting text.
        /// </summary>
        private string _syncStatus = "Synchronizing |";
        public string SyncStatus
        {
            get => _syncStatus;
            set => SetProperty(ref _syncStatus, value);
        }

        public bool IsNetworkConnected
        {
            get => _isNetworkConnected;
            set => SetProperty(ref _isNetworkConnected, value);
        }

        private string _blockCount = "(0 blocks)";
        /// <summary>
        /// Reads like "(12,345 blocks)": the height formatted with N0 and the localized word for
        /// blocks in lower case.
        /// </summary>
        public string BlockCount
        {
            get => _blockCount;
            set => SetProperty(ref _blockCount, value);
        }
        
        public Control? CurrentPage
        {
            get => _currentPage;
            set => SetProperty(ref _currentPage, value);
        }

        // Fires when the active wallet changes, so a mobile shell can run its
        // own wallet-switch theatre instead of flipping cold.
        public event Action? ActiveWalletChangedFx;
        // Mobile hosts (MobileShellView) subscribe here to drive their own tab bar.
        public event Action<string>? MobileNavigationRequested;
        /// <summary>
        /// The real identity values. The public getters return the scramble overrides instead while
        /// the wallet effect runs.
        /// </summary>
        private string _activeWalletName = "Loading...";
        private string _activeWalletAddress = "SX...";
        
        public string ActiveWalletName
        {
            // Falls back to the stored name once DigitizeActiveWalletAsync clears its override.
            get => _walletFxName ?? _activeWalletName;
            set => SetProperty(ref _activeWalletName, value);
        }
        
        public string ActiveWalletAddress
        {
            get => _walletFxAddress ?? _activeWalletAddress;
            set => SetProperty(ref _activeWalletAddress, value);
        }

        // ---------------------------------------------------------------------
        // Address-keyed balance feed: the header balance follows the ACTIVE
        // address only.
        // ---------------------------------------------------------------------
        private readonly System.Collections.Generic.Dictionary<string, decimal> _addressBalances
            = new System.Collections.Generic.Dictionary<string, decimal>();
        /// <summary>
        /// Starting at MinValue makes the first selection pull wait nothing, because the throttle
        /// window lies far in the past.
        /// </summary>
        private System.DateTime _lastSelectionBalancePull = System.DateTime.MinValue;
        /// <summary>
        /// The latest address asked for by a selection. A delayed pull whose address no longer
        /// matches it gives up.
        /// </summary>
        private string _pendingSelectionAddress = "";
        /// <summary>
        /// Stops HookBalanceFeed from adding its handlers more than once, even though
        /// LoadActiveWalletAsync runs after every unlock and every setup.
        /// </summary>
        private bool _balanceFeedHooked;

        /// <summary>
        /// Handles WalletService's address-change event. The work is posted to the UI thread
        /// because it sets bound state, and the async lambda lets the scramble effect yield there
        /// between frames. Exceptions are caught inside the lambda because nothing awaits the
        /// posted delegate.
        /// </summary>
        private void OnActiveWalletAddressChanged(string address)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    // The header identity follows the SELECTED wallet; an
                    // unchanged address needs no refresh.
                    if (!string.IsNullOrEmpty(address)
                        && !string.Equals(address, _activeWalletAddress, System.StringComparison.Ordinal))
                    {
                        // The lookup yields null when the wallet list is null or holds no such
                        // address. In that case the previous name is kept.
                        var picked = WalletService.Instance.Wallets?.FirstOrDefault(w => w.Address == address);
                        // The field is written directly, and the three notifications are raised by
                        // hand once the name has been updated as well.
                        _activeWalletAddress = address;
                        // Never empty the name while the new wallet's name is
                        // momentarily unresolvable.
                        if (picked != null && !string.IsNullOrWhiteSpace(picked.Name))
                            _activeWalletName = picked.Name;
                        OnPropertyChanged(nameof(ActiveWalletName));
                        OnPropertyChanged(nameof(ActiveWalletAddress));
                        OnPropertyChanged(nameof(ActiveWalletAddressShort));
                        // Lets a host run its own wallet-switch animation.
                        ActiveWalletChangedFx?.Invoke();

                        // Awaited inside the posted lambda, so the UI thread stays free between
                        // effect frames.
                        await DigitizeActiveWalletAsync();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[WALLET-FX] " + ex.Message);
                }
            });
        }

        /// <summary>
        /// "Stamp" the active-wallet identity in: name + address scramble
        /// through a glyph set, settling left → right as the new wallet is
        /// selected. Purely cosmetic; always restores the real values at the end.
        /// </summary>
        private async Task DigitizeActiveWalletAsync()
        {
            if (_walletFxRunning) return;   // picks coalesce into one pass
            _walletFxRunning = true;
            try
            {
                // The identity is captured at the start. Picks made during this pass update the
                // fields but are not scrambled, and the final notifications in the finally block
                // then show whatever is current.
                var name = _activeWalletName ?? "";
                var addr = _activeWalletAddress ?? "";
                // Frames 0 through 16 give 17 updates, so at 22 ms each the effect lasts at least
                // about 374 ms.
                const int frames = 16;
                for (int f = 0; f <= frames; f++)
                {
                    double p = (double)f / frames;   // 0 = fully scrambled, 1 = settled
                    _walletFxName    = ScrambleFx(name, p);
                    _walletFxAddress = ScrambleFx(addr, p);
                    OnPropertyChanged(nameof(ActiveWalletName));
                    OnPropertyChanged(nameof(ActiveWalletAddress));
                    OnPropertyChanged(nameof(ActiveWalletAddressShort));
                    await Task.Delay(22);
                }
            }
            finally
            {
                // Clearing the overrides and re-raising in the finally block makes the real values
                // show again even if a handler throws part-way through the effect.
                _walletFxName = null;
                _walletFxAddress = null;
                OnPropertyChanged(nameof(ActiveWalletName));
                OnPropertyChanged(nameof(ActiveWalletAddress));
                OnPropertyChanged(nameof(ActiveWalletAddressShort));
                _walletFxRunning = false;
            }
        }

        // Glyph set: half-width katakana + hex
        private const string _walletFxGlyphs = "ﾊﾐﾋｰｳｼﾅﾓﾆｻﾜﾂｵﾘｱﾎﾃﾏｹﾒｴｶｷﾑﾕﾗｾﾈｽﾀﾇ0123456789ABCDEF";
        /// <summary>
        /// Static and shared. It is used only from ScrambleFx, whose callers run on the UI thread
        /// through the posted effect.
        /// </summary>
        private static readonly System.Random _walletFxRng = new System.Random();

        private string? _walletFxName;
        private string? _walletFxAddress;
        private bool _walletFxRunning;

        /// <summary>
        /// Returns s with each character either settled or replaced by a random glyph, depending on
        /// its position and the progress. For a 10-character name at progress 0.5, positions 0–5
        /// have thresholds 0.0–0.5 and keep their characters, while positions 6–9 show random
        /// glyphs. Position 0 has threshold 0, so it is never scrambled. Whitespace is always kept
        /// so word breaks stay in place. Null or empty input comes back unchanged.
        /// </summary>
        private static string ScrambleFx(string s, double progress)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var chars = new char[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Character i settles at i / length, so the lock sweeps L → R.
                double charThreshold = (double)i / s.Length;
                chars[i] = (progress >= charThreshold || char.IsWhiteSpace(c))
                    ? c
                    : _walletFxGlyphs[_walletFxRng.Next(_walletFxGlyphs.Length)];
            }
            return new string(chars);
        }
        
        // Computed property for truncated address
        public string ActiveWalletAddressShort
        {
            // Reads the stored address rather than the scramble override. Addresses shorter than
            // 12 characters are returned unchanged. Longer ones keep the first 7 and last 5
            // characters, so a 34-character address shows as 7 + 3 + 5 = 15 characters.
            get
            {
                if (string.IsNullOrEmpty(_activeWalletAddress) || _activeWalletAddress.Length < 12)
                    return _activeWalletAddress;
                
                return _activeWalletAddress.Substring(0, 7) + "..." + _activeWalletAddress[^5..];
            }
        }

        private string _currentPageName = "";
        public string CurrentPageName
        {
            get => _currentPageName;
            set
            {
                // Every nav flag is derived from the name, so all of them are re-announced
                // together on a change. Names without a flag here, such as Swap, Chat,
                // GenerateSeed, Unlock or WalletSetup, leave every flag false.
                if (SetProperty(ref _currentPageName, value))
                {
                    // Notify individual page active states
                    OnPropertyChanged(nameof(IsDashboardActive));
                    OnPropertyChanged(nameof(IsSendActive));
                    OnPropertyChanged(nameof(IsReceiveActive));
                    OnPropertyChanged(nameof(IsStakeVaultActive));
                    OnPropertyChanged(nameof(IsHistoryActive));
                    OnPropertyChanged(nameof(IsAddressBookActive));
                    OnPropertyChanged(nameof(IsOffersActive));
                    OnPropertyChanged(nameof(IsSettingsActive));
                    OnPropertyChanged(nameof(IsMineActive));
                }
            }
        }
        
        // Individual page active state properties for NavButton IsActive binding
        public bool IsDashboardActive => CurrentPageName == "Dashboard";
        public bool IsSendActive => CurrentPageName == "Send";
        public bool IsReceiveActive => CurrentPageName == "Receive";
        public bool IsStakeVaultActive => CurrentPageName == "StakeVault";
        public bool IsHistoryActive => CurrentPageName == "History";
        public bool IsAddressBookActive => CurrentPageName == "AddressBook";
        public bool IsOffersActive => CurrentPageName == "Offers";
        public bool IsSettingsActive => CurrentPageName == "Settings";
        public bool IsMineActive => CurrentPageName == "Mine";

        // Lazy-loaded views - only created when first accessed
        private readonly Lazy<DashboardView> _dashboardView = new(() => new DashboardView());
        /// <summary>
        /// Both dashboard branches in NavigateTo therefore resolve to the single instance built by
        /// _dashboardView.
        /// </summary>
        private Lazy<DashboardView> _quantumBlueDashboardView => _dashboardView; // DashboardView applies the Quantum Blue theme itself
        /// <summary>
        /// Each page view is built on its first Value read. The same instance is returned on every
        /// later navigation, so a page keeps its controls between visits.
        /// </summary>
        private readonly Lazy<SendView> _sendView = new(() => new SendView());
        private readonly Lazy<ReceiveView> _receiveView = new(() => new ReceiveView());
        private readonly Lazy<MiningView> _miningView = new(() => new MiningView());
        private readonly Lazy<SwapView> _swapView = new(() => new SwapView());
        private readonly Lazy<OfferView> _offerView = new(() => new OfferView());
        private readonly Lazy<HistoryView> _historyView = new(() => new HistoryView());
        private readonly Lazy<RoundtableChatView> _chatView = new(() => new RoundtableChatView());
        private readonly Lazy<SettingsView> _settingsView = new(() => new SettingsView());
        private readonly Lazy<GenerateSeedView> _generateSeedView = new(() => new GenerateSeedView());
        private readonly Lazy<AddressBookView> _addressBookView = new(() => new AddressBookView());
        
        // Theme State
        private bool _isQuantumBlueEnabled = true; // Default BLUE Website theme
        /// <summary>
        /// Starts true and is overwritten in the constructor from ThemeService. OnThemeChanged
        /// keeps it in step afterwards.
        /// </summary>
        public bool IsQuantumBlueEnabled
        {
            get => _isQuantumBlueEnabled;
            set => SetProperty(ref _isQuantumBlueEnabled, value);
        }

        private bool _isCrimsonDominionEnabled = false; // Quantum Crimson
        public bool IsCrimsonDominionEnabled
        {
            get => _isCrimsonDominionEnabled;
            set => SetProperty(ref _isCrimsonDominionEnabled, value);
        }

        /// <summary>
        /// Read from SettingsService rather than ThemeService, both at construction and in
        /// OnThemeChanged.
        /// </summary>
        private bool _isQuantumParticleEnabled = false; // Quantum Gold particles
        public bool IsQuantumParticleEnabled
        {
            get => _isQuantumParticleEnabled;
            set => SetProperty(ref _isQuantumParticleEnabled, value);
        }

        private bool _isGlassmorphismEnabled = false; // Focused Glassmorphism
        public bool IsGlassmorphismEnabled
        {
            get => _isGlassmorphismEnabled;
            set => SetProperty(ref _isGlassmorphismEnabled, value);
        }

        // Language Service
        private readonly LanguageService _languageService = LanguageService.Instance;

        // Localized UI strings - these update when language changes
        public string LocalizedDashboard => _languageService.Get("dashboard");
        public string LocalizedSend => _languageService.Get("send");
        public string LocalizedReceive => _languageService.Get("receive");
        public string LocalizedSynergyVault => _languageService.Get("synergy_vault");
        public string LocalizedHistory => _languageService.Get("history");
        public string LocalizedAddressBook => _languageService.Get("address_book");
        public string LocalizedP2PSwap => _languageService.Get("p2p_swap");
        public string LocalizedSettings => _languageService.Get("settings");
        public string LocalizedMine => _languageService.Get("mine");
        public string LocalizedActiveWallet => _languageService.Get("active_wallet");
        public string LocalizedNetworkStatus => _languageService.Get("network_status");
        public string LocalizedDashboardLinked => _languageService.Get("connected_transactions_ready");
        public string LocalizedLockWallet => _languageService.Get("lock");
        public string LocalizedUnlockWallet => _languageService.Get("lock_unlock_wallet");
        public string LocalizedEnterPassword => _languageService.Get("lock_enter_password");
        public string LocalizedUnlockWalletTitle => _languageService.Get("unlock_wallet_title");
        public string LocalizedUnlockWalletDesc => _languageService.Get("unlock_wallet_desc");
        public string LocalizedUnlockButton => _languageService.Get("unlock_button");
        public string LocalizedPassword => _languageService.Get("password");
        
        // Refresh all localized strings when language changes
        private void RefreshLocalizedStrings()
        {
            // Each Localized and T_ property asks the language service on every get, so raising
            // its name makes bindings re-read it in the new language. A property added above needs
            // a matching line here, or it keeps its old text until it is read for some other
            // reason.
            OnPropertyChanged(nameof(LocalizedDashboard));
            OnPropertyChanged(nameof(LocalizedSend));
            OnPropertyChanged(nameof(LocalizedReceive));
            OnPropertyChanged(nameof(LocalizedSynergyVault));
            OnPropertyChanged(nameof(LocalizedHistory));
            OnPropertyChanged(nameof(LocalizedAddressBook));
            OnPropertyChanged(nameof(LocalizedP2PSwap));
            OnPropertyChanged(nameof(LocalizedSettings));
            OnPropertyChanged(nameof(LocalizedMine));
            OnPropertyChanged(nameof(LocalizedActiveWallet));
            OnPropertyChanged(nameof(LocalizedNetworkStatus));
            OnPropertyChanged(nameof(LocalizedDashboardLinked));
            OnPropertyChanged(nameof(LocalizedLockWallet));
            OnPropertyChanged(nameof(LocalizedUnlockWallet));
            OnPropertyChanged(nameof(LocalizedEnterPassword));
            OnPropertyChanged(nameof(LocalizedUnlockWalletTitle));
            OnPropertyChanged(nameof(LocalizedUnlockWalletDesc));
            OnPropertyChanged(nameof(LocalizedUnlockButton));
            OnPropertyChanged(nameof(LocalizedPassword));
            // Wallet modal localized properties
            OnPropertyChanged(nameof(T_CreateNewWallet));
            OnPropertyChanged(nameof(T_CreateWalletWarningTitle));
            OnPropertyChanged(nameof(T_CreateWalletWarningMessage));
            OnPropertyChanged(nameof(T_CreateWalletWarningProceed));
            OnPropertyChanged(nameof(T_CreateWalletWarningCancel));
        }

        /// <summary>
        /// Takes the page name as its command parameter and passes it straight to NavigateTo.
        /// </summary>
        public ICommand NavigateCommand { get; }
        public ICommand LockWalletCommand { get; }
        public ICommand UnlockWalletCommand { get; }
        public ICommand CreateNewWalletCommand { get; }
        public ICommand ConfirmCreateWalletCommand { get; }
        public ICommand CancelCreateWalletCommand { get; }

        // Update & Security Commands
        public ICommand OpenEmergencyDownloadCommand { get; }

        // Auto-update overlay commands
        public ICommand OpenUpdateOverlayCommand { get; }
        public ICommand DismissUpdateToastCommand { get; }
        public ICommand DismissUpdateOverlayCommand { get; }
        public ICommand DownloadUpdateCommand { get; }

        // Localized Strings for WalletSetup modal and general use
        public string T_CreateNewWallet => _lang.Get("create_new_wallet");
        public string T_CreateWalletWarningTitle => _lang.Get("create_wallet_warning_title");
        public string T_CreateWalletWarningMessage => _lang.Get("create_wallet_warning_message");
        public string T_CreateWalletWarningProceed => _lang.Get("create_wallet_warning_proceed");
        public string T_CreateWalletWarningCancel => _lang.Get("create_wallet_warning_cancel");

        // Language service instance for localization in bindings
        private readonly LanguageService _lang = LanguageService.Instance;

        public MainWindowViewModel()
        {
            // Initialize with localized connecting text
            _syncStatus = _lang.Get("connecting");
            NavigateCommand = new SimpleRelayCommand<string>(NavigateTo);
            // Uses the overload that shows the session-locked message on the unlock screen.
            LockWalletCommand = new SimpleRelayCommand<object>((_) => LockWallet());
            UnlockWalletCommand = new SimpleRelayCommand<object>((_) => UnlockWallet());
            
            // Wallet creation modal commands
            CreateNewWalletCommand = new SimpleRelayCommand<object>((_) => 
            {
                ShowCreateWalletWarning = true;
            });
            ConfirmCreateWalletCommand = new SimpleRelayCommand<object>((_) => 
            {
                ShowCreateWalletWarning = false;
                // Fire-and-forget: the erase runs first, and the setup page follows once it
                // finishes, whether or not the erase succeeded.
                _ = EraseWalletsAndShowSetupAsync();
            });
            CancelCreateWalletCommand = new SimpleRelayCommand<object>((_) =>
            {
                ShowCreateWalletWarning = false;
            });

            // Update & Security commands
            OpenEmergencyDownloadCommand = new SimpleRelayCommand<object>((_) =>
            {
                OpenEmergencyDownload();
            });

            // Auto-update overlay commands
            OpenUpdateOverlayCommand   = new SimpleRelayCommand<object>((_) => OpenUpdateOverlay());
            DismissUpdateToastCommand  = new SimpleRelayCommand<object>((_) => ShowUpdateToast = false);
            DismissUpdateOverlayCommand = new SimpleRelayCommand<object>((_) => CloseUpdateOverlay());
            // The task is discarded. DownloadUpdateAsync catches its own errors and refuses a
            // second start while one is running.
            DownloadUpdateCommand      = new SimpleRelayCommand<object>((_) => { _ = DownloadUpdateAsync(); });

            // Subscribe to language changes to update all LocalizedXXX properties
            _languageService.OnLanguageChanged += (culture) =>
            {
                // Use explicit Post with method group (no lambda closure)
                Avalonia.Threading.Dispatcher.UIThread.Post(RefreshLocalizedStrings);
            };
            
            // Subscribe to "Create New Wallet" request from Settings
            SettingsViewModel.OnCreateNewWalletRequested += () =>
            {
                // Goes straight to the setup view, so IsFirstBoot becomes true and other pages are
                // refused until setup completes. Unlike ConfirmCreateWalletCommand, this path
                // erases nothing first.
                ShowWalletSetup();
            };
            
            // Subscribe to AI Enabled state changes to update Dashboard button visibility
            SettingsViewModel.OnAIEnabledChanged += OnAIEnabledChanged;
            
            // Subscribe to wallet selection changes to update synced data values
            ReceiveViewModel.OnWalletSelected += OnWalletSelectionChanged;

            // Dashboard micro-action cards (Latest Transactions / quick actions)
            DashboardViewModel.OnNavigateToHistory += () => NavigateTo("History");
            DashboardViewModel.OnNavigateToSend    += () => NavigateTo("Send");
            DashboardViewModel.OnNavigateToReceive += () => NavigateTo("Receive");
            DashboardViewModel.OnNavigateToStakeVault += () => NavigateTo("StakeVault");
            // AddressBook "send to this address" jump
            AddressBookViewModel.OnNavigateToSend  += () => NavigateTo("Send");
            // Post-genesis recovery: open Settings, then request the mnemonic
            // export. 400ms lets the Settings page mount and subscribe before
            // the request fires.
            ReceiveViewModel.OnViewNewWalletRecoveryRequested += () =>
            {
                try
                {
                    NavigateTo("Settings");
                    // The ContinueWith continuation runs on a pool thread, so the export request
                    // is posted back to the UI thread.
                    _ = Task.Delay(400).ContinueWith(_ =>
                        Avalonia.Threading.Dispatcher.UIThread.Post(
                            SettingsViewModel.RequestExportMnemonicExternal));
                }
                catch (Exception ex)
                {
                    MelleVo.Core.Services.LogService.Instance.LogError(
                        "NAV", "Post-genesis recovery nav failed", ex);
                }
            };
            
            // Initialize Idle Timer Service (monitors for mouse/keyboard activity via MainWindow events)
            IdleTimerService.Instance.Initialize();
            // Idle locks go through OnIdleLockTriggered, which ignores the trigger while already
            // locked or during first boot.
            IdleTimerService.Instance.OnIdleLockTriggered += OnIdleLockTriggered;

            WalletService.Instance.OnAddressChanged += OnActiveWalletAddressChanged;
            
            // Subscribe to theme changes from SettingsView
            ThemeService.OnThemeChanged += OnThemeChanged;
            
            // Initialize theme states from service
            IsQuantumBlueEnabled = ThemeService.Instance.IsQuantumBlueEnabled;
            // The flags are read before CheckFirstBoot and before any navigation, so the first
            // dashboard choice already sees the saved theme.
            IsCrimsonDominionEnabled = ThemeService.Instance.IsCrimsonDominionEnabled;
            IsGlassmorphismEnabled = ThemeService.Instance.IsGlassmorphismEnabled;
            IsQuantumParticleEnabled = SettingsService.Instance.QuantumParticleMode;
            
            // Start Ember Daemon status polling via HTTP
            StartDaemonStatusPoller();
            
            // Load saved language preference
            LoadSavedLanguage();
            
            // Check if this is first boot (no wallet exists) - show wallet setup
            CheckFirstBoot();

            // Surface an available app update. Desktop only — mobile updates
            // ride the App Store / Play Store.
            if (!MelleVo.Core.Helpers.IxlazaPlatform.IsMobile)
            {
                // Not awaited. Both checks inside it catch their own failures and only log them.
                _ = CheckForUpdatesAsync();
            }
        }
        
        /// <summary>
        /// Check for app updates from the version check service and the local signed manifest.
        /// Dual-Key Verification: both sources must agree, daemon is source of truth.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            // 1. Check website update (Ember + Daemon dual-key verification)
            try
            {
                var result = await VersionCheckService.Instance.CheckForUpdatesAsync(false);

                // Posted to the UI thread. A compromised-site verdict takes precedence over a
                // general threat, and either one skips the update fields entirely, so
                // UpdateAvailable stays as it was.
                Dispatcher.UIThread.Post(() =>
                {
                    if (result.WebsiteCompromised)
                    {
                        SecurityThreatDetected = true;
                        DualKeyVerified = false;
                        WebsiteCompromised = true;
                        EmergencyDownloadUrl = result.EmergencyDownloadUrl ?? "";
                        Console.WriteLine($"[UPDATE] 🚨🚨🚨 WEBSITE COMPROMISED! Daemon network has flagged coinsite.example!");
                        Console.WriteLine($"[UPDATE] Emergency download URL: {EmergencyDownloadUrl}");
                    }
                    else if (result.SecurityThreatDetected)
                    {
                        SecurityThreatDetected = true;
                        DualKeyVerified = false;
                        Console.WriteLine($"[UPDATE] 🚨🚨🚨 SECURITY THREAT DETECTED!");
                    }
                    else
                    {
                        DualKeyVerified = result.DualKeyVerified;
                        DaemonSourceOfTruth = result.DaemonSourceOfTruth;
                        VerificationWarning = result.VerificationWarning ?? "";
                        if (!result.DualKeyVerified && !string.IsNullOrEmpty(result.VerificationWarning))
                        {
                            Console.WriteLine($"[UPDATE] ⚠️ Verification warning: {result.VerificationWarning}");
                        }
                        if (result.DaemonSourceOfTruth)
                        {
                            Console.WriteLine($"[UPDATE] 🛡️ Using daemon as source of truth for version info");
                        }
                        // A newer version is surfaced only when the check also reports success.
                        if (result.Success && result.WalletUpdateAvailable)
                        {
                            UpdateAvailable = true;
                            UpdateVersion = result.LatestWalletVersion ?? "";
                            UpdateChangelog = result.WalletChangelog ?? "";
                            UpdateMandatory = result.WalletUpdateMandatory;
                            UpdateDownloadUrl = result.WalletDownloadUrl ?? "";
                            Console.WriteLine($"[UPDATE] 🆕 New version available: {UpdateVersion} (Daemon Source: {DaemonSourceOfTruth})");
                            if (UpdateMandatory)
                            {
                                Console.WriteLine($"[UPDATE] ⚠️ This update is MANDATORY - current version is below minimum required");
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UPDATE] Version check failed: {ex.Message}");
            }

            // 2. Check offline signed manifest via UpdateService (separate from live check above)
            try
            {
                // Its results are posted after the live check's, so when both report a version,
                // this one's version, changelog and mandatory flag replace the earlier values.
                var updateResult = await UpdateService.Instance.CheckForUpdatesAsync();

                // Unlike the live check, this path leaves UpdateAvailable alone and raises only
                // the toast.
                if (updateResult.UpdateAvailable && updateResult.LatestVersion != null)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        UpdateVersion = updateResult.LatestVersion.Version;
                        UpdateChangelog = updateResult.LatestVersion.Changelog;
                        UpdateMandatory = updateResult.LatestVersion.Forced;
                        UpdatePlatformName = UpdateService.GetPlatformName();
                        // Surface the teaser toast — user chooses whether to dig in
                        ShowUpdateToast = true;
                        Console.WriteLine($"[UPDATE] Manifest update: {updateResult.LatestVersion.Version} for {UpdatePlatformName}");
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UPDATE] Update check (UpdateService) failed: {ex.Message}");
            }
        }

        // ── Auto-update overlay methods ───────────────────────────────────────

        private void OpenEmergencyDownload()
        {
            if (string.IsNullOrEmpty(EmergencyDownloadUrl))
            {
                Console.WriteLine("[UPDATE] No emergency download URL available");
                return;
            }
            try
            {
                Console.WriteLine($"[UPDATE] 🛡️ Opening emergency download URL: {EmergencyDownloadUrl}");
                // Windows opens the URL through shell execute. Linux and macOS hand it to xdg-open
                // and open respectively. On any other OS nothing is started and nothing is logged.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Process.Start(new ProcessStartInfo(EmergencyDownloadUrl) { UseShellExecute = true });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    Process.Start("xdg-open", EmergencyDownloadUrl);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start("open", EmergencyDownloadUrl);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UPDATE] Failed to open emergency download URL: {ex.Message}");
            }
        }

        /// <summary>Open the overlay from either entry point (toast arrow or sidebar badge).</summary>
        private void OpenUpdateOverlay()
        {
            // Resets every download field, so a reopened overlay does not show a previous run's
            // progress, file or error.
            ShowUpdateToast     = false;
            UpdatePlatformName  = UpdateService.GetPlatformName();
            IsDownloading       = false;
            DownloadProgress    = 0;
            DownloadComplete    = false;
            DownloadedFilePath  = "";
            DownloadedFileName  = "";
            UpdateErrorMessage  = "";
            ShowUpdateOverlay   = true;
            Console.WriteLine("[UPDATE] Overlay opened — platform: " + UpdatePlatformName);
        }

        private void CloseUpdateOverlay()
        {
            // Clears the same fields. A download task that is still running keeps going, and its
            // posted result sets the download fields again when it arrives.
            ShowUpdateOverlay  = false;
            IsDownloading      = false;
            DownloadProgress   = 0;
            DownloadComplete   = false;
            DownloadedFilePath = "";
            DownloadedFileName = "";
            UpdateErrorMessage = "";
        }

        private async Task DownloadUpdateAsync()
        {
            // Re-entry guard: a second command while a download runs returns at once. The flag is
            // cleared only inside posted callbacks, so the guard holds until the result reaches
            // the UI thread.
            if (IsDownloading) return;
            IsDownloading     = true;
            DownloadProgress  = 0;
            DownloadComplete  = false;
            UpdateErrorMessage = "";
            // Derived from UpdateVersion as filled by the update checks, and set before the
            // download begins.
            DownloadedFileName = UpdateService.GetDownloadFilename(UpdateVersion);
            Console.WriteLine($"[UPDATE] Starting download of v{UpdateVersion} for {UpdatePlatformName}");
            try
            {
                var path = await UpdateService.Instance.DownloadToDownloadsAsync(
                    UpdateVersion,
                    progress =>
                    {
                        // The callback may report from a background thread, so each value is
                        // posted to the UI thread.
                        Dispatcher.UIThread.Post(() => DownloadProgress = progress);
                    });

                Dispatcher.UIThread.Post(() =>
                {
                    IsDownloading = false;
                    // A null path counts as a failure and gets a generic message; an exception
                    // instead shows its own message.
                    if (path != null)
                    {
                        DownloadedFilePath = path;
                        DownloadComplete   = true;
                        Console.WriteLine($"[UPDATE] ✅ Download complete: {path}");
                    }
                    else
                    {
                        UpdateErrorMessage = "Download failed — check your connection and try again.";
                        Console.WriteLine("[UPDATE] ❌ Download returned null");
                    }
                });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    IsDownloading      = false;
                    UpdateErrorMessage = "Download failed: " + ex.Message;
                    Console.WriteLine($"[UPDATE] ❌ Download exception: {ex.Message}");
                });
            }
        }
        
        private void OnAIEnabledChanged(bool enabled)
        {
            // IsAIEnabled reads the setting live, so only notifications are needed. The enabled
            // argument is used for logging alone.
            OnPropertyChanged(nameof(IsAIEnabled));
            OnPropertyChanged(nameof(IsAIButtonVisible));
            Console.WriteLine($"[UI] AI Button visibility updated: {(enabled ? "visible" : "hidden")}");
        }
        
        private void OnThemeChanged()
        {
            // The four flags are re-read from the services inside a posted action rather than
            // taken from the event.
            Dispatcher.UIThread.Post(() =>
            {
                IsQuantumBlueEnabled = ThemeService.Instance.IsQuantumBlueEnabled;
                IsCrimsonDominionEnabled = ThemeService.Instance.IsCrimsonDominionEnabled;
                IsGlassmorphismEnabled = ThemeService.Instance.IsGlassmorphismEnabled;
                IsQuantumParticleEnabled = SettingsService.Instance.QuantumParticleMode;
            });
        }

        private void OnIdleLockTriggered()
        {
            Console.WriteLine("[IDLE] Lock triggered from idle timeout");
            // The check runs at dispatch time on the UI thread, so a lock or setup that began
            // after the trigger turns this into a no-op.
            Dispatcher.UIThread.Post(() =>
            {
                if (!IsWalletLocked && !IsFirstBoot)
                {
                    LockWallet();
                }
            });
        }

        public void LockWallet()
        {
            LockWallet(_languageService.Get("unlock_err_session_locked"));
        }

        public void Logout()
        {
            // Same lock path, but with no message, so the unlock screen starts without an error
            // line.
            LockWallet(null);
        }

        private void LockWallet(string? lockMessage)
        {
            // When already locked nothing changes, including the message already shown.
            if (IsWalletLocked)
                return;

            Console.WriteLine("[LOCK] Locking wallet");
            WalletService.Instance.ClearCachedKeys();   // drop plaintext keys from memory while locked
            IsWalletLocked = true;
            UnlockPassword = "";
            UnlockError = lockMessage;

            // Mark the idle timer as locked
            IdleTimerService.Instance.SetLocked(true);

            // With the page name Unlock and CurrentPage null, no page view is shown and every nav
            // flag turns false.
            CurrentPageName = "Unlock";
            CurrentPage = null;

            Console.WriteLine("[LOCK] Wallet locked - showing unlock screen");
        }

        public void ResetIdleTimer()
        {
            // Idle activity only counts while unlocked and past setup. Input on the unlock or
            // setup screens does not restart the countdown.
            if (!IsWalletLocked && !IsFirstBoot)
            {
                IdleTimerService.Instance.ResetIdleTimer();
            }
        }

        /// <summary>
        /// async void because it runs from a command. Every exception is caught below, so none
        /// reaches the dispatcher. The flow validates input, reloads wallets, picks the selected
        /// index, tries that wallet and then every other wallet with the same password, and on
        /// success flashes, unlocks and opens the dashboard.
        /// </summary>
        private async void UnlockWallet()
        {
            if (IsUnlocking)
                return;

            if (string.IsNullOrEmpty(UnlockPassword))
            {
                UnlockError = _languageService.Get("unlock_err_enter_password");
                return;
            }

            IsUnlocking = true;
            UnlockSucceeded = false;
            UnlockError = null;
            Console.WriteLine("[UNLOCK] Attempting to unlock wallet...");

            try
            {
                // Loads wallets from storage before the selection is read, as
                // LoadActiveWalletAsync also does.
                await WalletService.Instance.InitializeAsync(null);
                string? selectedAddress = WalletService.Instance.GetSelectedAddress();

                // If no wallet is selected, default to first wallet
                if (string.IsNullOrEmpty(selectedAddress) && WalletService.Instance.Wallets.Count > 0)
                {
                    selectedAddress = WalletService.Instance.Wallets[0].Address;
                }

                // Truly no wallet exists - redirect to wallet setup
                if (string.IsNullOrEmpty(selectedAddress))
                {
                    Console.WriteLine("[UNLOCK] No wallet found - redirecting to wallet setup");
                    ShowWalletSetup();
                    return;
                }

                // Find wallet index for selected address
                int walletIndex = WalletService.Instance.Wallets.ToList().FindIndex(w => w.Address == selectedAddress);

                // If selected address not found, use first wallet
                if (walletIndex < 0)
                {
                    walletIndex = 0;
                }

                // Try the selected wallet first, then the others with the same password
                bool anyUnlocked = false;
                // Copied to a local so the background attempts use the password as it was when the
                // attempt began.
                var password = UnlockPassword;
                // Run on the thread pool so the unlock work stays off the UI thread. The third
                // argument is false in every attempt here.
                bool unlocked = await Task.Run(() => WalletService.Instance.UnlockWalletAsync(walletIndex, password, false));

                if (!unlocked)
                {
                    Console.WriteLine($"[UNLOCK] Selected wallet {walletIndex} failed, trying others...");
                    // With three wallets and selected index 1, the order is 1, then 0, then 2. It
                    // stops at the first success and makes that wallet the selection.
                    for (int i = 0; i < WalletService.Instance.Wallets.Count; i++)
                    {
                        if (i != walletIndex)
                        {
                            int idx = i;
                            unlocked = await Task.Run(() => WalletService.Instance.UnlockWalletAsync(idx, password, false));
                            if (unlocked)
                            {
                                Console.WriteLine($"[UNLOCK] Wallet {i} unlocked successfully!");
                                anyUnlocked = true;
                                // Update selection to the successfully unlocked wallet
                                WalletService.Instance.SetSelectedAddress(WalletService.Instance.Wallets[idx].Address);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    anyUnlocked = true;
                }
                
                if (!anyUnlocked)
                {
                    // Called once per submitted password, however many wallets were tried.
                    WalletService.Instance.RecordFailedPasswordAttempt();
                }
                
                if (unlocked)
                {
                    Console.WriteLine($"[UNLOCK] Wallet unlocked successfully!");

                    UnlockSucceeded = true;
                    await Task.Delay(1150);  // let the success flash land before the wallet opens

                    IsWalletLocked = false;
                    UnlockPassword = "";
                    IdleTimerService.Instance.SetLocked(false);

                    // Reload idle timer settings in case user changed settings while locked
                    IdleTimerService.Instance.LoadSettings();

                    // Reload active wallet after unlock
                    await LoadActiveWalletAsync();

                    // Navigation follows the wallet load, so the header identity and the balance
                    // hook are in place first.
                    NavigateTo("Dashboard");
                }
                else
                {
                    // With attempts left, the count is passed as the format argument of the
                    // incorrect-password message. At zero or fewer, the too-many message is shown
                    // instead.
                    int remainingTries = WalletService.Instance.GetRemainingPasswordAttempts();
                    if (remainingTries <= 0)
                    {
                        UnlockError = _languageService.Get("unlock_err_too_many");
                    }
                    else
                    {
                        UnlockError = _languageService.Get("unlock_err_incorrect_attempts", remainingTries);
                    }
                    Console.WriteLine($"[UNLOCK] Failed - wrong password");
                }
            }
            catch (Exception ex)
            {
                UnlockError = _languageService.Get("unlock_err_failed", ex.Message);
                Console.WriteLine($"[UNLOCK] Error: {ex.Message}");
            }
            finally
            {
                // Cleared on every exit path, including the no-wallet redirect and exceptions, so
                // the next attempt is accepted.
                IsUnlocking = false;
            }
        }

        /// <summary>
        /// Starts or parks the spinner timer. It is called from timer callbacks as well as the UI
        /// thread, and ObjectDisposedException is ignored so a call after disposal does nothing.
        /// </summary>
        private void SetSpinnerActive(bool active)
        {
            if (_isSynchronizing == active) return;

            _isSynchronizing = active;

            try
            {
                _spinnerTimer?.Change(
                    active ? TimeSpan.FromMilliseconds(200) : Timeout.InfiniteTimeSpan,
                    active ? TimeSpan.FromMilliseconds(200) : Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // Poll the Ember Daemon HTTP API for block height. The spinner goes
        // idle as soon as the daemon reports synced, but the timer keeps
        // running. Any LinkState change to Connected drops the spinner
        // immediately instead of waiting for the next poll.
        private void StartDaemonStatusPoller()
        {
            // A Connected link state stops the spinner right away instead of waiting up to one
            // poll interval.
            DaemonHttpService.Instance.OnLinkStateChanged += state =>
            {
                if (state == DaemonHttpService.LinkState.Connected)
                    Dispatcher.UIThread.Post(() => SetSpinnerActive(false));
            };

            // One-shot timer: the first tick comes after one second and there is no period. Each
            // tick re-arms the timer at its end, including on the early returns, so the next
            // countdown starts only after the current poll and its await have finished, and polls
            // never overlap.
            _statusTimer = new Timer(async _ =>
            {
                try
                {
                    // Locked wallet: no daemon polling — and no repeated failure log spam.
                    if (IdleTimerService.Instance.IsLocked)
                    {
                        // While locked, the tick only re-arms for the 5-second heartbeat and makes
                        // no daemon call, so polling resumes within about 5 seconds of unlocking.
                        RescheduleStatusPoller();
                        return;
                    }

                    var daemon = DaemonHttpService.Instance;
                    // Circuit open: the request is skipped, the spinner stops, and Offline is
                    // shown with the service's retry countdown. The countdown is captured before
                    // posting, so the label shows the value read at this tick.
                    if (daemon.IsCircuitOpen)
                    {
                        SetSpinnerActive(false);
                        int retryIn = daemon.RetryInSeconds;
                        Dispatcher.UIThread.Post(() =>
                        {
                            IsNetworkConnected = false;
                            SyncStatus = _lang.Get("cant_connect_retrying") + $" ({retryIn}s)";
                            ConnectionStatus = "Offline";
                            ConnectionStatusColor = Brushes.Orange;
                        });
                        RescheduleStatusPoller();
                        return;
                    }
                    var info = await daemon.GetInfoAsync();
                    if (info != null)
                    {
                        // Any successful reply resets the disconnect counter to zero.
                        _disconnectSeconds = 0;
                        bool isSynced = info.Synced;
                        // The spinner runs only while the daemon reports it is not yet synced.
                        SetSpinnerActive(!isSynced);
                        Dispatcher.UIThread.Post(() =>
                        {
                            BlockHeight = info.Height;
                            // N0 uses the current culture's group separator; for example, 1234567
                            // shows as "1,234,567" in English.
                            BlockCount  = $"({info.Height:N0} {_lang.Get("blocks").ToLowerInvariant()})";
                            IsNetworkConnected = true;
                            if (isSynced)
                            {
                                SyncStatus = _lang.Get("synchronized");
                                ConnectionStatus = "Connected";
                                ConnectionStatusColor = Brushes.LimeGreen;
                            }
                            else
                            {
                                SyncStatus = $"{_lang.Get("syncing")} ({info.Height:N0} {_lang.Get("blocks").ToLowerInvariant()})";
                                ConnectionStatus = "Syncing";
                                ConnectionStatusColor = Brushes.Yellow;
                            }
                        });
                    }
                    else
                    {
                        // Only flip the spinner to "offline" when we've been
                        // disconnected for DISCONNECT_WARNING_THRESHOLD seconds.
                        // A transient timeout just keeps the spinner up.
                        _disconnectSeconds += DEFAULT_POLL_SECONDS;
                        // Each failure adds 24 against a 120 threshold, so consecutive failures
                        // reach 24, 48, 72 and 96 while still showing Syncing. The fifth failure
                        // reaches 120 and is the first to show Retrying.
                        bool showWarning = _disconnectSeconds >= DISCONNECT_WARNING_THRESHOLD;
                        SetSpinnerActive(!showWarning);
                        Dispatcher.UIThread.Post(() =>
                        {
                            IsNetworkConnected = false;
                            if (showWarning)
                            {
                                SyncStatus = _lang.Get("cant_connect_retrying");
                                ConnectionStatus = "Retrying";
                                ConnectionStatusColor = Brushes.Orange;
                            }
                            else
                            {
                                // Before the threshold SyncStatus is left alone, so the
                                // still-running spinner keeps animating it.
                                ConnectionStatus = "Syncing";
                                ConnectionStatusColor = Brushes.Yellow;
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[STATUS] Error polling daemon: {ex.Message}");
                    // A thrown poll counts the same as an empty reply toward the threshold.
                    _disconnectSeconds += DEFAULT_POLL_SECONDS;
                    bool showWarning = _disconnectSeconds >= DISCONNECT_WARNING_THRESHOLD;
                    SetSpinnerActive(!showWarning);
                    Dispatcher.UIThread.Post(() =>
                    {
                        IsNetworkConnected = false;
                        if (showWarning)
                        {
                            SyncStatus = _lang.Get("cant_connect_retrying");
                            ConnectionStatus = "Retrying";
                            ConnectionStatusColor = Brushes.Orange;
                        }
                        else
                        {
                            ConnectionStatus = "Syncing";
                            ConnectionStatusColor = Brushes.Yellow;
                        }
                    });
                }

                // Reschedule with activity-aware cadence: 24s default,
                // 120s after AFK, 5s heartbeat while locked.
                RescheduleStatusPoller();
            }, null, TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);

            // Runs from construction. Its ticks do nothing while _isSynchronizing is false, and
            // SetSpinnerActive parks the timer entirely.
            _spinnerTimer = new Timer(_ =>
            {
                if (_isSynchronizing)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        _spinnerIndex = (_spinnerIndex + 1) % _spinnerFrames.Length;
                        // Replaces whatever status text the poller posted with the localized word
                        // plus the next glyph.
                        SyncStatus = _lang.Get("synchronizing") + " " + _spinnerFrames[_spinnerIndex];
                    });
                }
            }, null, TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(200));

            // RPC metrics logger — set IXLAZA_DEBUG_METRICS=1 to print the
            // metrics every 60s.
            if (Environment.GetEnvironmentVariable("IXLAZA_DEBUG_METRICS") == "1")
            {
                Console.WriteLine("[METRICS] Debug metrics enabled via IXLAZA_DEBUG_METRICS=1");
                StartRpcMetricsLogger();
            }
        }

        // Balance updates arrive via the shared balance monitor. The header
        // shows the cached balance of the active address only; increases
        // raise a notification and are recorded in the history.
        private void HookBalanceFeed()
        {
            if (_balanceFeedHooked) return;
            _balanceFeedHooked = true;

            // Every update is cached under its own address, but the header always shows the active
            // address's cached value, or 0 when none is cached yet. An update for another wallet
            // therefore repaints the header without changing it.
            BalanceMonitorService.OnBalanceUpdated += (address, balance) =>
            {
                try
                {
                    decimal activeBalance;
                    // Locked because RefreshSelectedBalanceThrottledAsync writes the same
                    // dictionary from its own continuation.
                    lock (_addressBalances)
                    {
                        _addressBalances[address] = balance;
                        var active = _activeWalletAddress;
                        activeBalance = !string.IsNullOrEmpty(active) && _addressBalances.TryGetValue(active, out var cached)
                            ? cached
                            : 0m;
                    }
                    UpdateDisplayedBalance(activeBalance);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[BALANCE-FEED] update failed: {ex.Message}");
                }
            };

            BalanceMonitorService.OnBalanceIncreased += (address, previous, now) =>
            {
                try
                {
                    // For example, previous 1.5 and now 2.25 give received 0.75, which the message
                    // shows as +0.75000000 with eight decimals.
                    decimal received = now - previous;
                    // Addresses longer than 10 characters become the first 6 characters, an
                    // ellipsis, then the last 4.
                    string shortAddress = address.Length <= 10
                        ? address
                        : address.Substring(0, 6) + "…" + address[^4..];
                    string message = $"+{received:N8} IXLAZA → {shortAddress}";

                    MelleVo.Core.Services.NotificationService.Instance.Success(_lang.Get("notif_received_title"), message);
                    MelleVo.Core.Helpers.PlatformNotifications.TryShow(_lang.Get("notif_received_title"), message);

                    // The history write runs on the thread pool and is not awaited. A failure is
                    // only logged, and the toast has already been shown by then.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Recorded as confirmed with no fee and no sender address, timestamped
                            // with the current UTC time.
                            await PersistentDataService.Instance.AddTransactionAsync(new Transaction
                            {
                                Type = TransactionType.Receive,
                                Amount = received,
                                Fee = 0m,
                                ToAddress = address,
                                Status = TransactionStatus.Confirmed,
                                Timestamp = DateTime.UtcNow,
                                CreatedAt = DateTime.UtcNow
                            });
                            Console.WriteLine($"[HISTORY] recorded incoming {received:N8} IXLAZA");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[HISTORY] could not record receipt: {ex.Message}");
                        }
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[BALANCE-FEED] receive toast failed: {ex.Message}");
                }
            };
        }

        private void RescheduleStatusPoller()
        {
            // Does nothing before the timer exists.
            if (_statusTimer == null) return;

            int seconds;
            // Lock takes precedence over AFK, so a locked, idle wallet re-arms every 5 seconds.
            if (IdleTimerService.Instance.IsLocked)
                seconds = LOCKED_HEARTBEAT_SECONDS;
            else if (IdleTimerService.Instance.IsAfk)
                seconds = AFK_POLL_SECONDS;
            else
                seconds = DEFAULT_POLL_SECONDS;

            // Sets the due time only. The period stays infinite, so exactly one tick follows.
            _statusTimer.Change(TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
        }

        private void StartRpcMetricsLogger()
        {
            // The first print comes after 60 seconds and then every 60. Errors are logged and the
            // timer keeps running.
            _metricsTimer = new Timer(_ =>
            {
                try
                {
                    RpcMetricsService.Instance.PrintMetrics();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[METRICS] Error: {ex.Message}");
                }
            }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        }

        // Side-effect responder to a wallet selection: updates the header
        // identity and pulls the selected wallet's balance.
        private void OnWalletSelectionChanged(string walletName, string walletAddress)
        {
            // These setters go through SetProperty. The short address has no setter, so it is
            // raised by hand.
            ActiveWalletName = walletName;
            ActiveWalletAddress = walletAddress;
            OnPropertyChanged(nameof(ActiveWalletAddressShort));

            // Throttled fresh pull so the selected wallet shows its
            // real balance within seconds of selection.
            _ = RefreshSelectedBalanceThrottledAsync(walletAddress);
        }

        /// <summary>
        /// Trailing pull on selection switch: waits out the 1.5s throttle
        /// window before ONE query, re-checking the address after the delay
        /// so no stale query ever fires.
        /// </summary>
        private async Task RefreshSelectedBalanceThrottledAsync(string address)
        {
            // Records the newest request before waiting, so older calls can see that they were
            // superseded.
            _pendingSelectionAddress = address;

            // If the last pull was at 10.0 s and the selection arrives at 10.4 s, the wait is 10.0
            // + 1.5 − 10.4 = 1.1 s. A selection after 11.5 s waits nothing.
            var wait = _lastSelectionBalancePull
                + TimeSpan.FromMilliseconds(1500) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait);

            // Newer selection arrived during the throttle window — drop.
            if (_pendingSelectionAddress != address) return;

            // Stamped before the request, so the next window is measured from when this query
            // started.
            _lastSelectionBalancePull = DateTime.UtcNow;
            try
            {
                // Only the first tuple element, the balance, is used.
                var balance = (await DaemonHttpService.Instance
                    .GetBalanceAsync(address)).Item1;
                lock (_addressBalances)
                {
                    _addressBalances[address] = balance;
                }
                // The fetched value is always cached, but the header updates only if this address
                // is still the active one once the request returns.
                if (string.Equals(address, _activeWalletAddress, StringComparison.Ordinal))
                    UpdateDisplayedBalance(balance);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BALANCE-FEED] selection refresh failed: {ex.Message}");
                LogService.Instance.LogError("BALANCE-FEED", "Selection balance refresh failed", ex);
            }
        }

        /// <summary>
        /// Sets the header balance and its USD value from the cached price,
        /// then refreshes the USD value with a freshly fetched price.
        /// </summary>
        private void UpdateDisplayedBalance(decimal balance)
        {
            // Uses the cached price for an immediate figure. A balance of 12.5 at price 0.04 gives
            // "12.50000000" and "≈ $0.50 USD". The balance text is invariant, while N2 follows the
            // current culture.
            decimal price = PriceService.Instance.CurrentPrice;
            var totalText = balance.ToString("F8", CultureInfo.InvariantCulture);
            var usdText = $"≈ ${balance * price:N2} USD";

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                TotalBalance = totalText;
                UsdValue = usdText;

                // Refresh the USD figure from a live price once it lands
                _ = WarmPriceAsync();
            });
        }

        /// <summary>
        /// Fetches the current price and recomputes the USD line from the
        /// displayed balance. Only one fetch runs at a time.
        /// </summary>
        private bool _priceWarming;
        /// <summary>
        /// _priceWarming drops calls made while a fetch is pending, so rapid balance updates cause
        /// at most one price request at a time. The balance is re-read from TotalBalance after the
        /// fetch, so the USD line matches whatever balance is displayed when the price arrives.
        /// </summary>
        private async Task WarmPriceAsync()
        {
            if (_priceWarming) return;
            _priceWarming = true;
            try
            {
                var price = await PriceService.Instance.GetPriceAsync();
                // Parsed with invariant culture to match the F8 text written by
                // UpdateDisplayedBalance. If parsing fails, the USD line keeps its earlier value.
                if (decimal.TryParse(TotalBalance, NumberStyles.Any, CultureInfo.InvariantCulture, out var balance))
                {
                    var usdText = $"≈ ${balance * price:N2} USD";
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => UsdValue = usdText);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BALANCE-FEED] price warm failed: {ex.Message}");
            }
            finally
            {
                _priceWarming = false;
            }
        }

        /// <summary>
        /// Load and apply the saved language preference on startup.
        /// </summary>
        private void LoadSavedLanguage()
        {
            try
            {
                var savedLanguage = SettingsService.Instance.Language;
                Console.WriteLine($"[STARTUP] Saved language from settings: {savedLanguage}");
                
                // "en" and empty values are skipped, leaving the language service as it was. Any
                // other code is applied through SetLanguage.
                if (!string.IsNullOrEmpty(savedLanguage) && savedLanguage != "en")
                {
                    Console.WriteLine($"[STARTUP] Applying saved language: {savedLanguage}");
                    _languageService.SetLanguage(savedLanguage);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[STARTUP] Failed to load saved language: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Check if wallet exists - first boot detection.
        /// If no wallet exists, navigate to wallet setup screen.
        /// </summary>
        private void CheckFirstBoot()
        {
            try
            {
                // Check if any wallet exists (HasAnyWallet checks both CurrentWalletFile and cache)
                bool hasWallet = WalletService.Instance.HasAnyWallet();
                Console.WriteLine($"[STARTUP] HasAnyWallet returned: {hasWallet}");
                
                if (!hasWallet)
                {
                    Console.WriteLine("[STARTUP] First boot detected - showing wallet setup");
                    _isFirstBoot = true;
                    IsFirstBoot = true;
                    // No password exists yet, so the lock screen is bypassed and setup is shown
                    // directly.
                    IsWalletLocked = false;
                    ShowWalletSetup();
                }
                else
                {
                    // Wallet exists - ALWAYS start on unlock screen for security
                    // This ensures the wallet is locked on app start
                    Console.WriteLine("[STARTUP] Existing wallet found - showing unlock screen");
                    _isFirstBoot = false;
                    IsFirstBoot = false;
                    IsWalletLocked = true;
                    // Clear sensitive data from UI
                    TotalBalance = "0.00000000";
                    UsdValue = "≈ $0.00 USD";
                    BlockHeight = 0;
                    CurrentPageName = "Unlock";
                    Console.WriteLine("[STARTUP] Waiting for user to unlock wallet");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[STARTUP] Error checking first boot: {ex.Message}");
                // On error, assume first boot to be safe
                _isFirstBoot = true;
                IsFirstBoot = true;
                IsWalletLocked = false;
                ShowWalletSetup();
            }
        }
        
        /// <summary>
        /// Erases ALL wallets and then shows the wallet setup screen.
        /// Called from ConfirmCreateWalletCommand so every "Create New Wallet"
        /// path starts from a clean slate.
        /// </summary>
        private async Task EraseWalletsAndShowSetupAsync()
        {
            try
            {
                // A failed erase is logged, and setup is shown anyway.
                await WalletService.Instance.EraseAllWalletsAsync();
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("WALLET", "Erase-before-setup failed", ex);
            }
            ShowWalletSetup();
        }

        /// <summary>
        /// Show wallet setup screen
        /// Called when: first boot with no wallet, or from settings "Create New Wallet"
        /// </summary>
        public void ShowWalletSetup()
        {
            // IsFirstBoot true makes NavigateTo refuse every other page until
            // OnWalletSetupComplete clears it. The lock is lifted because setup needs no password.
            IsFirstBoot = true;
            IsWalletLocked = false;
            IsWalletSetupActive = true;

            // Create wallet setup VM and handle completion
            var setupVm = new WalletSetupViewModel();
            // A new view model and view are built on each call, and the completion handler is
            // subscribed on each new instance.
            setupVm.OnSetupComplete += OnWalletSetupComplete;
            _walletSetupView = new WalletSetupView(setupVm);

            // Set directly rather than through NavigateTo, so no particle notifications or mobile
            // navigation requests are raised.
            CurrentPage = _walletSetupView;
            CurrentPageName = "WalletSetup";
        }
        
        /// <summary>
        /// Load the active wallet and start balance monitoring
        /// </summary>
        private async Task LoadActiveWalletAsync()
        {
            try
            {
                // Initialize WalletService to load wallets from storage
                await WalletService.Instance.InitializeAsync(null);
                
                // Get wallets (thread-safe copy)
                var wallets = WalletService.Instance.Wallets;
                // With no wallets nothing changes, and balance monitoring is not started.
                if (wallets.Count > 0)
                {
                    // Get selected address from settings, default to first wallet
                    string? selectedAddress = WalletService.Instance.GetSelectedAddress();
                    // A stored selection that matches no wallet, or no stored selection at all,
                    // falls back to the first wallet.
                    Wallet? activeWallet = wallets.FirstOrDefault(w => w.Address == selectedAddress) ?? wallets[0];

                    ActiveWalletName = activeWallet.Name;
                    ActiveWalletAddress = activeWallet.Address;
                    OnPropertyChanged(nameof(ActiveWalletAddressShort));
                    Console.WriteLine($"[STARTUP] Active wallet set: {activeWallet.Name} - {activeWallet.Address.Substring(0, 12)}...");

                    // Start balance monitoring for active wallet
                    BalanceMonitorService.Instance.StartMonitoring();
                    // Repeat calls add nothing, because the hook registers its handlers only once.
                    HookBalanceFeed();
                    Console.WriteLine($"[STARTUP] Balance monitor service started");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[STARTUP] Error loading active wallet: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Called when wallet setup completes - transition to dashboard
        /// </summary>
        private void OnWalletSetupComplete()
        {
            Console.WriteLine("[STARTUP] Wallet setup complete - transitioning to dashboard");
            Console.WriteLine($"[STARTUP] IsFirstBoot before: {IsFirstBoot}, _isFirstBoot: {_isFirstBoot}");
            // Has to be cleared before the NavigateTo below, which refuses Dashboard while
            // IsFirstBoot is set.
            IsFirstBoot = false;
            IsWalletSetupActive = false;
            Console.WriteLine($"[STARTUP] IsFirstBoot after: {IsFirstBoot}, _isFirstBoot: {_isFirstBoot}");
            // Start balance really fresh
            TotalBalance = "0.00000000";
            UsdValue = "≈ $0.00 USD";
            BlockHeight = 0;
            // The new wallet is open: watch its balance, as an unlock does
            IdleTimerService.Instance.SetLocked(false);
            // Not awaited: it continues after its first await while navigation goes ahead, so the
            // header shows the zeroed values until the wallet load completes.
            _ = LoadActiveWalletAsync();
            // Navigate to dashboard
            Console.WriteLine("[STARTUP] About to navigate to Dashboard...");
            NavigateTo("Dashboard");
            Console.WriteLine("[STARTUP] NavigateTo Dashboard called");
        }

        private void NavigateTo(string pageName)
        {
            Console.WriteLine($"[NAV] NavigateTo called: {pageName}, _isFirstBoot={_isFirstBoot}");
            // Two guards run before any state changes: first boot allows only WalletSetup, and
            // staking in progress keeps the user on StakeVault. A refused request leaves both
            // CurrentPageName and CurrentPage untouched.
            try
            {
                // Block navigation to non-setup pages during first boot wallet setup
                if (_isFirstBoot && pageName != "WalletSetup")
                {
                    Console.WriteLine($"[NAV] ❌ Blocked navigation to {pageName} during setup");
                    return; // Don't navigate during wallet setup
                }
                
                // BLOCK navigation away from StakeVault while staking is in progress
                if (StakeVaultViewModel.IsStakingInProgress && pageName != "StakeVault")
                {
                    Console.WriteLine($"[NAV] Blocked navigation to {pageName} - staking in progress");
                    return;
                }
                
                Console.WriteLine($"[NAV] ✅ Navigating to {pageName}");
                // The name is set before the mobile hand-off and before the view is built. So on
                // mobile, or when a view constructor throws, the nav flags already show the
                // requested page.
                CurrentPageName = pageName;

                // Mobile hosts own their own navigation chrome; the desktop
                // CurrentPage plumbing is suspended while they drive content.
                if (MelleVo.Core.Helpers.IxlazaPlatform.IsMobile && pageName != "WalletSetup")
                {
                    // Mobile hosts get the page name and build their own content. CurrentPage is
                    // not changed.
                    MobileNavigationRequested?.Invoke(pageName);
                    return;
                }

                // Let the particle effect react to the page change
                MelleVo.UI.Controls.QuantumParticleHUD.NotifyPageChanged();
                // Mining particle state is mine-specific.
                MelleVo.UI.Controls.QuantumParticleHUD.NotifyMiningActive(pageName == "Mine");

                // Unknown names, such as Unlock, fall back to the dashboard view. StakeVault is
                // cached by hand in _stakeVaultView. WalletSetup reuses the view built by
                // ShowWalletSetup, or constructs a new one when none exists.
                CurrentPage = pageName switch
                {
                    // Dashboard: switch between BLUE Website and Classic based on toggle
                    "Dashboard" => IsQuantumBlueEnabled ? _quantumBlueDashboardView.Value : _dashboardView.Value,
                    "Send" => _sendView.Value,
                    "Receive" => _receiveView.Value,
                    "StakeVault" => _stakeVaultView ?? (_stakeVaultView = new MelleVo.UI.Views.StakeVaultView()),
                    "Mine" => _miningView.Value,
                    "Swap" => _swapView.Value,
                    "Offers" => _offerView.Value,
                    "History" => _historyView.Value,
                    "Chat" => _chatView.Value,
                    "Settings" => _settingsView.Value,
                    "GenerateSeed" => _generateSeedView.Value,
                    "AddressBook" => _addressBookView.Value,
                    "WalletSetup" => _walletSetupView ?? new WalletSetupView(),
                    _ => IsQuantumBlueEnabled ? _quantumBlueDashboardView.Value : _dashboardView.Value
                };
                Console.WriteLine($"[NAV] Navigated to: {pageName}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[NAV ERROR] Failed to navigate to {pageName}: {ex.Message}");
                // On a failure the page is replaced with a text block naming the page and the
                // error, so the previous page is no longer shown.
                CurrentPage = new TextBlock { Text = $"Error loading {pageName}: {ex.Message}" };
            }
        }
    }
}
