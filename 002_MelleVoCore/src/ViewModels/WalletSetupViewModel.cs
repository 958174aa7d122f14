using System.Windows.Input;
using MelleVo.Core.Services;

namespace MelleVo.Core.ViewModels;

/// <summary>
/// The wallet setup screens: create a wallet (terms, password, 25-word phrase and Kyber768 key,
/// verification of the phrase), restore one from its phrase (typed or read from a QR image), or
/// import one from its Kyber768 private key or a USB control file. Raises OnSetupComplete once the
/// wallet is stored, selected and registered with the daemon.
/// </summary>
public class WalletSetupViewModel : ViewModelBase
{
    public const int MinPasswordLength = 8;

    private SetupMode _currentMode = SetupMode.Welcome;
    private int _setupProgress;
    private int _generationProgress;
    private bool _isCreating;
    private string? _errorMessage;
    private string? _mnemonic;
    private bool _tosAccepted;
    private string? _password;
    private string? _confirmPassword;
    private bool _isRecovery;
    private bool _mnemonicVerified;
    private string _walletName = "";
    private bool _privacyEnabled;
    private string _restorePhrase = "";
    private string _importKeyHex = "";
    private string? _controlFileAddress;
    private string? _controlFileKeyHex;
    private string? _controlFileSeedPhrase;
    /// <summary>The wallet made by Create (already stored by WalletService), until setup finishes.</summary>
    private CreatedWallet? _created;

    /// <summary>The 25 words and the Kyber768 private key (hex) of the wallet just made.</summary>
    public event Action<string[], string>? OnMnemonicGenerated;
    /// <summary>The wallet is stored and selected; the setup is over.</summary>
    public event Action? OnSetupComplete;
    public event Action<string>? OnCopyMnemonicRequested;
    public event Action<string>? OnCopyKyberKeyRequested;
    public event Action? OnImportUSBRequested;
    public event Action<string>? OnViewKyberKeyRequested;
    /// <summary>The view asks the user for some of the words and sets MnemonicVerified on success.</summary>
    public event Func<string[], Task>? OnVerifyWordsRequested;

    public WalletSetupViewModel()
    {
        StartCreateCommand = new RelayCommand(() => GoTo(SetupMode.CreatePassword));
        StartRestoreCommand = new RelayCommand(() => GoTo(SetupMode.Restore));
        StartImportCommand = new RelayCommand(() => GoTo(SetupMode.ImportKey));
        BackCommand = new RelayCommand(() => GoTo(SetupMode.Welcome), () => !IsCreating);
        CreateWalletCommand = new RelayCommand(() => _ = CreateWalletAsync(), () => !IsCreating);
        CopyMnemonicCommand = new RelayCommand(() => OnCopyMnemonicRequested?.Invoke(_created!.Mnemonic), () => _created != null);
        CopyKyberKeyCommand = new RelayCommand(() => OnCopyKyberKeyRequested?.Invoke(_created!.KyberPrivateKeyHex), () => _created != null);
        ViewKyberKeyCommand = new RelayCommand(() => OnViewKyberKeyRequested?.Invoke(_created!.KyberPrivateKeyHex), () => _created != null);
        VerifyWordsCommand = new RelayCommand(() => _ = VerifyWordsAsync(), () => _created != null);
        FinishCommand = new RelayCommand(() => _ = FinishAsync(), () => _created != null && !IsCreating);
        RestoreCommand = new RelayCommand(() => _ = RestoreAsync(), () => !IsCreating);
        ImportKeyCommand = new RelayCommand(() => _ = ImportKeyAsync(), () => !IsCreating);
        ImportUSBCommand = new RelayCommand(() => OnImportUSBRequested?.Invoke(), () => !IsCreating);
        ImportControlFileCommand = new RelayCommand(() => _ = ImportControlFileAsync(), () => _controlFileKeyHex != null && !IsCreating);
    }

    #region State

    public SetupMode CurrentMode
    {
        get => _currentMode;
        set => SetProperty(ref _currentMode, value);
    }

    /// <summary>0..100 over the whole creation.</summary>
    public int SetupProgress
    {
        get => _setupProgress;
        private set => SetProperty(ref _setupProgress, value);
    }

    /// <summary>0..100 over the key generation.</summary>
    public int GenerationProgress
    {
        get => _generationProgress;
        private set => SetProperty(ref _generationProgress, value);
    }

