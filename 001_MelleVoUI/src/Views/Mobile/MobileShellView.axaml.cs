using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MelleVo.Core.Helpers;
using MelleVo.Core.Services;
using MelleVo.UI.ViewModels;
using MelleVo.UI.Controls;

namespace MelleVo.UI.Views.Mobile
{
    /// <summary>
    /// Mobile shell: swaps the desktop sidebar for a bottom tab bar and pages
    /// each full-screen view behind it. The ViewModel is shared with the
    /// desktop chrome — only the navigation skin changes.
    ///
    /// Page cache: each page is built once on first visit and kept alive
    /// (state preserved across tab switches).
    /// </summary>
    public partial class MobileShellView : UserControl
    {
        // One shell per process on mobile. Mobile-only overlays (e.g. the
        // system back gesture → "More") consult it without needing a
        // reference back through the OverlayContent visual tree.
        private static MobileShellView? _current;

        private readonly Dictionary<string, Control> _pages = new();
        private string _activeTab = "";
        private MainWindowViewModel? _vm;

        // One-shot boot zoom per process.
        private static bool _introPlayed;

        // Unlock login visuals: the view reacts to the VM via PropertyChanged.
        private bool _wasUnlocking;

        // CAPS-LOCK hint state. Avalonia has no GetKeyState, so it is inferred:
        // an uppercase letter without Shift or a lowercase letter with Shift
        // means caps is on. Never primes on field load.
        private bool _unlockCapsOn;
        private bool _unlockShift;

        public MobileShellView()
        {
            InitializeComponent();
            // The last constructed shell wins. Static entry points (HandleBack, ShowOverlay,
            // CloseOverlay) act on this instance only.
            _current = this;

            DataContextChanged += (_, _) => HookViewModel();
            // The TextBox handles TextInput itself, so the caps-lock hint listens on the way down.
            UnlockPasswordBox.AddHandler(TextInputEvent, UnlockPasswordTextInput, RoutingStrategies.Tunnel);
            // A shell taken off the screen (its window closed) is no longer the one the statics
            // act on; attached again, it is.
            DetachedFromVisualTree += (_, _) => { if (_current == this) _current = null; };
            AttachedToVisualTree += (_, _) =>
            {
                _current = this;
                ApplySafeArea();
                if (string.IsNullOrEmpty(_activeTab))
                    SwitchTab("Home"); // Open on Home, not Send.

                // One-shot boot zoom after pairing/unlock.
                if (!_introPlayed)
                {
                    // Set before the intro starts so a second attach, or a new shell in the same
                    // process, never replays it.
                    _introPlayed = true;
                    _ = PlayBootIntroAsync();
                }
            };

            // Tap anywhere cancels the boot intro.
            BootIntro.PointerPressed += (_, _) =>
            {
                // Hiding cancels only visually. PlayBootIntroAsync keeps running its delays and
                // hides it again in finally.
                BootIntro.IsVisible = false;
            };

            // ── Reset warning gate (visual only; dispatch is unchanged) ──
            ResetAck.IsCheckedChanged += (_, _) =>
                ResetConfirmBtn.IsEnabled = ResetAck.IsChecked == true;

            ResetWarnOverlay.PropertyChanged += (_, e) =>
            {
                // The acknowledgment is cleared each time the warning becomes visible, so every
                // showing needs a fresh tick.
                if (e.Property == Visual.IsVisibleProperty && ResetWarnOverlay.IsVisible)
                    ResetAck.IsChecked = false;
            };
        }

        private void HookViewModel()
        {
            if (_vm != null)
            {
                _vm.MobileNavigationRequested -= OnMobileNavRequested;
                _vm.PropertyChanged -= OnShellVmPropertyChanged;
            }
            _vm = DataContext as MainWindowViewModel;
            if (_vm != null)
            {
                _vm.MobileNavigationRequested += OnMobileNavRequested;
                _vm.PropertyChanged += OnShellVmPropertyChanged;
                ApplyHeaderSpacing();
            }
        }

