using System.Windows.Input;
using MelleVo.Core.Services;

namespace MelleVo.Core.ViewModels;

/// <summary>
/// The settings page: language, particles and the AI assistant, saved in the settings file, and
/// the requests for the security dialogs and the wallet setup. The theme flags live on the UI's
/// ThemeService, which the page binds to directly.
/// </summary>
public class SettingsViewModel : ViewModelBase
{
    /// <summary>"Create new wallet": the main window shows the wallet setup.</summary>
    public static event Action? OnCreateNewWalletRequested;

    /// <summary>The AI assistant was switched on or off; the main window shows or hides its button.</summary>
    public static event Action<bool>? OnAIEnabledChanged;

    /// <summary>Raised by <see cref="RequestExportMnemonicExternal"/>; the settings page on screen opens the recovery-phrase export.</summary>
    public static event Action? OnExportMnemonicRequested;

    /// <summary>
    /// Raised with the dialog the user asked for: ChangePassword, ExportKeys, ExportMnemonic,
    /// ExportToUSB, PrivacySettings or RestoreWallet.
    /// </summary>
    public event Action<string>? OnDialogRequested;

    private LanguageItem? _selectedLanguage;

    public SettingsViewModel()
    {
        OpenDialogCommand = new RelayCommand<string>(name => { if (!string.IsNullOrEmpty(name)) OnDialogRequested?.Invoke(name); });
        CreateNewWalletCommand = new RelayCommand(() => OnCreateNewWalletRequested?.Invoke());
        Languages = LanguageService.Instance.GetAvailableLanguages()
            .Select(l => new LanguageItem(l.code, l.displayName,
                LanguageService.Catalog.FirstOrDefault(c => c.Code == l.code).Flag ?? "🌐",
                LanguageService.Instance.StringsFor(l.code).Any()))
            .ToList();
        _selectedLanguage = CurrentLanguageItem();
    }

    /// <summary>Opens the security dialog named by the parameter (see <see cref="OnDialogRequested"/>).</summary>
    public ICommand OpenDialogCommand { get; }

    public ICommand CreateNewWalletCommand { get; }

    public IReadOnlyList<LanguageItem> Languages { get; }

    public LanguageItem? SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (value == null || !SetProperty(ref _selectedLanguage, value)) return;
            LanguageService.Instance.SetLanguage(value.Code);
        }
    }

    public bool IsQuantumParticleEnabled
    {
        get => SettingsService.Instance.QuantumParticleMode;
        set
        {
            if (value == SettingsService.Instance.QuantumParticleMode) return;
            SettingsService.Instance.QuantumParticleMode = value;
            OnPropertyChanged();
        }
    }

    public bool IsAIEnabled
    {
        get => SettingsService.Instance.Settings.AIEnabled;
        set
        {
            if (value == SettingsService.Instance.Settings.AIEnabled) return;
            SettingsService.Instance.Settings.AIEnabled = value;
            SettingsService.Instance.SaveSettings();
            OnPropertyChanged();
            OnAIEnabledChanged?.Invoke(value);
        }
    }

    /// <summary>Catches up with settings changed elsewhere since the page was made.</summary>
    public Task InitializeAsync()
    {
        _selectedLanguage = CurrentLanguageItem();
        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(IsQuantumParticleEnabled));
        OnPropertyChanged(nameof(IsAIEnabled));
        return Task.CompletedTask;
    }

    /// <summary>Opens the recovery-phrase export on the settings page (after a new address is made).</summary>
    public static void RequestExportMnemonicExternal() => OnExportMnemonicRequested?.Invoke();

    private LanguageItem? CurrentLanguageItem() =>
        Languages.FirstOrDefault(l => string.Equals(l.Code, LanguageService.Instance.CurrentLanguage, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A row of the language list: <see cref="Translated"/> is false while the language has no strings of its own.</summary>
public record LanguageItem(string Code, string Name, string Flag, bool Translated);
