using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using MelleVo.Core.ViewModels;
using MelleVo.Core.Models;
using MelleVo.UI.Services;

namespace MelleVo.UI.Views
{
    public partial class DashboardView : UserControl
    {
        private ScrollViewer? _mainScrollViewer;
        private Image? _tigerLogoImage;
        private Image? _coinLogoImage;
        private TextBlock? _subtitleText;
        private Border? _balanceCard;
        private TextBlock? _balanceLabel;
        private TextBlock? _balanceValue;
        private TextBlock? _ixlazaLabel;
        private TextBlock? _usdValue;
        private TextBlock? _sendIcon;
        private TextBlock? _receiveIcon;
        private TextBlock? _vaultIcon;
        private TextBlock? _historyIcon;
        private Border? _selfCustodialCard;
        private Border? _lockingCard;
        private Border? _p2pCard;
        private TextBlock? _selfCustodialLabel;
        private TextBlock? _walletsMaxText;
        private TextBlock? _rewardsValue;
        private TextBlock? _yieldValue;
        private Rectangle? _cardDivider;
        private TextBlock? _p2pLabel;
        private TextBlock? _p2pInstant;
        private Border? _transactionHistoryCard;
        private TextBlock? _recentActivityLabel;
        private TextBlock? _viewAllLink;
        private readonly List<(AvaloniaObject Target, AvaloniaProperty Property, bool WasSet, object? Value)> _defaultColours = new();

        /// <summary>
        /// The view creates its own DashboardViewModel, so any DataContext set by a parent before
        /// construction completes is replaced here.
        /// </summary>
        public DashboardView()
        {
            InitializeComponent();
            DataContext = new DashboardViewModel();
            // ThemeService raises a parameterless event, so the handler reads the current flags
            // from ThemeService.Instance instead of getting the theme from the event.
            MelleVo.UI.Services.ThemeService.OnThemeChanged += OnThemeChanged;
        }

#if DUPLICATE // Left out: DashboardView.xaml.cs holds the fuller copy built, which also loads the view model.
        /// <summary>
        /// The control lookups run here rather than in the constructor, and the theme is applied
        /// only after they have run, because every Apply method skips any field that is still null.
        /// </summary>
        protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // The base call comes first so the attach is recorded before the view restyles itself.
            base.OnAttachedToVisualTree(e);
            
            // Find controls AFTER InitializeComponent() has run
            FindNamedControls();
            CaptureDefaultColours();
            
            // Small delay to ensure everything is ready
            await System.Threading.Tasks.Task.Delay(50);
            
            // Apply theme AFTER controls are found
            ApplyCurrentTheme();
            
            Console.WriteLine($"✅ [DASHBOARD] Controls found: MainScrollViewer={_mainScrollViewer != null}");
        }
#endif
        
        /// <summary>
        /// Each lookup returns null if no control with that name exists in the XAML, and every
        /// later use checks for null first. Renaming a control in the XAML therefore silently drops
        /// its styling rather than throwing.
        /// </summary>
        private void FindNamedControls()
        {
            _mainScrollViewer = this.FindControl<ScrollViewer>("MainScrollViewer");
            _tigerLogoImage = this.FindControl<Image>("TigerLogoImage");
            _coinLogoImage = this.FindControl<Image>("CoinLogoImage");
            _subtitleText = this.FindControl<TextBlock>("SubtitleText");
            _balanceCard = this.FindControl<Border>("BalanceCard");
            _balanceLabel = this.FindControl<TextBlock>("BalanceLabel");
            _balanceValue = this.FindControl<TextBlock>("BalanceValue");
            _ixlazaLabel = this.FindControl<TextBlock>("IxlazaLabel");
            _usdValue = this.FindControl<TextBlock>("UsdValue");
            _sendButton = this.FindControl<Button>("SendButton");
            _receiveButton = this.FindControl<Button>("ReceiveButton");
            _vaultButton = this.FindControl<Button>("VaultButton");
            _historyButton = this.FindControl<Button>("HistoryButton");
            _sendIcon = this.FindControl<TextBlock>("SendIcon");
            _receiveIcon = this.FindControl<TextBlock>("ReceiveIcon");
            _vaultIcon = this.FindControl<TextBlock>("VaultIcon");
            _historyIcon = this.FindControl<TextBlock>("HistoryIcon");
            _selfCustodialCard = this.FindControl<Border>("SelfCustodialCard");
            _lockingCard = this.FindControl<Border>("LockingCard");
            _p2pCard = this.FindControl<Border>("P2PCard");
            _selfCustodialLabel = this.FindControl<TextBlock>("SelfCustodialLabel");
            _walletsMaxText = this.FindControl<TextBlock>("WalletsMaxText");
            _rewardsValue = this.FindControl<TextBlock>("RewardsValue");
            _yieldValue = this.FindControl<TextBlock>("YieldValue");
            _cardDivider = this.FindControl<Rectangle>("CardDivider");
            _p2pLabel = this.FindControl<TextBlock>("P2PLabel");
            _p2pInstant = this.FindControl<TextBlock>("P2PInstant");
            _transactionHistoryCard = this.FindControl<Border>("TransactionHistoryCard");
            _recentActivityLabel = this.FindControl<TextBlock>("RecentActivityLabel");
            _viewAllLink = this.FindControl<TextBlock>("ViewAllLink");
        }

