using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Layout;
using MelleVo.Core.ViewModels;
using MelleVo.Core.Services;
using MelleVo.Core.Helpers;
using MelleVo.UI.Controls;
using QRCoder;
using SkiaSharp;
using System;
using System.Security.Cryptography;
using System.Text;

namespace MelleVo.UI.Views;

public partial class WalletSetupView : UserControl
{
    public WalletSetupView(WalletSetupViewModel viewModel)
    {
        InitializeComponent();
        
        DataContext = viewModel;
        _viewModel = viewModel;
        WireSetupControls();

        // ── MOBILE SEED GRID FIX ──────────────────────────────────────
        if (IxlazaPlatform.IsMobile)
        {
            WelcomeBtn4.IsVisible = false;
            ApplyMobileSeedLayout();
            ApplyMobileGeneratingLayout();
        }
        // ─────────────────────────────────────────────────────────────
        
        WireRestoreLoadingCurtain(viewModel);

        // Hide camera QR scanner on platforms without camera support
        if (!QrCameraBridge.IsAvailable && ScanQrCameraButton != null)
        {
            ScanQrCameraButton.IsVisible = false;
        }
        
        viewModel.OnMnemonicGenerated += OnMnemonicGenerated;
        // Completion may be raised off the UI thread, so hiding the overlay is posted to the
        // dispatcher. A failure is logged rather than thrown, so the handoff still goes ahead.
        viewModel.OnSetupComplete += () => Dispatcher.UIThread.Post(() =>
        {
            // ── SAVING SCREEN → LOGIN HANDOFF ──
            // Profile creation + key persistence just finished. The setup window is
            // about to close and the login window will appear. Hide the saving overlay
            // here so it is not left on top of the password screen.
            try { QuantumLoadingOverlay.Hide(); } catch (System.Exception ex) { MelleVo.Core.Services.LogService.Instance.LogError("SETUP", "Hiding the saving overlay on completion failed", ex); }
        });
        
        // Subscribe to mode changes
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        
        // Subscribe to copy mnemonic request to copy actual mnemonic phrase
        viewModel.OnCopyMnemonicRequested += OnCopyMnemonicRequested;
        
        // Subscribe to copy Kyber key request
        viewModel.OnCopyKyberKeyRequested += OnCopyKyberKeyRequested;
        
        // Subscribe to USB import request
        viewModel.OnImportUSBRequested += OnImportUSBRequested;
        
        // Subscribe to view Kyber key request
        viewModel.OnViewKyberKeyRequested += OnViewKyberKeyRequested;
        
        // Subscribe to verify words request (6 random mnemonic words)
        viewModel.OnVerifyWordsRequested += OnVerifyWordsRequested;
        
        // Initialize Divine Tiger animation when loaded
        Loaded += (s, e) => {
            // Start animation immediately
            StartDivineTigerAnimation();
        };
        
        // Start/stop animation based on progress change
        viewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(MelleVo.Core.ViewModels.WalletSetupViewModel.SetupProgress))
            {
                // The scroll only runs while progress is strictly between 0 and 100. At 0 or at
                // 100 and above it is stopped.
                if (viewModel.SetupProgress > 0 && viewModel.SetupProgress < 100)
                {
                    StartTechDetailsAnimation();
                    StartCosmicTextScroll();
                }
                else
                {
                    StopCosmicTextScroll();
                }
            }
        };
    }
    
    private void StartCosmicTextScroll()
    {
        try
        {
            // Stops any running scroll first, because this runs on every progress change between 1
            // and 99 and would otherwise stack timers that each move the text.
            StopCosmicTextScroll();

            // Generate 100 random symbols
            var glyphs = new System.Text.StringBuilder();
            for (int i = 0; i < 100; i++)
            {
                glyphs.Append(_cosmicGlyphs[_uiRandom.Next(_cosmicGlyphs.Length)]);
                glyphs.Append(" "); // Add space between symbols
            }
            
            if (CosmicText != null)
            {
                CosmicText.Text = glyphs.ToString();
            }
            
            // Initialize position off-screen right (start from right side instead of left)
            _cosmicTextPosition = 500; // Start at right edge (500px from left, moving left)
            
            if (CosmicText != null)
            {
                Canvas.SetLeft(CosmicText, _cosmicTextPosition);
            }
            
            _cosmicTextTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16) // 60fps
            };
            
            _cosmicTextTimer.Tick += CosmicTextTimer_Tick;
            _cosmicTextTimer.Start();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[COSMIC] Animation start error: {ex.Message}");
        }
    }
    
    private void StopCosmicTextScroll()
    {
        _cosmicTextTimer?.Stop();
        _cosmicTextTimer = null;
    }
    
    private void CosmicTextTimer_Tick(object? sender, EventArgs e)
    {
        // Animate from right to left infinitely
        _cosmicTextPosition -= 12; // Move left
        
        // Reset when text goes off screen left, then restart from right
        if (_cosmicTextPosition < -1500) // Off screen left
        {
            // The glyph string is rebuilt on each wrap so successive passes show different text.
            _cosmicTextPosition = 500; // Reset to right side
            
            // Randomize text
            var glyphs = new System.Text.StringBuilder();
            for (int i = 0; i < 100; i++)
            {
                glyphs.Append(_cosmicGlyphs[_uiRandom.Next(_cosmicGlyphs.Length)]);
                glyphs.Append(" ");
            }
            if (CosmicText != null) CosmicText.Text = glyphs.ToString();
        }
        
        // Update position
        if (CosmicText != null)
        {
            Canvas.SetLeft(CosmicText, _cosmicTextPosition);
        }
    }
    
    private void StartTechDetailsAnimation()
    {
        var techTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };
        
        techTimer.Tick += (s, e) =>
        {
            // The timer stops itself once the mode leaves Loading or Creating. Every progress change
            // starts another one, so several of these timers can run together until then.
            if (_viewModel == null || _viewModel.CurrentMode is not (MelleVo.Core.ViewModels.SetupMode.Loading or MelleVo.Core.ViewModels.SetupMode.Creating))
            {
                techTimer.Stop();
                return;
            }
            
            // Update technical details based on progress
            var progress = _viewModel.GenerationProgress;
            
            if (EntropyBytesText != null)
            {
                // Maps progress 0..100 to 0..32 bytes in integer maths, so 50 shows 16. Math.Min
                // caps the value at 32 if progress ever goes above 100.
                int entropy = Math.Min(32, (progress * 32) / 100);
                EntropyBytesText.Text = $"Entropy bytes: {entropy}/32";
            }
            
            if (AddressAttemptsText != null)
            {
                // The attempts count is random display text and is not read from the view model.
                int attempts = _uiRandom.Next(100, 5000);
                AddressAttemptsText.Text = $"Address attempts: {attempts}";
            }
        };
        
        techTimer.Start();
    }
    
    // Helper methods to get bar arrays
    private Rectangle[] GetLeftBars() => new[] { BarL0, BarL1, BarL2, BarL3, BarL4, BarL5, BarL6, BarL7, BarL8, BarL9, BarL10, BarL11 };
    private Rectangle[] GetRightBars() => new[] { BarR0, BarR1, BarR2, BarR3, BarR4, BarR5, BarR6, BarR7, BarR8, BarR9, BarR10, BarR11 };
    private Rectangle[] GetBottomBars() => new[] { BarB0, BarB1, BarB2, BarB3, BarB4, BarB5, BarB6, BarB7, BarB8, BarB9, BarB10, BarB11 };
    private Ellipse[] GetOrbs() => new[] { Orb0, Orb1, Orb2, Orb3, Orb4, Orb5, Orb6, Orb7, Orb8, Orb9, Orb10, Orb11, Orb12, Orb13, Orb14, Orb15 };
    private Path[] GetThunderFlashes() => new[] { ThunderFlashLeft, ThunderFlashRight, ThunderFlashBottom };
    private Path[] GetThunderGlows() => new[] { ThunderGlowLeft, ThunderGlowRight, ThunderGlowBottom };
    
    private void StartDivineTigerAnimation()
    {
        // Resets every animation phase and counter so a restart always begins from the same state.
        _tigerFrame = 0;
        _glowPhase = 0;
        _scanLineY = 30;
        _scanDir = 1;
        _burstOpacity = 0;
        _thunderTimer = 0;
        _thunderFlashOpacity = 0;
        _thunderEdge = 0;
        _trinityGlowTimer = 0;
        _trinityGlowOpacity = 0;
        
        // Create triangular SAR bars along 3 edges
        CreateTrinityEdgeBars();
        
        // Initialize orbs
        for (int i = 0; i < 16; i++)
        {
            double rand = _uiRandom.NextDouble();
            int edge = _uiRandom.Next(3); // 0=left, 1=right, 2=bottom
            
            switch (edge)
            {
                case 0: // Left edge — centroid (200, 230), top (200, 30)
                    // Left-edge orbs move along the line from (200, 30) to (20, 330) as rand goes
                    // from 0 to 1. For example, rand = 0.5 gives (110, 180).
                    _orbX[i] = 200 + (-180) * rand;
                    _orbY[i] = 30 + 300 * rand;
                    break;
                case 1: // Right edge — centroid (200, 230), top (200, 30)
                    _orbX[i] = 200 + 180 * rand;
                    _orbY[i] = 30 + 300 * rand;
                    break;
                default: // Bottom edge — centroid (200, 230), bottom (20, 330) & (380, 330)
                    // Bottom-edge orbs spread along y = 330 from x = 20 to x = 380.
                    _orbX[i] = 20 + 360 * rand;
                    _orbY[i] = 330;
                    break;
            }
            
            // Velocity away from fixed centroid
            double dx = _orbX[i] - 200;
            double dy = _orbY[i] - 230;
            double dist = Math.Sqrt(dx * dx + dy * dy) + 0.01;
            double speed = 0.5 + _uiRandom.NextDouble() * 1.5;
            _orbVX[i] = (dx / dist) * speed;
            _orbVY[i] = (dy / dist) * speed - 0.3;
            _orbOpacity[i] = 0;
            _orbPhase[i] = _uiRandom.NextDouble() * Math.PI * 2;
        }
        
        // Initialize SAR bars
        for (int i = 0; i < 12; i++)
        {
            // All bar heights and targets start at the 10px baseline.
            _barHeightsL[i] = 10;
            _barHeightsR[i] = 10;
            _barHeightsB[i] = 10;
            _barTargetsL[i] = 10;
            _barTargetsR[i] = 10;
            _barTargetsB[i] = 10;
        }
        
        // A 33ms interval gives about 30 frames per second. A timer still running from an earlier
        // start is stopped, so only one drives the canvas.
        _divineTigerTimer?.Stop();
        _divineTigerTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _divineTigerTimer.Tick += DivineTigerTick;
        _divineTigerTimer.Start();
    }
    
    private void StopDivineTigerAnimation()
    {
        _divineTigerTimer?.Stop();
        _divineTigerTimer = null;
        
        // Clean up Trinity bars
        if (DivineTigerCanvas != null)
        {
            // Bars are removed from the canvas before the lists are cleared. Otherwise they would
            // stay drawn with no reference left to them.
            foreach (var bar in _trinityBarsLeft) DivineTigerCanvas.Children.Remove(bar);
            foreach (var bar in _trinityBarsRight) DivineTigerCanvas.Children.Remove(bar);
            foreach (var bar in _trinityBarsBottom) DivineTigerCanvas.Children.Remove(bar);
        }
        _trinityBarsLeft.Clear();
        _trinityBarsRight.Clear();
        _trinityBarsBottom.Clear();
    }
    
    private void CreateTrinityEdgeBars()
    {
        if (DivineTigerCanvas == null) return;

        // Remove old bars
        foreach (var bar in _trinityBarsLeft) DivineTigerCanvas.Children.Remove(bar);
        foreach (var bar in _trinityBarsRight) DivineTigerCanvas.Children.Remove(bar);
        foreach (var bar in _trinityBarsBottom) DivineTigerCanvas.Children.Remove(bar);
        _trinityBarsLeft.Clear();
        _trinityBarsRight.Clear();
        _trinityBarsBottom.Clear();

        // Edge 1: Left — from (200, 30) to (20, 330)
        double dx1 = 20 - 200, dy1 = 330 - 30;
        double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
        // Unit normal to the left edge, (-dy, dx)/len. With dx = -180, dy = 300 and len ≈ 349.9 it
        // is about (-0.857, -0.514), which pushes bars 2px up and left, off the edge line.
        double tnx1 = -dy1 / len1, tny1 = dx1 / len1;
        for (int j = 0; j < TRINITY_BARS_PER_EDGE; j++)
        {
            // t = (j + 0.5) / 22 places each bar at the midpoint of one of 22 equal slices of the
            // edge, so no bar sits on a corner. Example: j = 0 gives t ≈ 0.023, j = 21 gives t ≈
            // 0.977.
            double t = (j + 0.5) / TRINITY_BARS_PER_EDGE;
            double x = 200 + dx1 * t;
            double y = 30 + dy1 * t;
            var bar = new Rectangle
            {
                Width = 3, Height = 14,
                Fill = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                Opacity = 0.15,
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                RenderTransform = new RotateTransform(Math.Atan2(dy1, dx1) * 180 / Math.PI)
            };
            // Subtracting half the bar size (3x14) centres the rectangle on the offset point, and
            // the rotation turns it about its own centre.
            Canvas.SetLeft(bar, x + tnx1 * 2.0 - 1.5);
            Canvas.SetTop(bar, y + tny1 * 2.0 - 7);
            DivineTigerCanvas.Children.Add(bar);
            _trinityBarsLeft.Add(bar);
        }

        // Edge 2: Right — from (200, 30) to (380, 330)
        double dx2 = 380 - 200, dy2 = 330 - 30;
        double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
        // Unit normal to the right edge, (dy, -dx)/len, about (0.857, -0.514) here, so the right
        // bars lean outward the same way as the left ones.
        double tnx2 = dy2 / len2, tny2 = -dx2 / len2;
        for (int j = 0; j < TRINITY_BARS_PER_EDGE; j++)
        {
            double t = (j + 0.5) / TRINITY_BARS_PER_EDGE;
            double x = 200 + dx2 * t;
            double y = 30 + dy2 * t;
            var bar = new Rectangle
            {
                Width = 3, Height = 14,
                Fill = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                Opacity = 0.15,
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                RenderTransform = new RotateTransform(Math.Atan2(dy2, dx2) * 180 / Math.PI)
            };
            Canvas.SetLeft(bar, x + tnx2 * 2.0 - 1.5);
            Canvas.SetTop(bar, y + tny2 * 2.0 - 7);
            DivineTigerCanvas.Children.Add(bar);
            _trinityBarsRight.Add(bar);
        }

        // Edge 3: Bottom — from (20, 330) to (380, 330)
        for (int j = 0; j < TRINITY_BARS_PER_EDGE; j++)
        {
            double t = (j + 0.5) / TRINITY_BARS_PER_EDGE;
            double x = 20 + 360 * t;
            double y = 330;
            var bar = new Rectangle
            {
                Width = 3, Height = 14,
                Fill = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                Opacity = 0.15
            };
            // Bottom bars are not rotated and sit 1px below y = 330, so they hang just under the
            // base line.
            Canvas.SetLeft(bar, x - 1.5);
            Canvas.SetTop(bar, y + 1);
            DivineTigerCanvas.Children.Add(bar);
            _trinityBarsBottom.Add(bar);
        }
    }
}
