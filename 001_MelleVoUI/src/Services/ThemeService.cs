using System;
using System.ComponentModel;
using MelleVo.Core.Services;

namespace MelleVo.UI.Services
{
    /// <summary>
    /// The look the user picked: Quantum Blue (the default), Crimson Dominion or Chrome, one at a
    /// time, else the classic look; Glassmorphism goes on top of any of them. Views read the flags
    /// from <see cref="Instance"/> when the static <see cref="OnThemeChanged"/> fires and restyle
    /// themselves. Every change is saved in the settings file.
    /// </summary>
    public class ThemeService : IThemeService, INotifyPropertyChanged
    {
        private static readonly Lazy<ThemeService> _instance = new(() => new ThemeService());
        public static ThemeService Instance => _instance.Value;

        /// <summary>Raised after any flag changes and after <see cref="LoadFromSettings"/>.</summary>
        public static event Action? OnThemeChanged;

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler<string>? ThemeChanged;

        private const string QuantumBlue = "Quantum Blue";
        private const string CrimsonDominion = "Crimson Dominion";
        private const string Chrome = "Chrome";
        private const string Classic = "Classic";

        private bool _isQuantumBlueEnabled = true;
        private bool _isCrimsonDominionEnabled;
        private bool _isGlassmorphismEnabled;
        private bool _isChromeEnabled;

        /// <summary>Public for the DI container; the code uses <see cref="Instance"/>.</summary>
        public ThemeService()
        {
            ReadSettings();
        }

        public bool IsQuantumBlueEnabled
        {
            get => _isQuantumBlueEnabled;
            set => SetTheme(value ? QuantumBlue : _isQuantumBlueEnabled ? Classic : CurrentTheme);
        }

        public bool IsCrimsonDominionEnabled
        {
            get => _isCrimsonDominionEnabled;
            set => SetTheme(value ? CrimsonDominion : _isCrimsonDominionEnabled ? Classic : CurrentTheme);
        }

        public bool IsChromeEnabled
        {
            get => _isChromeEnabled;
            set => SetTheme(value ? Chrome : _isChromeEnabled ? Classic : CurrentTheme);
        }

        public bool IsGlassmorphismEnabled
        {
            get => _isGlassmorphismEnabled;
            set
            {
                if (_isGlassmorphismEnabled == value) return;
                _isGlassmorphismEnabled = value;
                Changed(nameof(IsGlassmorphismEnabled));
            }
        }

        public string CurrentTheme =>
            _isCrimsonDominionEnabled ? CrimsonDominion :
            _isQuantumBlueEnabled ? QuantumBlue :
            _isChromeEnabled ? Chrome : Classic;

        public string[] GetAvailableThemes() => new[] { QuantumBlue, CrimsonDominion, Chrome, Classic };

        /// <summary>Switches to one of <see cref="GetAvailableThemes"/>; an unknown name is ignored.</summary>
        public void SetTheme(string themeName)
        {
            if (Array.IndexOf(GetAvailableThemes(), themeName) < 0 || themeName == CurrentTheme) return;
            _isQuantumBlueEnabled = themeName == QuantumBlue;
            _isCrimsonDominionEnabled = themeName == CrimsonDominion;
            _isChromeEnabled = themeName == Chrome;
            Changed(nameof(IsQuantumBlueEnabled), nameof(IsCrimsonDominionEnabled), nameof(IsChromeEnabled));
        }

        public void ApplyGlassmorphism(bool enabled) => IsGlassmorphismEnabled = enabled;

        public void ApplyQuantumBlueTheme(bool enabled) => IsQuantumBlueEnabled = enabled;

        public void ApplyCrimsonDominionTheme(bool enabled) => IsCrimsonDominionEnabled = enabled;

        /// <summary>
        /// Reads the saved flags again and tells every listener, so views and the main window
        /// that read the flags before the settings were loaded catch up.
        /// </summary>
        public void LoadFromSettings()
        {
            ReadSettings();
            Raise(nameof(IsQuantumBlueEnabled), nameof(IsCrimsonDominionEnabled), nameof(IsChromeEnabled), nameof(IsGlassmorphismEnabled));
        }

        private void ReadSettings()
        {
            var settings = SettingsService.Instance.Settings;
            _isQuantumBlueEnabled = settings.IsQuantumBlueEnabled;
            _isCrimsonDominionEnabled = settings.IsCrimsonDominionEnabled;
            _isChromeEnabled = settings.IsChromeEnabled;
            _isGlassmorphismEnabled = settings.IsGlassmorphismEnabled;
        }

        private void Changed(params string[] properties)
        {
            var settings = SettingsService.Instance.Settings;
            settings.IsQuantumBlueEnabled = _isQuantumBlueEnabled;
            settings.IsCrimsonDominionEnabled = _isCrimsonDominionEnabled;
            settings.IsChromeEnabled = _isChromeEnabled;
            settings.IsGlassmorphismEnabled = _isGlassmorphismEnabled;
            try { SettingsService.Instance.SaveSettings(); }
            catch (Exception ex) { LogService.Instance.LogError("THEME", "Theme choice not saved", ex); }
            Raise(properties);
        }

        private void Raise(params string[] properties)
        {
            foreach (string property in properties)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
            ThemeChanged?.Invoke(this, CurrentTheme);
            OnThemeChanged?.Invoke();
        }
    }
}
