/*
 * Plays a timed overlay animation after a send, then reveals the amount, the transaction hash and
 * an optional proof token, with copy and done buttons. ShowAsync stores the values, rebuilds
 * particles, rays, rings and shatter symbols on their canvases, and resets every element to its
 * starting size, opacity and transform. RunAnimationSequence then starts each stage as an
 * unawaited task at fixed millisecond offsets, so the stages overlap. Each stage is a frame loop
 * that computes an eased progress value, writes sizes, positions, opacity or transforms through
 * Dispatcher.UIThread, and pauses 15–25 ms between frames. Named controls are looked up only when
 * the control is attached to the visual tree, and a control that is not found is skipped by null
 * checks.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MelleVo.Core.Services;
using MelleVo.UI.Services; // Added for ThemeService
using System.Collections.Generic;
using System.Threading.Tasks;
using MelleVo.Core.Helpers;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Input;
using System.Linq;

namespace MelleVo.UI.Controls
{
    public partial class QuantumSendAnimation : UserControl
    {
        /// <summary>
        /// Callback supplied to ShowAsync and awaited by Done_Click after the overlay is hidden; it
        /// stays null when no callback is given.
        /// </summary>
        private Func<Task>? _onClose;
        private Border? _rootOverlay;
        private Ellipse? _voidHole;
        private Ellipse? _warpRing;
        private Canvas? _particleCanvas;
        private Canvas? _shatterCanvas;
        private Grid? _coinContainer;
        private Ellipse? _physicalCoin;
        private Ellipse? _lightBurst;
        private Ellipse? _bigBangRing;
        private Grid? _spiralGrid;
        private Grid? _checkmarkContainer;
        private Path? _checkPath;
        private Path? _checkGlowOuter;
        private Path? _checkGlowMid;
        private StackPanel? _txPanel;
        private StackPanel? _buttonPanel;
        private TextBlock? _amountText;
        private SelectableTextBlock? _txHashText;
        private TextBlock? _copyButtonText;
        private StackPanel? _proofPanel;
        private SelectableTextBlock? _proofTokenText;
        private TextBlock? _copyProofButtonText;
        private TextBlock? _sentTitle;
        private TextBlock? _amountLabel;
        private TextBlock? _txHashLabel;
        private TextBlock? _proofTokenLabel;
        private TextBlock? _doneButtonText;

        // Mobile: fewer particles and fewer diamond shapes to keep the
        // per-frame cost low on phones.
        private static readonly bool _lite = IxlazaPlatform.IsMobile;
        /// <summary>
        /// Particles created per show: 96 on mobile and 369 elsewhere. Each one gets its own appear
        /// task and is moved every frame of the suck stage.
        /// </summary>
        private readonly int _particleCount = IxlazaPlatform.IsMobile ? 96 : 369;

        /// <summary>
        /// A fixed seed gives each new instance the same random layout. The generator is shared by
        /// every builder and kept across shows, so a second ShowAsync on the same instance
        /// continues the sequence and lays things out differently.
        /// </summary>
        private readonly Random _random = new Random(369);
        /// <summary>
        /// Parallel to _particleData: entry i of both lists describes the same particle, and the
        /// animators index them together.
        /// </summary>
        private readonly List<Control> _particles = new List<Control>();
        /// <summary>
        /// Per particle: angle in radians, starting radius in pixels from the centre, a duration in
        /// milliseconds used to stagger its appearance, its size, and whether it was drawn as a
        /// polygon.
        /// </summary>
        private readonly List<(double angle, double startRadius, double duration, double size, bool isPentagon)> _particleData = new();
        /// <summary>
        /// Rays and rings are filled by CreateSpiralRays and read only by AnimateSpiralAppear.
        /// </summary>
        private readonly List<Line> _spiralRays = new List<Line>();
        private readonly List<Ellipse> _fibonacciRings = new List<Ellipse>();

        /// <summary>
        /// Start offsets and durations in milliseconds from the start of RunAnimationSequence. Only
        /// the START values and PARTICLE_SPIN_DURATION drive timing. Each stage's real length comes
        /// from its frame count times its delay; for example, 30 frames × 20 ms = 600 ms for the
        /// void opening.
        /// </summary>
        private const int PARTICLE_APPEAR_START = 0;
        private const int PARTICLE_SPIN_DURATION = 800;
        private const int VOID_OPEN_START = 300;
        private const int VOID_OPEN_DURATION = 600;
        private const int PARTICLE_SUCK_START = 500;
        private const int PARTICLE_SUCK_DURATION = 800;
        private const int LIGHT_BURST_START = 1100;
        private const int LIGHT_BURST_DURATION = 400;
        private const int SPIRAL_APPEAR_START = 1200;
        private const int SPIRAL_DURATION = 1000;
        private const int BIG_BANG_START = 1400;
        private const int BIG_BANG_DURATION = 600;
        private const int CHECKMARK_START = 1600;
        private const int CHECKMARK_DURATION = 800;
        private const int TX_PANEL_START = 2200;
        private const int TX_PANEL_DURATION = 500;

        /// <summary>
        /// Last values passed to ShowAsync. The copy handlers read _txHash and _proofToken; a null
        /// proof token is stored as an empty string.
        /// </summary>
        private string _amount = "";
        private string _txHash = "";
        private string _proofToken = "";
        /// <summary>
        /// Parallel lists: symbol i and its (angle, distance, rotation) are written together in
        /// CreateShatterSymbols and read by index in AnimateCoinShatter.
        /// </summary>
        private readonly List<TextBlock> _shatterSymbols = new List<TextBlock>();
        private readonly List<(double angle, double distance, double rotation)> _shatterData = new List<(double, double, double)>();

        public QuantumSendAnimation()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Caches the named XAML controls each time the control joins the visual tree. ShowAsync
        /// called before this leaves the fields null, and every stage that needs them then does
        /// nothing.
        /// </summary>
        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _rootOverlay = this.FindControl<Border>("RootOverlay");
            _voidHole = this.FindControl<Ellipse>("VoidHole");
            _warpRing = this.FindControl<Ellipse>("WarpRing");
            _particleCanvas = this.FindControl<Canvas>("ParticleCanvas");
            _shatterCanvas = this.FindControl<Canvas>("ShatterCanvas");
            _coinContainer = this.FindControl<Grid>("CoinContainer");
            _physicalCoin = this.FindControl<Ellipse>("PhysicalCoin");
            _lightBurst = this.FindControl<Ellipse>("LightBurst");
            _bigBangRing = this.FindControl<Ellipse>("BigBangRing");
            _spiralGrid = this.FindControl<Grid>("SpiralCanvas");
            _checkmarkContainer = this.FindControl<Grid>("CheckmarkContainer");
            _checkPath = this.FindControl<Path>("CheckPath");
            _checkGlowOuter = this.FindControl<Path>("CheckGlowOuter");
            _checkGlowMid = this.FindControl<Path>("CheckGlowMid");
            _txPanel = this.FindControl<StackPanel>("TxPanel");
            _buttonPanel = this.FindControl<StackPanel>("ButtonPanel");
            _amountText = this.FindControl<TextBlock>("AmountText");
            _txHashText = this.FindControl<SelectableTextBlock>("TxHashText");
            _copyButtonText = this.FindControl<TextBlock>("CopyButtonText");
            _proofPanel = this.FindControl<StackPanel>("ProofPanel");
            _proofTokenText = this.FindControl<SelectableTextBlock>("ProofTokenText");
            _copyProofButtonText = this.FindControl<TextBlock>("CopyProofButtonText");
            _sentTitle = this.FindControl<TextBlock>("SentTitle");
            _amountLabel = this.FindControl<TextBlock>("AmountLabel");
            _txHashLabel = this.FindControl<TextBlock>("TxHashLabel");
            _proofTokenLabel = this.FindControl<TextBlock>("ProofTokenLabel");
            _doneButtonText = this.FindControl<TextBlock>("DoneButtonText");
            // Labels are refreshed on every attach, so a language change takes effect the next
            // time the control is attached.
            ApplyLocalizedLabels();
            // Mobile: fit the animation into the phone width once the
            // named controls exist.
            if (IxlazaPlatform.IsMobile)
            {
                // Runs after the lookups because it resizes controls held in the cached fields.
                ApplyMobileFit();
            }
        }

        /// <summary>
        /// Mobile polish: shrinks the 340x340 animation area so it fits the
        /// screen width and trims the oversized proof button. Desktop layout
        /// is untouched.
        /// </summary>
        private void ApplyMobileFit()
        {
            // Any failure here is logged and swallowed, leaving the desktop sizes in place instead
            // of breaking attachment.
            try
            {
                var anim = this.FindControl<Grid>("AnimationContainer");
                if (anim != null)
                {
                    // The particle, shatter and ray code still positions around (170, 170), the
                    // centre of the full-size area; only the container box shrinks here.
                    anim.Width = 240;
                    anim.Height = 240;
                    // Shrink the animation row to match so no dead space
                    // remains above the result panel.
                    if (anim.Parent is Grid rootGrid && rootGrid.RowDefinitions.Count == 4)
                    {
                        // 244 leaves 4 pixels over the 240-pixel animation box. The change applies
                        // only when the parent grid has exactly four rows, so any other layout is
                        // left untouched.
                        rootGrid.RowDefinitions[0].Height = new GridLength(244);
                    }
                }
                var proofBtn = this.FindControl<Button>("CopyProofButton");
                if (proofBtn != null)
                {
                    proofBtn.Height = 30;
                    proofBtn.HorizontalAlignment = HorizontalAlignment.Center;
                    proofBtn.Padding = new Avalonia.Thickness(14, 0);
                    proofBtn.Margin = new Avalonia.Thickness(0, 6, 0, 0);
                }
                if (_copyProofButtonText != null) _copyProofButtonText.FontSize = 11.5;

                // Result panel: the copy/done buttons share a row and
                // auto-size to their text, so nothing is cut off on
                // either side.
                if (_buttonPanel != null)
                {
                    // Bottom margin adds the shell's safe-area inset plus 16 pixels so the buttons
                    // clear the phone's bottom edge.
                    _buttonPanel.Margin = new Avalonia.Thickness(0, 12, 0,
                        MelleVo.UI.Views.Mobile.MobileShellView.SafeAreaBottom + 16);
                    foreach (var b in _buttonPanel.Children.OfType<Button>())
                    {
                        // NaN width means the width is unset, so each button measures to its text;
                        // clearing MinWidth lets it shrink below any XAML minimum.
                        b.Width = double.NaN;  // auto-size to text
                        b.Height = 48;
                        b.MinWidth = 0;
                        b.Padding = new Avalonia.Thickness(18, 0);
                    }
                }
                // Nullable fields are listed as they stand; the type test skips a null or a
                // control of another type, and the cap of 300 makes long hash and token text wrap.
                foreach (Control c in new Control[] { _txHashText, _proofTokenText })
                {
                    if (c is SelectableTextBlock stb) stb.MaxWidth = 300;
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("SEND-ANIM", "Mobile fit failed", ex);
            }
        }

        /// <summary>
        /// Fills each found label from the language service by key; the icon prefixes are prepended
        /// in code, not taken from the translations.
        /// </summary>
        private void ApplyLocalizedLabels()
        {
            var lang = LanguageService.Instance;
            if (_sentTitle != null) _sentTitle.Text = lang.Get("transaction_sent_title");
            if (_amountLabel != null) _amountLabel.Text = lang.Get("transaction_amount_label");
            if (_txHashLabel != null) _txHashLabel.Text = lang.Get("transaction_tx_hash_label");
            // The proof and copy labels here must match the texts the copy handlers restore after
            // their "Copied!" flash.
            if (_proofTokenLabel != null) _proofTokenLabel.Text = "🧩 " + lang.Get("transaction_proof_token_label");
            if (_copyProofButtonText != null) _copyProofButtonText.Text = "📋 " + lang.Get("transaction_copy_proof");
            if (_copyButtonText != null) _copyButtonText.Text = "📋 " + lang.Get("transaction_copy_tx");
            if (_doneButtonText != null) _doneButtonText.Text = "✓ " + lang.Get("transaction_done");
        }

        /// <summary>
        /// Returns after the last stage has been started, about 2200 ms in, not when the result
        /// panel has finished fading in.
        /// </summary>
        public async Task ShowAsync(string amount, string txHash, Func<Task>? onClose = null, string? proofToken = null)
        {
            _amount = amount;
            _txHash = txHash;
            // A null token is treated like an empty one, which hides the proof panel and later
            // makes CopyProof_Click do nothing.
            _proofToken = proofToken ?? "";
            _onClose = onClose;

            // Update TX details
            if (_amountText != null)
            {
                _amountText.Text = amount;
            }
            if (_txHashText != null)
            {
                _txHashText.Text = txHash;
            }
            if (_proofPanel != null)
            {
                bool hasProof = !string.IsNullOrEmpty(_proofToken);
                _proofPanel.IsVisible = hasProof;
                // Opacity starts at 0 even when the panel is visible, so it takes up layout space
                // but stays invisible until AnimateTxPanel fades it in.
                _proofPanel.Opacity = 0; // hidden initially; animated in TX_PANEL_START
                if (hasProof && _proofTokenText != null) _proofTokenText.Text = _proofToken;
            }

            // Builders run before the reset so the reset also covers the freshly created shatter
            // symbols. Each builder clears its canvas and lists first, so repeated shows never
            // stack old shapes.
            ApplyThemeColors();
            CreateParticles();
            CreateSpiralRays();
            CreateShatterSymbols();
            ResetAnimationStates();

            // The overlay is shown only after every element has been reset, so the previous run's
            // final frame is never drawn.
            if (_rootOverlay != null)
            {
                _rootOverlay.IsVisible = true;
                _rootOverlay.Opacity = 1;
            }
            await RunAnimationSequence();
        }

        /// <summary>
        /// Puts every stage element back to its first-frame state: burst, ring and void shapes at
        /// zero size, panels at zero opacity, and the coin at full size.
        /// </summary>
        private void ResetAnimationStates()
        {
            if (_voidHole != null)
            {
                _voidHole.Width = 0;
                _voidHole.Height = 0;
                _voidHole.Opacity = 0;
            }
            if (_warpRing != null)
            {
                _warpRing.Width = 0;
                _warpRing.Height = 0;
                _warpRing.Opacity = 0;
            }
            if (_lightBurst != null)
            {
                _lightBurst.Width = 0;
                _lightBurst.Height = 0;
                _lightBurst.Opacity = 0;
            }
            if (_bigBangRing != null)
            {
                _bigBangRing.Width = 0;
                _bigBangRing.Height = 0;
                _bigBangRing.Opacity = 0;
            }
            if (_spiralGrid != null)
            {
                _spiralGrid.Opacity = 0;
            }
            if (_checkmarkContainer != null)
            {
                _checkmarkContainer.Opacity = 0;
            }
            if (_txPanel != null)
            {
                _txPanel.Opacity = 0;
            }
            if (_proofPanel != null)
            {
                _proofPanel.Opacity = 0;
            }
            if (_buttonPanel != null)
            {
                _buttonPanel.Opacity = 0;
            }

            foreach (var symbol in _shatterSymbols)
            {
                symbol.Opacity = 0;
            }

            // The coin ends the collapse stage scaled to about 5% and nearly transparent, so it
            // must be restored to scale 1, rotation 0 and opacity 1 before it can be shown again.
            if (_coinContainer != null)
            {
                _coinContainer.Opacity = 1;
                var transformGroup = new TransformGroup();
                transformGroup.Children.Add(new ScaleTransform(1, 1));
                transformGroup.Children.Add(new RotateTransform(0));
                _coinContainer.RenderTransform = transformGroup;
            }

            if (_checkmarkContainer != null)
            {
                var transformGroup = new TransformGroup();
                // Zero scale and -720 degrees are the same starting values that AnimateCheckmark
                // sets again, so the checkmark cannot flash at full size between reset and that
                // stage.
                transformGroup.Children.Add(new ScaleTransform(0, 0));
                transformGroup.Children.Add(new RotateTransform(-720));
                _checkmarkContainer.RenderTransform = transformGroup;
            }
        }

        /// <summary>
        /// Only the two glow strokes are themed here; particles, rays, rings and shatter symbols
        /// choose their own colours from the same theme flag when they are built.
        /// </summary>
        private void ApplyThemeColors()
        {
            bool isCrimson = ThemeService.Instance.IsCrimsonDominionEnabled;

            if (_checkGlowOuter != null)
            {
                // The second argument of SolidColorBrush is the brush opacity; the transparency
                // comes from the alpha byte in each parsed colour.
                _checkGlowOuter.Stroke = new SolidColorBrush(isCrimson ? Color.Parse("#3CDC1438") : Color.Parse("#3C32B4FF"), 1);
            }
            if (_checkGlowMid != null)
            {
                _checkGlowMid.Stroke = new SolidColorBrush(isCrimson ? Color.Parse("#78FF5064") : Color.Parse("#7864DCFF"), 1);
            }
        }

        /// <summary>
        /// Lays particles on a spiral around (170, 170). Particle i is turned 137.508 degrees
        /// further than particle i-1 and pushed outward in proportion to i. For i = 0 the base
        /// radius is 5 px; for the last of 369 it is about 29.9 px. That keeps them near the centre
        /// before the suck stage.
        /// </summary>
        private void CreateParticles()
        {
            if (_particleCanvas == null) return;

            _particleCanvas.Children.Clear();
            _particles.Clear();
            _particleData.Clear();

            double centerX = 170;
            double centerY = 170;

            bool isCrimson = ThemeService.Instance.IsCrimsonDominionEnabled;
            Color c1 = isCrimson ? Color.Parse("#FF5064") : Color.Parse("#00C8FF");
            Color c2 = Color.Parse("#FFC850");
            Color c3 = Colors.White;

            for (int i = 0; i < _particleCount; i++)
            {
                double baseAngle = i * 137.508 * Math.PI / 180.0;
                // yOffset runs from 0 up to just under 1 and sets both the radius and the
                // duration. Outer particles get longer durations, from 300 ms for i = 0 up to
                // almost 900 ms plus up to 200 ms of noise.
                double yOffset = (double)i / _particleCount;
                double baseRadius = 5.0 + yOffset * 25.0;
                // Up to ±0.15 radians of angle jitter and ±5 px of radius jitter keep the spiral
                // from looking perfectly regular.
                double angle = baseAngle + (_random.NextDouble() - 0.5) * 0.3;
                double radiusNoise = (_random.NextDouble() - 0.5) * 10.0;
                double startRadius = baseRadius + radiusNoise;
                double startX = centerX + Math.Cos(angle) * startRadius;
                double startY = centerY + Math.Sin(angle) * startRadius;
                // On desktop about 60% of particles become polygons (random > 0.4); on mobile
                // about 22% (random > 0.78).
                bool isPentagon = _random.NextDouble() > (_lite ? 0.78 : 0.4);
                double baseSize = _random.NextDouble() * 4.0 + 2.0;
                // Used only as a stagger: AnimateParticlesAppear waits a third of it, so appear
                // delays run from 100 ms to roughly 366 ms.
                double duration = 300 + yOffset * 600 + _random.NextDouble() * 200;

                Control particle;
                if (isPentagon)
                {
                    // Four points make a diamond that is taller above its origin (1.5 × size) than
                    // below it (1 × size).
                    var poly = new Avalonia.Controls.Shapes.Polygon { Points = new AvaloniaList<Avalonia.Point> {
                        new Avalonia.Point(0, -baseSize * 1.5),
                        new Avalonia.Point(baseSize * 0.7, 0),
                        new Avalonia.Point(0, baseSize),
                        new Avalonia.Point(-baseSize * 0.7, 0)
                    } };
                    poly.Fill = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                        GradientStops = {
                            new GradientStop(c3, 0),
                            new GradientStop(c1, 0.4),
                            new GradientStop(c2, 1)
                        } };
                    poly.Opacity = 0;
                    poly.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
                    // Only polygons get a RotateTransform. AnimateParticlesSuck spins a particle
                    // only when it finds one, so ellipses never rotate.
                    poly.RenderTransform = new RotateTransform(_random.NextDouble() * 360);
                    particle = poly;
                }
                else
                {
                    var ellipse = new Ellipse { Width = baseSize, Height = baseSize };
                    ellipse.Fill = new RadialGradientBrush {
                        GradientStops = {
                            new GradientStop(c3, 0),
                            new GradientStop(c1, 0.5),
                            new GradientStop(Color.FromArgb(0, c1.R, c1.G, c1.B), 1)
                        } };
                    ellipse.Opacity = 0;
                    particle = ellipse;
                }

                Canvas.SetLeft(particle, startX);
                Canvas.SetTop(particle, startY);
                _particleCanvas.Children.Add(particle);
                _particles.Add(particle);
                // The stored radius equals startRadius above, so the suck stage can rebuild each
                // starting point exactly from angle and radius.
                _particleData.Add((angle, baseRadius + radiusNoise, duration, baseSize, isPentagon));
            }
        }

        /// <summary>
        /// Builds 89 rays spaced evenly at about 4.04 degrees and five concentric rings. All start
        /// invisible and at zero length; AnimateSpiralAppear grows and fades them in.
        /// </summary>
        private void CreateSpiralRays()
        {
            if (_spiralGrid == null) return;

            _spiralGrid.Children.Clear();
            _spiralRays.Clear();
            _fibonacciRings.Clear();

            bool isCrimson = ThemeService.Instance.IsCrimsonDominionEnabled;

            double GOLDEN_RATIO = 1.618033988749895;
            int fibonacciRayCount = 89;

            for (int i = 0; i < fibonacciRayCount; i++)
            {
                double angle = i * (360.0 / fibonacciRayCount);
                double radianAngle = angle * Math.PI / 180.0;
                // Length varies between 80 and 150 px with the sine of three golden-ratio turns of
                // the angle; at angle 0 the ray is 80 px long.
                double rayLength = 80 + 70 * Math.Abs(Math.Sin(radianAngle * GOLDEN_RATIO * 3));
                // Alpha swings between 130 and 230 with i: i = 0 gives 180, and i = 3 gives about
                // 180 + 50 × sin 1.5 ≈ 229.
                byte opacity = (byte)(180 + 50 * Math.Sin(i * 0.5));

                Color rayColor = isCrimson
                    ? Color.FromArgb(opacity, 255, 200, 100)
                    : Color.FromArgb(opacity, 160, 220, 255);

                var ray = new Line {
                    StartPoint = new Avalonia.Point(0, 0),
                    EndPoint = new Avalonia.Point(0, 0),
                    Stroke = new SolidColorBrush(rayColor, 1),
                    StrokeThickness = 1.8,
                    StrokeLineCap = PenLineCap.Round,
                    Opacity = 0,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute),
                    RenderTransform = new RotateTransform(angle),
                    Tag = rayLength
                };
                _spiralGrid.Children.Add(ray);
                _spiralRays.Add(ray);
            }

            // Radii are in pixels, so diameters run from 30 to 180; ring alpha falls by 30 per
            // ring, from 200 down to 80.
            double[] ringRadii = new double[] { 15, 25, 40, 60, 90 };
            for (int i = 0; i < ringRadii.Length; i++)
            {
                Color ringColor = isCrimson
                    ? Color.FromArgb((byte)(200 - i * 30), 255, 190, 80)
                    : Color.FromArgb((byte)(200 - i * 30), 140, 210, 255);

                var ring = new Ellipse {
                    Width = ringRadii[i] * 2,
                    Height = ringRadii[i] * 2,
                    Stroke = new SolidColorBrush(ringColor, 1),
                    StrokeThickness = 1.5,
                    Opacity = 0,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                _spiralGrid.Children.Add(ring);
                _fibonacciRings.Add(ring);
            }
        }

        /// <summary>
        /// Creates 33 symbols stacked at the canvas centre, each with a random outward angle
        /// (evenly spaced about 10.9 degrees apart, ±0.15 rad jitter), a distance of 80–140 px and
        /// a total spin value of ±360 degrees.
        /// </summary>
        private void CreateShatterSymbols()
        {
            if (_shatterCanvas == null) return;

            _shatterCanvas.Children.Clear();
            _shatterSymbols.Clear();
            _shatterData.Clear();

            double centerX = 170;
            double centerY = 170;
            int symbolCount = 33;
            bool isCrimson = ThemeService.Instance.IsCrimsonDominionEnabled;

            for (int i = 0; i < symbolCount; i++)
            {
                double angle = (i * 360.0 / symbolCount) * Math.PI / 180.0 + (_random.NextDouble() - 0.5) * 0.3;
                double distance = 80 + _random.NextDouble() * 60;
                double rotation = (_random.NextDouble() - 0.5) * 720;

                byte r, g, b;
                double colorRand = _random.NextDouble();
                if (isCrimson)
                {
                    // Crimson colours run from (255, 215, 100) at colorRand 0 towards (200, 80,
                    // 150). The other theme runs from (255, 215, 0) towards (0, 200, 255). The
                    // NextDouble range [0, 1) keeps every channel inside 0–255.
                    r = (byte)(255 - colorRand * 55);
                    g = (byte)(215 - colorRand * 135);
                    b = (byte)(100 + colorRand * 50);
                }
                else
                {
                    r = (byte)(255 - colorRand * 255);
                    g = (byte)(215 - colorRand * 15);
                    b = (byte)(colorRand * 255);
                }

                var symbol = new TextBlock {
                    Text = "𖥂",
                    FontSize = 14 + _random.NextDouble() * 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(r, g, b), 1),
                    Opacity = 0,
                    RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                    RenderTransform = new TransformGroup {
                        Children = { new ScaleTransform(1, 1), new RotateTransform(_random.NextDouble() * 360) }
                    }
                };

                // The −10 px offset roughly centres the glyph on the middle point; the same offset
                // is applied every frame in AnimateCoinShatter.
                Canvas.SetLeft(symbol, centerX - 10);
                Canvas.SetTop(symbol, centerY - 10);
                _shatterCanvas.Children.Add(symbol);
                _shatterSymbols.Add(symbol);
                _shatterData.Add((angle, distance, rotation));
            }
        }

        /// <summary>
        /// Started from AnimateCoinCollapse at its 20th frame. It flies each symbol outward over 50
        /// frames of about 16 ms, then hides them all.
        /// </summary>
        private async Task AnimateCoinShatter()
        {
            // Skipped when no symbols were built. In that case the sound is not played either.
            if (_shatterCanvas == null || _shatterSymbols.Count == 0) return;

            SoundService.PlayShatterSoundAsync();
            double centerX = 170;
            double centerY = 170;

            await Dispatcher.UIThread.InvokeAsync(() => {
                foreach (var symbol in _shatterSymbols) symbol.Opacity = 1;
            });

            for (int frame = 0; frame < 50; frame++)
            {
                double progress = frame / 50.0;
                // Ease-out movement: at frame 25 (progress 0.5) a symbol has covered 75% of its
                // distance.
                double easedMove = 1 - Math.Pow(1 - progress, 2);
                // Fading starts only in the second half. Opacity goes from 1 at frame 25 down to
                // 0.04 at frame 49, and the final pass sets it to 0.
                double easedFade = progress > 0.5 ? (progress - 0.5) * 2 : 0;

                await Dispatcher.UIThread.InvokeAsync(() => {
                    for (int i = 0; i < _shatterSymbols.Count; i++)
                    {
                        var symbol = _shatterSymbols[i];
                        var (angle, distance, rotation) = _shatterData[i];
                        
                        double currentDist = distance * easedMove;
                        double posX = centerX + Math.Cos(angle) * currentDist - 10;
                        double posY = centerY + Math.Sin(angle) * currentDist - 10;

                        Canvas.SetLeft(symbol, posX);
                        Canvas.SetTop(symbol, posY);

                        if (symbol.RenderTransform is TransformGroup tg && tg.Children.Count > 1)
                        {
                            if (tg.Children[1] is RotateTransform rot)
                            {
                                // Each frame adds 3% of the symbol's rotation value, so over 50
                                // frames it turns 1.5 times that value on top of its random
                                // starting angle.
                                rot.Angle += rotation * 0.03;
                            }
                            if (tg.Children[0] is ScaleTransform scale)
                            {
                                // Scale shrinks towards 0.7 as the symbol reaches its full
                                // distance.
                                scale.ScaleX = 1 - (easedMove * 0.3);
                                scale.ScaleY = 1 - (easedMove * 0.3);
                            }
                        }

                        symbol.Opacity = 1 - easedFade;
                    }
                });
                await Task.Delay(16);
            }

            await Dispatcher.UIThread.InvokeAsync(() => {
                foreach (var symbol in _shatterSymbols) symbol.Opacity = 0;
            });
        }

        /// <summary>
        /// Starts each stage without awaiting it, so stages overlap, and waits only the gap to the
        /// next start offset: 300, 200, 600, 100, 200, 200 and 600 ms. The returned task completes
        /// once the result-panel stage has started.
        /// </summary>
        private async Task RunAnimationSequence()
        {
            _ = AnimateParticlesAppear();
            await Task.Delay(VOID_OPEN_START);
            _ = AnimateVoidOpen();
            await Task.Delay(PARTICLE_SUCK_START - VOID_OPEN_START);
            _ = AnimateParticlesSuck();
            // Collapse starts together with the suck stage at 500 ms, so the shatter it launches
            // at its 20th frame begins about 420 ms later.
            _ = AnimateCoinCollapse();
            await Task.Delay(LIGHT_BURST_START - PARTICLE_SUCK_START);
            _ = AnimateLightBurst();
            await Task.Delay(SPIRAL_APPEAR_START - LIGHT_BURST_START);
            _ = AnimateSpiralAppear();
            await Task.Delay(BIG_BANG_START - SPIRAL_APPEAR_START);
            _ = AnimateBigBang();
            await Task.Delay(CHECKMARK_START - BIG_BANG_START);
            _ = AnimateCheckmark();
            await Task.Delay(TX_PANEL_START - CHECKMARK_START);
            _ = AnimateTxPanel();
        }

        private async Task AnimateParticlesAppear()
        {
            for (int i = 0; i < _particles.Count; i++)
            {
                var particle = _particles[i];
                var data = _particleData[i];
                // Each particle waits on the thread pool for its own delay, so the UI write must
                // go through the dispatcher. The longest delay, about 366 ms, ends before the suck
                // stage starts at 500 ms.
                _ = Task.Run(async () => {
                    await Task.Delay((int)data.duration / 3);
                    await Dispatcher.UIThread.InvokeAsync(() => {
                        particle.Opacity = 0.8;
                    });
                });
            }
            // Finishing this delay changes nothing on screen; the caller discards the task anyway.
            await Task.Delay(PARTICLE_SPIN_DURATION);
        }

        private async Task AnimateVoidOpen()
        {
            if (_voidHole != null)
            {
                // The hole grows to 180 px with a cubic ease-out. The warp ring then expands to
                // 200 px while fading from 0.6, about 500 ms after the hole stops.
                for (int frame = 0; frame < 30; frame++)
                {
                    double progress = frame / 30.0;
                    double eased = 1 - Math.Pow(1 - progress, 3);
                    await Dispatcher.UIThread.InvokeAsync(() => {
                        _voidHole.Width = 180 * eased;
                        _voidHole.Height = 180 * eased;
                        _voidHole.Opacity = eased;
                    });
                    await Task.Delay(20);
                }
            }
            if (_warpRing != null)
            {
                for (int frame = 0; frame < 25; frame++)
                {
                    double progress = frame / 25.0;
                    await Dispatcher.UIThread.InvokeAsync(() => {
                        _warpRing.Width = 200 * progress;
                        _warpRing.Height = 200 * progress;
                        _warpRing.Opacity = 0.6 * (1 - progress);
                    });
                    await Task.Delay(20);
                }
            }
        }

        private async Task AnimateParticlesSuck()
        {
            if (_particleCanvas == null) return;

            double centerX = 170;
            double centerY = 170;

            for (int frame = 0; frame < 40; frame++)
            {
                double progress = frame / 40.0;
                double eased = progress * progress * progress;
                // Each frame rebuilds the starting point from the stored angle and radius rather
                // than reading the canvas position, so the cubic ease pulls particles from their
                // true start towards the centre.
                await Dispatcher.UIThread.InvokeAsync(() => {
                    for (int i = 0; i < _particles.Count; i++)
                    {
                        var particle = _particles[i];
                        var data = _particleData[i];
                        double posX = centerX + Math.Cos(data.angle) * data.startRadius;
                        double posY = centerY + Math.Sin(data.angle) * data.startRadius;
                        double newX = posX + (centerX - posX) * eased;
                        double newY = posY + (centerY - posY) * eased;

                        Canvas.SetLeft(particle, newX);
                        Canvas.SetTop(particle, newY);
                        // Opacity follows the same ease, dropping from 0.8 to about 0.11 on the
                        // last frame.
                        particle.Opacity = 0.8 * (1 - eased);

                        if (particle.RenderTransform is RotateTransform rot) {
                            rot.Angle += 15;
                        }
                    }
                });
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Replaces the reset transform with fresh instances held in locals, so the frame loop can
        /// update them without casting through the group.
        /// </summary>
        private async Task AnimateCoinCollapse()
        {
            if (_coinContainer == null) return;

            var scaleTransform = new ScaleTransform(1, 1);
            var rotateTransform = new RotateTransform(0);
            _coinContainer.RenderTransform = new TransformGroup { Children = { scaleTransform, rotateTransform } };

            for (int frame = 0; frame < 40; frame++)
            {
                double progress = frame / 40.0;
                // Quadratic ease: at frame 20 the coin is at 75% scale and has turned 90 degrees;
                // by frame 39 it is at about 5% scale and close to a full turn.
                double eased = progress * progress;
                await Dispatcher.UIThread.InvokeAsync(() => {
                    scaleTransform.ScaleX = 1 - eased;
                    scaleTransform.ScaleY = 1 - eased;
                    rotateTransform.Angle = 360 * eased;
                    _coinContainer.Opacity = 1 - eased;
                });
                await Task.Delay(20);

                // Launched once and not awaited, so the shatter runs alongside the rest of the
                // collapse.
                if (frame == 20) _ = AnimateCoinShatter();
            }
        }

        private async Task AnimateLightBurst()
        {
            if (_lightBurst == null) return;

            for (int frame = 0; frame < 20; frame++)
            {
                double progress = frame / 20.0;
                await Dispatcher.UIThread.InvokeAsync(() => {
                    _lightBurst.Width = 400 * progress;
                    _lightBurst.Height = 400 * progress;
                    // Opacity climbs to 0.9 over the first 30% of the frames, restarts at 1 and
                    // falls to about 0.07 by frame 19; the final write sets it to 0.
                    _lightBurst.Opacity = progress < 0.3 ? progress * 3 : 1 - (progress - 0.3) / 0.7;
                });
                await Task.Delay(20);
            }
            await Dispatcher.UIThread.InvokeAsync(() => _lightBurst.Opacity = 0);
        }

        private async Task AnimateSpiralAppear()
        {
            if (_spiralGrid == null) return;
            // The grid becomes visible at once while its rays and rings are still at zero length
            // and opacity.
            _spiralGrid.Opacity = 1;

            for (int frame = 0; frame < 40; frame++)
            {
                double progress = frame / 40.0;
                double eased = 1 - Math.Pow(1 - progress, 3);
                await Dispatcher.UIThread.InvokeAsync(() => {
                    for (int i = 0; i < _spiralRays.Count; i++)
                    {
                        var ray = _spiralRays[i];
                        if (ray.Tag is double rayLength) {
                            // Negative Y points the unrotated ray upward; the ray's
                            // RotateTransform then turns it to its own angle.
                            ray.EndPoint = new Avalonia.Point(0, -rayLength * eased);
                            ray.Opacity = eased * 0.8;
                        }
                    }
                    for (int i = 0; i < _fibonacciRings.Count; i++) {
                        // Ring i stops at 1 − 0.15i of the eased value, so the outer ring reaches
                        // 0.4 while the inner ring reaches 1.
                        _fibonacciRings[i].Opacity = eased * (1 - i * 0.15);
                    }
                });
                await Task.Delay(25);
            }

            // After 1000 ms of growth the whole grid fades over 20 × 25 ms; opacity is left near
            // 0.05 on the last frame.
            for (int frame = 0; frame < 20; frame++)
            {
                double progress = frame / 20.0;
                await Dispatcher.UIThread.InvokeAsync(() => _spiralGrid.Opacity = 1 - progress);
                await Task.Delay(25);
            }
        }

        private async Task AnimateBigBang()
        {
            if (_bigBangRing == null) return;

            for (int frame = 0; frame < 30; frame++)
            {
                double progress = frame / 30.0;
                double eased = 1 - Math.Pow(1 - progress, 2);
                await Dispatcher.UIThread.InvokeAsync(() => {
                    _bigBangRing.Width = 350 * eased;
                    _bigBangRing.Height = 350 * eased;
                    // Stroke thins from 6 px to about 1.9 px as the ring expands to 350 px;
                    // opacity follows the same rise-and-fall curve as the light burst.
                    _bigBangRing.StrokeThickness = 6 * (1 - progress * 0.7);
                    _bigBangRing.Opacity = progress < 0.3 ? progress * 3 : 1 - (progress - 0.3) / 0.7;
                });
                await Task.Delay(20);
            }
        }

        private async Task AnimateCheckmark()
        {
            if (_checkmarkContainer == null) return;

            // Hiding the void hole here clears the centre for the checkmark.
            if (_voidHole != null) _voidHole.Opacity = 0;

            var checkScale = new ScaleTransform(0, 0);
            var checkRotate = new RotateTransform(-720);
            _checkmarkContainer.RenderTransform = new TransformGroup { Children = { checkScale, checkRotate } };
            _checkmarkContainer.Opacity = 1;

            for (int frame = 0; frame < 40; frame++)
            {
                double progress = frame / 40.0;
                double eased = 1 - Math.Pow(1 - progress, 3);
                await Dispatcher.UIThread.InvokeAsync(() => {
                    checkScale.ScaleX = eased;
                    checkScale.ScaleY = eased;
                    // The checkmark unwinds two full turns while scaling up with a cubic ease-out,
                    // ending at about 0 degrees and a scale of 1.
                    checkRotate.Angle = -720 + 720 * eased;
                    if (_checkPath != null) _checkPath.Opacity = eased;
                    if (_checkGlowOuter != null) _checkGlowOuter.Opacity = eased * 0.6;
                    if (_checkGlowMid != null) _checkGlowMid.Opacity = eased * 0.8;
                });
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Slides and fades in three parts one after another: the transaction panel rises 30 px,
        /// then the proof panel (only when it is visible) rises 20 px, then the buttons rise 20 px.
        /// </summary>
        private async Task AnimateTxPanel()
        {
            var txTranslate = new TranslateTransform(0, 30);
            var buttonTranslate = new TranslateTransform(0, 20);
            if (_txPanel != null) _txPanel.RenderTransform = txTranslate;
            if (_buttonPanel != null) _buttonPanel.RenderTransform = buttonTranslate;

            for (int frame = 0; frame < 25; frame++)
            {
                double progress = frame / 25.0;
                double eased = 1 - Math.Pow(1 - progress, 3);
                await Dispatcher.UIThread.InvokeAsync(() => {
                    if (_txPanel != null) _txPanel.Opacity = eased;
                    txTranslate.Y = 30 * (1 - eased);
                });
                await Task.Delay(20);
            }

            // Proof panel pops in (slightly faster, after tx panel) when a token is present
            if (_proofPanel != null && _proofPanel.IsVisible)
            {
                var proofTranslate = new TranslateTransform(0, 20);
                _proofPanel.RenderTransform = proofTranslate;
                for (int frame = 0; frame < 20; frame++)
                {
                    double progress = frame / 20.0;
                    double eased = 1 - Math.Pow(1 - progress, 3);
                    await Dispatcher.UIThread.InvokeAsync(() => {
                        _proofPanel.Opacity = eased;
                        proofTranslate.Y = 20 * (1 - eased);
                    });
                    await Task.Delay(15);
                }
            }

            for (int frame = 0; frame < 20; frame++)
            {
                double progress = frame / 20.0;
                double eased = 1 - Math.Pow(1 - progress, 3);
                await Dispatcher.UIThread.InvokeAsync(() => {
                    if (_buttonPanel != null) _buttonPanel.Opacity = eased;
                    buttonTranslate.Y = 20 * (1 - eased);
                });
                await Task.Delay(15);
            }
        }

        /// <summary>
        /// As an async void handler, this catch is where clipboard failures are handled. The button
        /// shows "Copied!" for 1.5 s, then returns to the localized label.
        /// </summary>
        private async void CopyTx_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                // Nothing happens when the window has no clipboard or the hash is empty.
                if (clipboard != null && !string.IsNullOrEmpty(_txHash))
                {
                    await clipboard.SetTextAsync(_txHash);
                    if (_copyButtonText != null)
                    {
                        _copyButtonText.Text = "✓ Copied!";
                        await Task.Delay(1500);
                        _copyButtonText.Text = "📋 " + LanguageService.Instance.Get("transaction_copy_tx");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[QUANTUM] Clipboard copy failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Works the same way as CopyTx_Click, but copies the proof token and restores the proof
        /// button's label.
        /// </summary>
        private async void CopyProof_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null && !string.IsNullOrEmpty(_proofToken))
                {
                    await clipboard.SetTextAsync(_proofToken);
                    if (_copyProofButtonText != null)
                    {
                        _copyProofButtonText.Text = "✓ Copied!";
                        await Task.Delay(1500);
                        _copyProofButtonText.Text = "📋 " + LanguageService.Instance.Get("transaction_copy_proof");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[QUANTUM] Proof clipboard copy failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The overlay is hidden before the callback runs, so the animation closes at once even
        /// while the callback is still working.
        /// </summary>
        private async void Done_Click(object? sender, RoutedEventArgs e)
        {
            if (_rootOverlay != null)
            {
                _rootOverlay.IsVisible = false;
            }

            // Await the wallet refresh so the balance shown on the wallet page
            // is already updated before the user taps WALLET.
            if (_onClose != null)
            {
                Console.WriteLine("[QUANTUM] Executing async close callback (balance refresh)...");
                await _onClose();
                Console.WriteLine("[QUANTUM] Async close callback complete");
            }
        }

        /// <summary>
        /// Hides the overlay without running the close callback, unlike Done_Click.
        /// </summary>
        public void Hide()
        {
            if (_rootOverlay != null)
            {
                _rootOverlay.IsVisible = false;
            }
        }
    }
}
