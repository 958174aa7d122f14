using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MelleVo.Core.Helpers;
using MelleVo.Core.Services;

namespace MelleVo.UI.Markup
{
    /// <summary>
    /// Live localization WITHOUT per-view code changes.
    ///
    /// Every key is published as a dynamic resource ({DynamicResource L.key}) so XAML can reference translations
    /// the same way it references theme colours. The dictionary is replaced on a language change, and views pick
    /// up the switch when their DynamicResource bindings re-resolve.
    /// </summary>
    public static class LocalizationResources
    {
        /// <summary>
        /// Resource key is this prefix plus the translation key, e.g. "setup_qr_save" is published
        /// as "L.setup_qr_save".
        /// </summary>
        const string Prefix = "L.";

        // Mobile only: keys whose desktop wording does not fit touch screens take another key's translation.
        static readonly (string Target, string Source)[] MobileOverrides =
        {
            // "Save the QR to device" — shown as a hold hint on touch screens.
            ("setup_qr_save", "qr_hold_hint"),
            ("right_click_save_qr", "qr_hold_hint")
        };

        static bool _hooked;
        static ResourceDictionary? _localeDict;

        /// <summary>
        /// Publish every key as a dynamic resource and re-apply on a language change. Only the first call has an effect.
        /// </summary>
        public static void Initialize()
        {
            // Later calls return before subscribing, so the language handler is attached at most
            // once.
            if (_hooked) return;
            _hooked = true;

            // Apply the current language right away so no view shows untranslated text first.
            Apply(LanguageService.Instance.CurrentLanguage);

            LanguageService.Instance.OnLanguageChanged += (code) =>
            {
                // Resource changes are made on the UI thread, so a change raised elsewhere is
                // posted there.
                if (Dispatcher.UIThread.CheckAccess()) Apply(code);
                else Dispatcher.UIThread.Post(() => Apply(code));
            };
        }

        /// <summary>Replace (never stack) the `L.*` dictionary on Application.Resources with one keyed in <paramref name="code"/>.</summary>
        public static void Apply(string code)
        {
            var app = Application.Current;
            // Without an Application or its resources nothing is published, and the previous
            // dictionary reference is kept.
            if (app?.Resources == null) return;
            try
            {
                var d = new ResourceDictionary();
                foreach (var k in LanguageService.Instance.AllKeys())
                {
                    var v = LanguageService.Instance.Get(k);
                    // Empty translations get no entry, so the DynamicResource finds no L.* value
                    // for that key.
                    if (!string.IsNullOrEmpty(v)) d[Prefix + k] = v;
                }

                // Runs after the main loop so the override wins; an empty source translation
                // leaves the desktop wording in place.
                if (IxlazaPlatform.IsMobile)
                {
                    // Touch screens only.
                    foreach (var (target, source) in MobileOverrides)
                    {
                        var v = LanguageService.Instance.Get(source);
                        if (!string.IsNullOrEmpty(v)) d[Prefix + target] = v;
                    }
                }

                var keys = app.Resources.MergedDictionaries;
                // Swapping in place keeps exactly one locale dictionary merged; if it was removed
                // elsewhere, the new one is appended.
                if (_localeDict != null)
                {
                    var i = keys.IndexOf(_localeDict);
                    if (i >= 0) keys[i] = d;
                    else keys.Add(d);
                }
                else keys.Add(d);
                // Remembered so the next Apply can find and replace this exact instance.
                _localeDict = d;
            }
            catch (Exception ex) { Console.WriteLine("[LOC] resource apply failed: " + ex.Message); }
        }
    }

    /// <summary>XAML extension returning the translation of <see cref="Key"/> when the XAML is loaded.</summary>
    public class TranslateExtension : MarkupExtension
    {
        string _key = string.Empty;

        public TranslateExtension() { }
        public TranslateExtension(string key) { Key = key; }

        public string Key
        {
            get => _key;
            // A null key is stored as empty, which makes ProvideValue return Default or
            // "[NO_KEY]".
            set => _key = value ?? string.Empty;
        }
        public string? Default { get; set; }