    /// <summary>True while a wallet is being made, restored or imported.</summary>
    public bool IsCreating
    {
        get => _isCreating;
        private set => SetProperty(ref _isCreating, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>The 25 words of the wallet just made, joined by spaces.</summary>
    public string? Mnemonic
    {
        get => _mnemonic;
        private set => SetProperty(ref _mnemonic, value);
    }

    public bool TosAccepted
    {
        get => _tosAccepted;
        set => SetProperty(ref _tosAccepted, value);
    }

    public string? Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string? ConfirmPassword
    {
        get => _confirmPassword;
        set => SetProperty(ref _confirmPassword, value);
    }

    /// <summary>True once a USB control file was read.</summary>
    public bool IsRecovery
    {
        get => _isRecovery;
        set => SetProperty(ref _isRecovery, value);
    }

    /// <summary>True once the user typed back the words the verification asked for.</summary>
    public bool MnemonicVerified
    {
        get => _mnemonicVerified;
        set => SetProperty(ref _mnemonicVerified, value);
    }

    /// <summary>Empty: the wallet takes its file's name (QuantumArk, Eclipse, ...).</summary>
    public string WalletName
    {
        get => _walletName;
        set => SetProperty(ref _walletName, value ?? "");
    }

    public bool PrivacyEnabled
    {
        get => _privacyEnabled;
        set => SetProperty(ref _privacyEnabled, value);
    }

    /// <summary>The 25 words typed (or read from a QR image) on the restore screen.</summary>
    public string RestorePhrase
    {
        get => _restorePhrase;
        set => SetProperty(ref _restorePhrase, value ?? "");
    }

    /// <summary>The Kyber768 private key (4800 hex) pasted on the import screen.</summary>
    public string ImportKeyHex
    {
        get => _importKeyHex;
        set => SetProperty(ref _importKeyHex, value ?? "");
    }

    /// <summary>The address of the control file read from USB.</summary>
    public string? ControlFileAddress
    {
        get => _controlFileAddress;
        private set => SetProperty(ref _controlFileAddress, value);
    }

    #endregion

    #region Commands

    public ICommand StartCreateCommand { get; }
    public ICommand StartRestoreCommand { get; }
    public ICommand StartImportCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand CreateWalletCommand { get; }
    public ICommand CopyMnemonicCommand { get; }
    public ICommand CopyKyberKeyCommand { get; }
    public ICommand ViewKyberKeyCommand { get; }
    public ICommand VerifyWordsCommand { get; }
    public ICommand FinishCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand ImportKeyCommand { get; }
    public ICommand ImportUSBCommand { get; }
    public ICommand ImportControlFileCommand { get; }

    private void GoTo(SetupMode mode)
    {
        ErrorMessage = null;
        CurrentMode = mode;
    }

    #endregion

    #region Create

    /// <summary>
    /// Checks the terms and the password, then makes the wallet (WalletService stores it at once)
    /// and shows its 25 words and Kyber768 key.
    /// </summary>
    public async Task CreateWalletAsync()
    {
        ErrorMessage = null;
        if (!TosAccepted)
        {
            ErrorMessage = Lang.Get("setup_hint_accept_tos");
            return;
        }
        if (!CheckPassword()) return;

        IsCreating = true;
        GenerationProgress = 0;
        SetupProgress = 1;
        CurrentMode = SetupMode.Creating;
        try
        {
            var creating = WalletService.Instance.CreateWalletAsync(WalletName, Password, PrivacyEnabled);
            // The keys come in one step: the progress creeps on while it runs.
            while (await Task.WhenAny(creating, Task.Delay(150)) != creating)
            {
                GenerationProgress = Math.Min(95, GenerationProgress + 10);
                SetupProgress = Math.Min(95, SetupProgress + 10);
            }
            _created = await creating;
            Mnemonic = _created.Mnemonic;
            MnemonicVerified = false;
            GenerationProgress = 100;
            SetupProgress = 100;
            OnMnemonicGenerated?.Invoke(_created.Words, _created.KyberPrivateKeyHex);
            CurrentMode = SetupMode.ShowMnemonic;
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("SETUP", "Wallet creation failed", ex);
            ErrorMessage = ex.Message;
            SetupProgress = 0;
            CurrentMode = SetupMode.CreatePassword;
        }
        finally
        {
            IsCreating = false;
        }
    }

    /// <summary>Hands the words of the wallet just made to the view's verification.</summary>
    public async Task VerifyWordsAsync()
    {
        if (_created == null || OnVerifyWordsRequested == null) return;
        await OnVerifyWordsRequested(_created.Words);
    }

    /// <summary>"I saved it": once the phrase is verified, selects the new wallet and ends the setup.</summary>
    public async Task FinishAsync()
    {
        ErrorMessage = null;
        if (_created == null || CurrentMode == SetupMode.Complete) return;
        if (!MnemonicVerified)
        {
            ErrorMessage = Lang.Get("setup_err_verify_first");
            return;
        }
        await CompleteAsync(_created.Address);
    }

    #endregion

    #region Restore and import

    /// <summary>Restores the wallet of the typed 25 words (the seed-recovery guard applies).</summary>
    public async Task RestoreAsync()
    {
        ErrorMessage = null;
        var phrase = NormalizePhrase(RestorePhrase);
        if (!BIP39Service.ValidateMnemonic(phrase))
        {
            ErrorMessage = Lang.Get("rst_words_invalid", phrase.Length == 0 ? 0 : phrase.Split(' ').Length);
            return;
        }
        if (!CheckPassword()) return;

        await RunStoringStepAsync(() => WalletService.Instance.RestoreWalletAsync(WalletName, phrase, Password!), restored: true);
    }

    /// <summary>
    /// Puts a phrase read from a QR image into the restore form. False, with ErrorMessage set, when
    /// it is not 25 valid words.
    /// </summary>
    public bool TryApplyScannedMnemonic(string mnemonic)
    {
        var phrase = NormalizePhrase(mnemonic);
        if (!BIP39Service.ValidateMnemonic(phrase))
        {
            ErrorMessage = Lang.Get("restore_qr_invalid");
            return false;
        }
        ErrorMessage = null;
        RestorePhrase = phrase;
        return true;
    }

    /// <summary>Imports the wallet of the pasted Kyber768 private key.</summary>
    public async Task ImportKeyAsync()
    {
        ErrorMessage = null;
        if (!CheckPassword()) return;
        var keyHex = string.Concat(ImportKeyHex.Where(c => !char.IsWhiteSpace(c)));
        await RunStoringStepAsync(() => WalletService.Instance.ImportWalletAsync(WalletName, keyHex, Password!), restored: false);
    }

    /// <summary>Holds the control file the USB import read, for the ImportControlFileManual screen.</summary>
    public void LoadControlFile(string walletName, string address, string kyberPrivateKeyHex, string? seedPhrase)
    {
        WalletName = walletName;
        ControlFileAddress = address;
        _controlFileKeyHex = kyberPrivateKeyHex;
        _controlFileSeedPhrase = seedPhrase;
        ErrorMessage = null;
    }

    /// <summary>Stores the wallet of the control file under the password set here.</summary>
    public async Task ImportControlFileAsync()
    {
        ErrorMessage = null;
        if (_controlFileKeyHex == null) return;
        if (!CheckPassword()) return;
        string keyHex = _controlFileKeyHex;
        await RunStoringStepAsync(() => WalletService.Instance.ImportWalletAsync(
            WalletName, keyHex, Password!, ControlFileAddress, _controlFileSeedPhrase), restored: false);
    }

    /// <summary>Runs a restore or an import; on success the setup completes with its address.</summary>
    private async Task RunStoringStepAsync(Func<Task<RestoreResult?>> store, bool restored)
    {
        IsCreating = true;
        try
        {
            var result = await store();
            if (result is not { Success: true, Address: not null })
            {
                ErrorMessage = result?.Error ?? Lang.Get("setup_err_failed");
                return;
            }
            if (restored)
                await WalletService.Instance.RestorePrivacyFromDaemonAsync(result);
            await CompleteAsync(result.Address);
        }
        catch (Exception ex)
        {
            // A wallet already held, or all five slots in use.
            LogService.Instance.LogError("SETUP", "Storing the wallet failed", ex);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsCreating = false;
        }
    }

    #endregion

    private async Task CompleteAsync(string address)
    {
        WalletService.Instance.SetSelectedAddress(address);
        await WalletService.Instance.EnsureWalletRegisteredAsync(address);
        CurrentMode = SetupMode.Complete;
        OnSetupComplete?.Invoke();
    }

    /// <summary>Sets ErrorMessage unless the password has 8+ characters and the confirmation matches.</summary>
    private bool CheckPassword()
    {
        if (string.IsNullOrEmpty(Password) || Password.Length < MinPasswordLength)
            ErrorMessage = Lang.Get("setup_err_password_short");
        else if (Password != ConfirmPassword)
            ErrorMessage = Lang.Get("setup_err_password_mismatch");
        return string.IsNullOrEmpty(ErrorMessage);
    }

    /// <summary>Lower case, single spaces: the form BIP39Service checks.</summary>
    private static string NormalizePhrase(string? phrase) =>
        string.Join(' ', (phrase ?? "").ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static LanguageService Lang => LanguageService.Instance;
}