        /// <summary>
        /// Home gets a taller top inset on its header.
        /// Other mobile pages use a compact header.
        /// </summary>
        private void ApplyHeaderSpacing()
        {
            try
            {
                // An empty _activeTab (before the first SwitchTab) counts as Home, so the first
                // layout gets the tall header.
                bool dash = _activeTab is "" or "Home";
                ShellHeader.Padding = dash
                    ? new Thickness(16, 58, 20, 10)
                    : new Thickness(16, 6, 20, 10);
            }
            catch { }
        }

        /// <summary>
        /// Center-screen boot zoom after pairing/unlock.
        /// Core disc → zoom → fade out.
        /// </summary>
        private async System.Threading.Tasks.Task PlayBootIntroAsync()
        {
            try
            {
                BootIntro.IsVisible = true;
                BootIntro.Classes.Add("play");

                // Core stays small while the intro draws.
                await System.Threading.Tasks.Task.Delay(1350);
                // Core zooms big, rings hidden.
                BootCore.Classes.Add("zoom");
                await System.Threading.Tasks.Task.Delay(480);
                // Soft fade out.
                BootIntro.Classes.Add("fade");
                await System.Threading.Tasks.Task.Delay(320);
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("MOBILE", "Boot intro failed", ex);
            }
            finally
            {
                // Always hidden at the end, even if a class add fails, so the overlay can't block
                // input.
                BootIntro.IsVisible = false;
            }
        }

        // ── Unlock visual reactions (VM state → class triggers) ────────