        /// <summary>
        /// Unsubscribing here stops the static ThemeService event from holding this view alive and
        /// restyling it after it leaves the visual tree.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // The subscription is made in the constructor and removed here, so the two must stay
            // paired.
            ThemeService.OnThemeChanged -= OnThemeChanged;
        }

        /// <summary>
        /// The theme event may be raised from any thread, so the restyle is posted to the UI thread
        /// before any control is touched.
        /// </summary>
        private void OnThemeChanged()
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                ApplyCurrentTheme();
            });
        }

        /// <summary>
        /// The flags are checked in a fixed order: crimson, then blue, then chrome, then default.
        /// If more than one flag is set, the first match wins and the others are ignored.
        /// </summary>
        private void ApplyCurrentTheme()
        {
            var theme = ThemeService.Instance;
            
            if (theme.IsCrimsonDominionEnabled)
            {
                ApplyCrimsonDominionTheme();
            }
            else if (theme.IsQuantumBlueEnabled)
            {
                ApplyQuantumBlueTheme();
            }
            else if (theme.IsChromeEnabled)
            {
                // The chrome branch swaps only the logo images and their effects. It does not set
                // the background, card, button or label colours.
                ApplyChromeLogos();
            }
            else
            {
                ApplyDefaultTheme();
            }
        }

        // 🪞 CHROME THEME — logos
        private void ApplyChromeLogos()
        {
            System.Console.WriteLine("🪞⚡ [DASHBOARD] Applying Chrome logo treatment");

            // Coin logo — pearl-wash so the empty chrome disc reads as media
            // against the dark lacquer background (see ChromeImagery.Pearl).
            var coinChrome = ChromeImagery.Pearl("avares://MelleVo.UI/Assets/Images/Sx.png", 0.72f, 0.4f);
            // The coin is restyled only if both the washed image and the control exist. If Pearl
            // returns null, the coin keeps its current source, halo and effect.
            if (coinChrome != null && _coinLogoImage != null)
            {
                _coinLogoImage.Source = coinChrome;
                // CoinHalo is looked up by name on each call rather than cached in a field.
                // ClearLogoGlow hides it again for every other theme.
                var coinHalo = this.FindControl<Avalonia.Controls.Shapes.Ellipse>("CoinHalo");
                if (coinHalo != null) coinHalo.IsVisible = true; // glow disc ON
                // A zero offset with full opacity makes the white shadow an even glow around the
                // whole coin rather than a cast shadow.
                _coinLogoImage.Effect = new DropShadowEffect
                {
                    Color = Color.Parse("#FFFFFF"),
                    BlurRadius = 38,
                    OffsetX = 0,
                    OffsetY = 0,
                    Opacity = 1
                };
            }

            // Tiger logo
            var tigerChrome = ChromeImagery.Pearl("avares://MelleVo.UI/Assets/Images/tiger_light.png", 0.8f, 0.32f);
            // The tiger follows the same rule as the coin: if Pearl returns null, the tiger image
            // and its effect are left unchanged.
            if (tigerChrome != null && _tigerLogoImage != null)
            {
                _tigerLogoImage.Source = tigerChrome;
                _tigerLogoImage.Effect = new DropShadowEffect
                {
                    Color = Color.Parse("#FFFFFF"),
                    BlurRadius = 20,
                    OffsetX = 0,
                    OffsetY = 0,
                    Opacity = 0.6
                };
            }
        }
        
        // 🔮 QUANTUM BLUE THEME - Cool cyan/blue futuristic styling
        private void ApplyQuantumBlueTheme()
        {
            System.Console.WriteLine("🔮⚡ [DASHBOARD] Applying Quantum Blue Theme");
            
            // Without the scroll viewer nothing is restyled, including the cards, buttons and
            // logos, even if those controls were found.
            if (_mainScrollViewer == null) return;
            
            // 🔵 Blue gradient background
            var blueGradient = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.Parse("#001433"), 0.0),    // Deep dark blue
                    new GradientStop(Color.Parse("#001829"), 0.5),    // Rich midnight blue
                    new GradientStop(Color.Parse("#000D1A"), 1.0)     // Very deep black-blue
                }
            };
            _mainScrollViewer.Background = blueGradient;
            
            // The brushes are created once per call and shared by several controls, so every
            // element using the accent changes together on the next theme switch.
            var blueNeon = new SolidColorBrush(Color.Parse("#00D4FF"), 1); // Electric cyan
            var blueSurface = new SolidColorBrush(Color.Parse("#0F1A20"), 1);
            var electricActive = new SolidColorBrush(Color.Parse("#00FF88"), 1); // Electric green
            
            // Premium Balance Card — blue tint
            if (_subtitleText != null) _subtitleText.Foreground = blueNeon;
            if (_balanceCard != null) { _balanceCard.BorderBrush = blueNeon; _balanceCard.Background = blueSurface; }
            if (_balanceValue != null) _balanceValue.Foreground = blueNeon;
            if (_usdValue != null) _usdValue.Foreground = blueNeon;
            
            // Action Buttons - Send red, Receive green, others blue
            ApplyButtonStyle(_sendButton, "#FF4444", "#1AFF4444");
            ApplyButtonStyle(_receiveButton, "#00FF88", "#1A00FF88");
            ApplyButtonStyle(_vaultButton, "#00D4FF", "#1A00D4FF");
            ApplyButtonStyle(_historyButton, "#00D4FF", "#1A00D4FF");
            
            // The send icon uses the same red as the send button border in every coloured theme,
            // so it gets its own brush rather than the accent.
            if (_sendIcon != null) _sendIcon.Foreground = new SolidColorBrush(Color.Parse("#FF4444"), 1);
            if (_receiveIcon != null) _receiveIcon.Foreground = electricActive;
            if (_vaultIcon != null) _vaultIcon.Foreground = blueNeon;
            if (_historyIcon != null) _historyIcon.Foreground = blueNeon;
            
            // Feature Cards
            ApplyCardStyle(_selfCustodialCard, blueNeon, blueSurface);
            ApplyCardStyle(_lockingCard, blueNeon, blueSurface);
            ApplyCardStyle(_p2pCard, blueNeon, blueSurface);
            
            // Transaction History Card
            ApplyCardStyle(_transactionHistoryCard, blueNeon, blueSurface);
            
            // Stats with electric accents
            if (_rewardsValue != null) _rewardsValue.Foreground = electricActive;
            if (_p2pLabel != null) _p2pLabel.Foreground = electricActive;
            if (_p2pInstant != null) _p2pInstant.Foreground = electricActive;
            if (_viewAllLink != null) _viewAllLink.Foreground = blueNeon;
            
            if (_walletsMaxText != null) _walletsMaxText.Foreground = blueNeon;
            
            // Logos - Quantum blue tones
            SetImageSource(_tigerLogoImage, "avares://MelleVo.UI/Assets/Images/tiger_neon.png");
            SetImageSource(_coinLogoImage, "avares://MelleVo.UI/Assets/Images/Sx.png");
            // Clearing the glow is needed because the chrome theme adds drop shadows and shows the
            // halo. Without this, switching away from chrome would leave them in place.
            ClearLogoGlow();
        }
        
        // Clear Coin/Tiger glow effects
        private void ClearLogoGlow()
        {
            if (_coinLogoImage != null)
                _coinLogoImage.Effect = null;
            var coinHalo = this.FindControl<Ellipse>("CoinHalo");
            if (coinHalo != null) coinHalo.IsVisible = false;
            if (_tigerLogoImage != null)
                _tigerLogoImage.Effect = null;
        }
        
        // 🔴 CRIMSON DOMINION THEME - Red/Gold/Black theme
        private void ApplyCrimsonDominionTheme()
        {
            System.Console.WriteLine("🔴⚡ [DASHBOARD] Applying Crimson Dominion Theme");
            
            // Without the scroll viewer nothing is restyled, matching the Quantum Blue branch.
            if (_mainScrollViewer == null) return;
            
            // 🔴 Crimson gradient background
            var crimsonGradient = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.Parse("#140505"), 0.0),    // Deep dark red-black
                    new GradientStop(Color.Parse("#0F0303"), 0.5),    // Rich dark red-black
                    new GradientStop(Color.Parse("#0A0000"), 1.0)     // Very deep red-black
                }
            };
            _mainScrollViewer.Background = crimsonGradient;
            
            var crimsonAccent = new SolidColorBrush(Color.Parse("#DC143C"), 1); // Crimson red
            var goldAccent = new SolidColorBrush(Color.Parse("#FFD700"), 1); // Gold
            var darkCrimson = new SolidColorBrush(Color.Parse("#8B0000"), 1);
            var crimsonSurface = new SolidColorBrush(Color.Parse("#150808"), 1);
            var electricActive = new SolidColorBrush(Color.Parse("#00FF88"), 1);
            
            // Premium Balance Card
            if (_subtitleText != null) _subtitleText.Foreground = crimsonAccent;
            if (_balanceCard != null) { _balanceCard.BorderBrush = crimsonAccent; _balanceCard.Background = crimsonSurface; }
            if (_balanceLabel != null) _balanceLabel.Foreground = crimsonAccent;
            if (_balanceValue != null) _balanceValue.Foreground = goldAccent;
            if (_ixlazaLabel != null) _ixlazaLabel.Foreground = crimsonAccent;
            if (_usdValue != null) _usdValue.Foreground = crimsonAccent;
            
            // Action Buttons
            ApplyButtonStyle(_sendButton, "#FF4444", "#1AFF4444");
            ApplyButtonStyle(_receiveButton, "#DC143C", "#1ADC143C");
            ApplyButtonStyle(_vaultButton, "#DC143C", "#1ADC143C");
            ApplyButtonStyle(_historyButton, "#DC143C", "#1ADC143C");
            
            if (_sendIcon != null) _sendIcon.Foreground = new SolidColorBrush(Color.Parse("#FF4444"), 1);
            if (_receiveIcon != null) _receiveIcon.Foreground = crimsonAccent;
            if (_vaultIcon != null) _vaultIcon.Foreground = crimsonAccent;
            if (_historyIcon != null) _historyIcon.Foreground = crimsonAccent;
            
            // Feature Cards
            ApplyCardStyle(_selfCustodialCard, crimsonAccent, crimsonSurface);
            ApplyCardStyle(_lockingCard, crimsonAccent, crimsonSurface);
            ApplyCardStyle(_p2pCard, crimsonAccent, crimsonSurface);
            
            // Transaction History Card
            ApplyCardStyle(_transactionHistoryCard, crimsonAccent, crimsonSurface);
            
            // Card Divider
            if (_cardDivider != null) _cardDivider.Fill = darkCrimson;
            if (_selfCustodialLabel != null) _selfCustodialLabel.Foreground = goldAccent;
            if (_rewardsValue != null) _rewardsValue.Foreground = electricActive;
            if (_yieldValue != null) _yieldValue.Foreground = crimsonAccent;
            if (_p2pLabel != null) _p2pLabel.Foreground = electricActive;
            if (_p2pInstant != null) _p2pInstant.Foreground = electricActive;
            if (_viewAllLink != null) _viewAllLink.Foreground = crimsonAccent;
            
            if (_walletsMaxText != null) _walletsMaxText.Foreground = crimsonAccent;
            if (_recentActivityLabel != null) _recentActivityLabel.Foreground = crimsonAccent;
            
            // Logos
            SetImageSource(_tigerLogoImage, "avares://MelleVo.UI/Assets/Images/Tiger_gold.png");
            SetImageSource(_coinLogoImage, "avares://MelleVo.UI/Assets/Images/BloodSx.png");
            ClearLogoGlow();
        }
        
        // 🔲 DEFAULT THEME
        private void ApplyDefaultTheme()
        {
            System.Console.WriteLine("🔲 [DASHBOARD] Applying Default Theme");
            
            // Without the scroll viewer the logos are not reset either.
            if (_mainScrollViewer == null) return;
            
            // Default background
            _mainScrollViewer.Background = new SolidColorBrush(Color.Parse("#0D0D0D"), 1);
            
            // Reset logos to default
            SetImageSource(_tigerLogoImage, "avares://MelleVo.UI/Assets/Images/tiger_light.png");
            // The default logos are the same tiger_light and Sx assets that the chrome theme
            // starts from before applying the pearl wash.
            SetImageSource(_coinLogoImage, "avares://MelleVo.UI/Assets/Images/Sx.png");
            ClearLogoGlow();
            RestoreDefaultColours();
        }

        // Records the colours the controls had before any theme restyled them.
        private void CaptureDefaultColours()
        {
            if (_defaultColours.Count > 0) return;
            void Keep(AvaloniaObject? o, AvaloniaProperty p) { if (o != null) _defaultColours.Add((o, p, o.IsSet(p), o.GetValue(p))); }
            foreach (var t in new[] { _subtitleText, _balanceLabel, _balanceValue, _ixlazaLabel, _usdValue, _sendIcon, _receiveIcon, _vaultIcon, _historyIcon,
                                      _selfCustodialLabel, _walletsMaxText, _rewardsValue, _yieldValue, _p2pLabel, _p2pInstant, _recentActivityLabel, _viewAllLink })
                Keep(t, TextBlock.ForegroundProperty);
            foreach (var b in new[] { _balanceCard, _selfCustodialCard, _lockingCard, _p2pCard, _transactionHistoryCard })
            { Keep(b, Border.BorderBrushProperty); Keep(b, Border.BackgroundProperty); }
            foreach (var b in new[] { _sendButton, _receiveButton, _vaultButton, _historyButton })
            { Keep(b, Button.BorderBrushProperty); Keep(b, Button.ForegroundProperty); }
            Keep(_cardDivider, Shape.FillProperty);
        }

        // Puts back the colours recorded by CaptureDefaultColours.
        private void RestoreDefaultColours()
        {
            foreach (var (target, property, wasSet, value) in _defaultColours)
            {
                if (wasSet) target.SetValue(property, value);
                else target.ClearValue(property);
            }
        }
        
        /// <summary>
        /// A missing or unreadable asset is logged and the image keeps its previous source, so a
        /// failed load never stops the rest of the theme being applied.
        /// </summary>
        private void SetImageSource(Image? image, string assetPath)
        {
            if (image == null) return;
            try
            {
                var uri = new Uri(assetPath);
                // A new Bitmap is decoded on every theme change. There is no cache, so switching
                // themes repeatedly reloads the assets each time.
                image.Source = new Bitmap(Avalonia.Platform.AssetLoader.Open(uri));
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"⚠️ [DASHBOARD] Failed to load image {assetPath}: {ex.Message}");
            }
        }

        /// <summary>
        /// The one colour is used for both the border and the text, so both always match.
        /// </summary>
        private void ApplyButtonStyle(Button? button, string borderColor, string hoverBg)
        {
            if (button == null) return;
            button.BorderBrush = new SolidColorBrush(Color.Parse(borderColor), 1);
            button.Foreground = new SolidColorBrush(Color.Parse(borderColor), 1);
        }
        
        /// <summary>
        /// The brushes are assigned by reference, so the same brush instance may be shared across
        /// several cards.
        /// </summary>
        private void ApplyCardStyle(Border? card, IBrush borderBrush, IBrush background)
        {
            if (card == null) return;
            card.BorderBrush = borderBrush;
            card.Background = background;
        }
    }
}