        /// <summary>
        /// The text is resolved once, when the XAML loads, and does not follow later language
        /// changes.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Key)) return Default ?? "[NO_KEY]";
            var v = LanguageService.Instance.Get(Key);
            // A value wrapped in square brackets counts as untranslated, so Default is used, or
            // the key itself when there is no Default.
            return v.StartsWith("[") && v.EndsWith("]") ? Default ?? Key : v;
        }
    }

    public class LocalizedBindingExtension : MarkupExtension
    {
        string _key = string.Empty;

        public LocalizedBindingExtension() { }
        public LocalizedBindingExtension(string key) { Key = key; }

        public string Key
        {
            get => _key;
            set => _key = value ?? string.Empty;
        }
        public string? Default { get; set; }

        /// <summary>
        /// Binds to a new LocalizedString, which raises PropertyChanged on a language change, so
        /// this text updates live. Avalonia holds a binding's source weakly; the converter, which
        /// the bound control's binding holds, keeps the string alive as long as that control.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var source = new LocalizedString(Key, Default);
            var binding = new Avalonia.Data.Binding
            {
                Source = source,
                Converter = new FuncValueConverter<string, string>(_ => source.Value),
                Path = nameof(LocalizedString.Value),
                Mode = Avalonia.Data.BindingMode.OneWay
            };
            binding.FallbackValue = Default ?? Key;
            return binding;
        }
    }

    /// <summary>Localized string that notifies its bindings when the language changes.</summary>
    public sealed class LocalizedString : INotifyPropertyChanged
    {
        /// <summary>
        /// Weak references keep this registry from holding bound strings alive; dead entries are
        /// pruned in RefreshAll.
        /// </summary>
        static readonly List<WeakReference<LocalizedString>> _live = new();
        static readonly object _gate = new();
        static bool _hooked;

        readonly string _key;
        readonly string? _default;

        public LocalizedString(string key, string? def)
        {
            _key = key ?? string.Empty;
            _default = def;
            lock (_gate)
            {
                // The language handler is shared by all instances and subscribed only by the first
                // one constructed.
                if (!_hooked)
                {
                    LanguageService.Instance.OnLanguageChanged += (c) =>
                    {
                        try { System.IO.File.AppendAllText("/tmp/loc_debug.log", "[LOC] language -> " + c + "\n"); } catch {}
                        RefreshAll();
                    };
                    _hooked = true;
                }
                _live.Add(new WeakReference<LocalizedString>(this));
                try { System.IO.File.AppendAllText("/tmp/loc_debug.log", "[LOC] bind " + _key + "\n"); } catch {}
            }
        }

        public string Value
        {
            get
            {
                try
                {
                    var v = LanguageService.Instance.Get(_key);
                    // An empty translation falls back to the default, then to the key; an
                    // exception takes the same fallback.
                    return !string.IsNullOrEmpty(v) ? v : (_default ?? _key);
                }
                catch { return _default ?? _key; }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        void Raise() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));

        // Right-to-left hint for a language code.
        public static bool IsRightToLeft(string? code) =>
            code != null && (code.StartsWith("ar") || code.StartsWith("he") || code.StartsWith("fa") || code.StartsWith("ur"));

        static void RefreshAll()
        {
            var alive = new List<LocalizedString>();
            lock (_gate)
            {
                // Walks backwards so RemoveAt does not shift entries that are still to be checked.
                for (int i = _live.Count - 1; i >= 0; i--)
                {
                    if (_live[i].TryGetTarget(out var ls)) alive.Add(ls);
                    else _live.RemoveAt(i);
                }
            }
            // Live instances are collected under the lock but notified outside it, on the UI
            // thread.
            if (Dispatcher.UIThread.CheckAccess()) NotifyAllBindings(alive);
            else Dispatcher.UIThread.Post(() => NotifyAllBindings(alive));
        }

        static void NotifyAllBindings(List<LocalizedString> alive)
        {
            try { System.IO.File.AppendAllText("/tmp/loc_debug.log", $"[LOC] pushing to {alive.Count} live binding(s)\n"); } catch {}
            foreach (var s in alive) s.Raise();
        }
    }

    // View model exposing translations by key for bindings.
    public class LocalizationViewModel : INotifyPropertyChanged
    {
        static LocalizationViewModel? _instance;
        /// <summary>
        /// Created on first access; its constructor subscribes to language changes.
        /// </summary>
        public static LocalizationViewModel Instance => _instance ??= new LocalizationViewModel();

        public event PropertyChangedEventHandler? PropertyChanged;

        LocalizationViewModel()
        {
            LanguageService.Instance.OnLanguageChanged += OnLanguageChanged;
        }

        public string this[string key] => LanguageService.Instance.Get(key);
        public string CurrentLanguage => LanguageService.Instance.CurrentLanguage;
        public event EventHandler? LanguageChanged;

        void OnLanguageChanged(string newLanguage)
        {
            LanguageChanged?.Invoke(this, EventArgs.Empty);
            // Notify indexer [key], current language.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            // "Item[]" is the property name that indexer bindings listen for; the empty name
            // signals that all properties changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
        }

        public bool SetLanguage(string languageCode) => LanguageService.Instance.SetLanguage(languageCode);
        public IEnumerable<(string code, string displayName)> GetAvailableLanguages() => LanguageService.Instance.GetAvailableLanguages();
    }
}