        private void OnShellVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Dispatch onto the UI thread so any marshalling triggered by the
            // VM PropertyChanged handler chain has already completed.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try { ApplyUnlockVisuals(e.PropertyName); }
                catch (Exception ex) { LogService.Instance.LogError("MOBILE", $"Unlock visual reaction failed ({e.PropertyName})", ex); }
            });
        }

        private void ApplyUnlockVisuals(string? prop)
        {
            if (_vm == null) return;
            switch (prop)
            {
                case nameof(MainWindowViewModel.CurrentPageName):
                    ApplyHeaderSpacing();
                    break;
                case nameof(MainWindowViewModel.IsWalletLocked):
                    // Relocking returns every unlock visual to idle, so the next attempt starts
                    // from a clean state.
                    if (_vm.IsWalletLocked) ResetUnlockVisuals();
                    break;

                case nameof(MainWindowViewModel.UnlockPassword):
                    // Typing clears a lingering red border.
                    if (UnlockFieldShell.Classes.Contains("bad"))
                        UnlockFieldShell.Classes.Remove("bad");
                    break;

                case nameof(MainWindowViewModel.IsUnlocking):
                    if (_vm.IsUnlocking)
                    {
                        _wasUnlocking = true;
                        UnlockFieldShell.Classes.Remove("bad");
                        UnlockFieldShell.Classes.Remove("good");
                        UnlockProgress.Classes.Remove("done");
                        UnlockProgress.IsIndeterminate = true;
                        UnlockProgress.Value = 0;
                        UnlockProgressTrack.IsVisible = true;
                    }
                    else if (_wasUnlocking && !_vm.UnlockSucceeded && _vm.UnlockError != null)
                    {
                        // Cleared so a later IsUnlocking=false without a new attempt can't replay
                        // the shake.
                        _wasUnlocking = false;
                        ShowUnlockErrorFx();
                    }
                    break;

                case nameof(MainWindowViewModel.UnlockSucceeded):
                    if (_vm.UnlockSucceeded)
                    {
                        _wasUnlocking = false;
                        UnlockFieldShell.Classes.Remove("bad");
                        UnlockFieldShell.Classes.Add("good");
                        UnlockProgress.IsIndeterminate = false;
                        UnlockProgress.Value = 100;
                        UnlockProgress.Classes.Add("done");
                        UnlockProgressTrack.IsVisible = true;
                        UnlockGlowPulse.IsVisible = true;
                        UnlockGlowPulse.Classes.Add("on");
                        UnlockSuccessBanner.IsVisible = true;
                    }
                    break;
            }
        }

        private void ShowUnlockErrorFx()
        {
            // Hide progress track / glow / banner, keep error state visual.
            UnlockProgressTrack.IsVisible = false;
            UnlockGlowPulse.IsVisible = false;
            UnlockSuccessBanner.IsVisible = false;
            UnlockFieldShell.Classes.Remove("good");
            // The shake class is removed and then re-added on a later Render-priority frame.
            // Adding it in the same pass would not restart the one-shot animation.
            UnlockFieldShell.Classes.Remove("shake");
            UnlockFieldShell.Classes.Add("bad");
            // Re-trigger one-shot shake on next frame so the transition restarts.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try { UnlockFieldShell.Classes.Add("shake"); } catch { }
            }, Avalonia.Threading.DispatcherPriority.Render);
        }

        private void ResetUnlockVisuals()
        {
            _wasUnlocking = false;
            UnlockFieldShell.Classes.Remove("bad");
            UnlockFieldShell.Classes.Remove("good");
            UnlockFieldShell.Classes.Remove("shake");
            UnlockGlowPulse.Classes.Remove("on");
            UnlockGlowPulse.IsVisible = false;
            UnlockSuccessBanner.IsVisible = false;
            UnlockProgress.Classes.Remove("done");
            UnlockProgress.IsIndeterminate = true;
            UnlockProgress.Value = 0;
            UnlockProgressTrack.IsVisible = false;
        }

        private void OnMobileNavRequested(string pageName)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // "Dashboard" from the status button toggles back to Home.
                var tab = pageName switch
                {
                    "Dashboard" => "Home",
                    "Mine" => "Home",
                    _ => pageName
                };
                SwitchTab(tab);
            });
        }

        /// <summary>
        /// Wire the safe-area insets of the top-level's InsetsManager into
        /// the shell. Desktop has no insets manager → nothing happens.
        /// </summary>
        private void ApplySafeArea()
        {
            try
            {
                var insets = TopLevel.GetTopLevel(this)?.InsetsManager;
                if (insets == null)
                    return;

                insets.DisplayEdgeToEdge = true;
                // The handler is added on every attach and never removed, so re-attaching the
                // shell stacks another subscription. Each one only re-reads the same insets.
                insets.SafeAreaChanged += (_, _) => ApplyInsets();
                ApplyInsets();

                void ApplyInsets()
                {
                    // SafeAreaChanged may fire off the UI thread; commit on the UI thread.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        SafeAreaHost.Top = insets.SafeAreaPadding.Top;
                        SafeAreaHost.Bottom = insets.SafeAreaPadding.Bottom;
                        SafeAreaHost.Left = insets.SafeAreaPadding.Left;
                        SafeAreaHost.Right = insets.SafeAreaPadding.Right;
                        SafeAreaTop = insets.SafeAreaPadding.Top;
                        SafeAreaBottom = insets.SafeAreaPadding.Bottom;

                        // Keep the ambient glows clear of the notch and the gesture bar.
                        if (AmbientGlowA != null)
                        {
                            AmbientGlowA.Margin = new Thickness(0, insets.SafeAreaPadding.Top + 40, 0, 0);
                            AmbientGlowB.Margin = new Thickness(0, 0, 0, insets.SafeAreaPadding.Bottom + 40);
                        }

                        // Raised only after the static SafeAreaTop/SafeAreaBottom are written, so
                        // listeners read the new values.
                        SafeAreaChangedStatic?.Invoke();
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MOBILE] Safe area unavailable: {ex.Message}");
            }
        }

        // ── Live safe-area insets ──────────
        // Chrome outside this view reads these statics.
        public static double SafeAreaTop { get; private set; }
        public static double SafeAreaBottom { get; private set; }
        public static event Action? SafeAreaChangedStatic;

        private void OnUnlockEyeClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // A mask of '\0' means the text is visible, so this click hides it again when show
                // is true.
                bool show = UnlockPasswordBox.PasswordChar == '\0';
                UnlockPasswordBox.PasswordChar = show ? '●' : '\0';
                UnlockEyeOpen.IsVisible = !show;
                UnlockEyeClosed.IsVisible = show;
                // A single TextBox stays bound — only the mask char and the
                // eye glyph change; the caret is preserved.
                int caret = UnlockPasswordBox.CaretIndex;
                UnlockPasswordBox.Focus();
                UnlockPasswordBox.CaretIndex = caret;
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("MOBILE", "Unlock eye toggle failed", ex);
            }
        }

        private void UnlockTrackShift(object? sender, KeyEventArgs e)
        {
            // Runs for both key down and key up, so the Shift state is current when TextInput
            // arrives for the next letter.
            _unlockShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

            // A physical Enter over the unlock field unlocks as well.
            if (e.RoutedEvent != InputElement.KeyDownEvent) return;
            if (e.Key != Key.Enter && e.Key != Key.Return) return;
            try
            {
                // The box is copied into the VM before CanExecute, because the command may depend
                // on UnlockPassword that the binding hasn't pushed yet.
                UnlockButton_Click(sender, e);
                var vm = DataContext as MainWindowViewModel;
                if (vm != null && vm.UnlockWalletCommand.CanExecute(null))
                {
                    // Handled is set only when the command runs, so an Enter that can't unlock
                    // still reaches other handlers.
                    e.Handled = true;
                    vm.UnlockWalletCommand.Execute(null);
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("MOBILE", "Unlock via Enter failed", ex);
            }
        }

        private void UnlockButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // ALWAYS mirror the box into the VM before it unlocks, in case
                // the binding has not pushed the typed text yet.
                var vm = DataContext as MainWindowViewModel;
                if (vm != null)
                {
                    string? typed = UnlockPasswordBox?.Text;
                    // An empty box never overwrites the VM, and an equal value is skipped to avoid
                    // a redundant PropertyChanged.
                    if (typed != null && typed.Length > 0 && vm.UnlockPassword != typed)
                        vm.UnlockPassword = typed;
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("MOBILE", "Unlock password sync failed", ex);
            }
        }

        private void UnlockPasswordTextInput(object? sender, TextInputEventArgs e)
        {
            try
            {
                string? t = e.Text;
                // Only single-character input is judged. Pasted or IME-composed text can't show
                // whether Shift was held.
                if (string.IsNullOrEmpty(t) || t.Length != 1) return;
                char ch = t[0];
                // Digits and symbols carry no case, so they leave the hint as it was.
                if (!char.IsLetter(ch)) return;

                // Uppercase without Shift or lowercase with Shift means caps is on. For example
                // 'A' typed while _unlockShift is false gives caps = true, and 'a' with Shift held
                // also gives true.
                bool caps = char.IsUpper(ch) ? !_unlockShift : _unlockShift;
                // The hint only changes on a transition, so repeated letters in the same state
                // cost nothing.
                if (caps == _unlockCapsOn)
                    return;

                _unlockCapsOn = caps;
                UnlockCapsHint.IsVisible = caps;
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("MOBILE", "Caps lock hint failed", ex);
            }
        }

        // Tab buttons carry their page name in Tag.
        private void OnTabClick(object? sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
                Navigate(tag);
        }

        /// <summary>
        /// Tabs, More and back go through the view model's NavigateTo, as every other page change
        /// does: it refuses while the wallet setup runs or a vault lock is under way, keeps
        /// CurrentPageName, and hands the page back through MobileNavigationRequested.
        /// </summary>
        private void Navigate(string tab)
        {
            if (_vm != null) _vm.NavigateCommand.Execute(tab);
            else SwitchTab(tab);
        }

        private void SwitchTab(string tab)
        {
            _activeTab = tab;
            PageHost.Content = GetPage(tab);
            ApplyHeaderSpacing();

            // Keep the tab-bar highlight in sync; sub-pages reached through
            // More highlight the More tab.
            foreach (var (btn, name) in new[]
            {
                (TabWallet, "Home"), (TabSend, "Send"), (TabReceive, "Receive"),
                (TabSwap, "Swap"), (TabMore, "More"),
            })
            {
                // Classes.Set both adds and removes, so exactly the matching tab ends up
                // highlighted. The sub-pages listed here must match the More-return cases in
                // HandleBack.
                btn.Classes.Set("active", name == tab ||
                    (name == "More" && (tab == "History" || tab == "AddressBook" || tab == "StakeVault" || tab == "Settings")));
            }
        }

        private Control GetPage(string name)
        {
            // Pages are built once and reused, so their state survives tab switches.
            if (_pages.TryGetValue(name, out var cached))
                return cached;

            try
            {
                return GetPageCore(name);
            }
            catch (Exception ex)
            {
                // One broken page must not tear down the whole shell.
                Console.WriteLine($"[MOBILE] ❌ Page '{name}' failed to build: {ex}");
                return new TextBlock
                {
                    Text = $"⚠ {name} unavailable\n{ex.GetBaseException().Message}",
                    Foreground = Brushes.OrangeRed,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(24)
                };
            }
        }

        private Control GetPageCore(string name)
        {
            Control page = name switch
            {
                "Home" => new MobileHomeView(),
                "Send" => new MobileSendView(),
                "Receive" => new MobileReceiveView(),
                "Swap" => new MobileSwapView(),
                "More" => new MobileMoreView(n => Navigate(n)),
                "History" => new MobileHistoryView(),
                "AddressBook" => new MobileAddressBookView(),
                "StakeVault" => new MobileVaultView(),
                "Settings" => new SettingsView(),
                _ => new MobileHomeView()
            };

            // Native mobile pages lay themselves out; every other page gets
            // the mobile fit pass once it is attached.
            bool isNative = name switch
            {
                "Home" or "More" or "Swap" or "Send" or "History" or "Receive" or "AddressBook" => true,
                _ => false
            };

            if (!isNative)
            {
                bool fitted = false;
                page.AttachedToVisualTree += (s, _) =>
                {
                    // Clamp the page and stack wide master/detail columns.
                    if (s is Control c && !fitted)
                    {
                        // The fit pass runs on the first attach only: the page is cached, and a
                        // second pass would shrink it again.
                        fitted = true;
                        MobileFit.StackWideColumns(c, 411);
                        MobileFit.Apply(c, 0.66, 400);
                        // Scrolling pages keep their scroll contexts.
                        if (name is not ("History" or "Settings"))
                            MobileFit.DisableScrolling(c);
                    }
                };
                
                // The wrapper is what gets cached and hosted. The fit pass still hooks the inner
                // page, and the inner scroll contexts are left enabled.
                if (name is "History" or "Settings")
                {
                    // Give it real scrolling space
                    var scroll = new ScrollViewer { 
                        Content = page, 
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
                    };
                    page = scroll;
                }
            }

            // Only a successful build reaches here, so failures are never cached.
            _pages[name] = page;
            return page;
        }

        // ── Android back routing ─────────────────

        /// <summary>
        /// Navigate back within mobile chrome: close overlay → close sub-page
        /// → More root → Home. Returns false when Home is active so Android
        /// can move the app to background.
        /// </summary>
        public static bool HandleBack()
        {
            var shell = _current;
            if (shell == null) return false;

            if (shell.OverlayHost.IsVisible)
            {
                CloseOverlay();
                return true;
            }

            // An overlay open inside the active page closes before any navigation.
            if (shell._pages.TryGetValue(shell._activeTab, out var imePage)
                && imePage is IMobileOverlayPage imeHost
                && imeHost.TryCloseTopOverlay())
                return true;

            switch (shell._activeTab)
            {
                case "History":
                case "AddressBook":
                case "StakeVault":
                case "Settings":
                    // Posted because back may be handled off the UI thread. The true result is
                    // returned before the switch actually runs.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => shell.Navigate("More"));
                    return true;
                case "Home":
                // An empty tab means nothing has opened yet. This is treated like Home so the
                // system gets the back action.
                case "":
                    return false;
                default:
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => shell.Navigate("Home"));
                    return true;
            }
        }

        public static bool IsAvailable => _current != null;

        /// <summary>Full-screen overlay (exchange picker, etc.).</summary>
        public static void ShowOverlay(Control content)
        {
            var shell = _current;
            if (shell == null) return;
            // Posted so callers on any thread can open an overlay. A later ShowOverlay replaces
            // the current content.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                shell.OverlayContent.Content = content;
                shell.OverlayHost.IsVisible = true;
            });
        }

        public static void CloseOverlay()
        {
            // An overlay can arm secure-screen mode while up. Always clear it
            // here so every close path (done, back, scrim tap) ends it.
            MelleVo.Core.Helpers.PlatformSecureScreen.Set(false);
            var shell = _current;
            if (shell == null) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                shell.OverlayHost.IsVisible = false;
                // The content is dropped so a closed overlay isn't kept alive until the next
                // ShowOverlay.
                shell.OverlayContent.Content = null;
            });
        }
    }
}
