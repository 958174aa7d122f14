/*
 * Shows a confirmation panel that asks the user to send a fixed amount of 5 to a hard-coded burn
 * address, decorated with rising ember particles, flaring eye images and a countdown. On
 * construction it picks a flavour text, queries the wallet balance (retrying when it reads zero)
 * to enable or disable the burn button, shows a flame score and starts a 40 ms ember timer.
 * Clicking burn locks both buttons and runs a 5-second countdown, then `ExecuteBurn` re-checks the
 * balance, signs the transfer and submits it through the daemon service. On success it records the
 * transfer in local history, plays a closing animation and raises `BurnCompleted` with true.
 * Declining, by button or Escape, plays a red-then-black sequence, writes to the mining logs and
 * raises `BurnCompleted` with false, while burn failures return the panel to its idle state
 * without raising the event. Helper methods also synthesise WAV tones and play them through a
 * hidden PowerShell process.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelleVo.UI.Views.Dialogs
{
    public partial class FaithProofDialog : UserControl
    {
        #region Fields

        /// <summary>
        /// Taken from the shared `WalletService.Instance` in the constructor; every balance query,
        /// key operation and signature in this control goes through it.
        /// </summary>
        private readonly WalletService _walletService;
        /// <summary>
        /// Set by the first burn click and cleared only by `ResetState`, so clicks during the
        /// countdown or while the burn is in flight are ignored.
        /// </summary>
        private bool _isBurning;
        /// <summary>
        /// True while the pointer is over the burn button; each ember tick reads it to decide
        /// whether to compute the button centre and apply the pull force.
        /// </summary>
        private bool _isHoveringBurn;
        /// <summary>
        /// Live particles, each paired with an `Ellipse` on `EmberCanvas`; the list and the canvas
        /// children are added to and removed from together.
        /// </summary>
        private readonly List<EmberParticle> _embers = new();
        /// <summary>
        /// Null after `StopEmbers`; a new timer is created only by `StartEmbers`, which runs once
        /// from `SetupDialog`.
        /// </summary>
        private DispatcherTimer? _emberTimer;
        private readonly Random _rng = new();
        /// <summary>
        /// Caps live particles; `SpawnEmber` enforces it itself, so the second spawn attempt in a
        /// tick is skipped once the cap is reached.
        /// </summary>
        private const int MaxEmbers = 30;

        /// Heartbeat audio process — plays a low rhythmic thump while dialog is open
        private Process? _heartbeatProcess;
        /// <summary>
        /// Guards against starting a second heartbeat process; it is cleared when start fails and
        /// in `StopHeartbeat`.
        /// </summary>
        private bool _heartbeatPlaying = false;

        #endregion

        #region Eyes Flare (fade in/out on hover)

        /// <summary>
        /// One-shot flag: once the eye flare has run, later hovers over the burn button do not
        /// replay it for the lifetime of this control.
        /// </summary>
        private bool _eyesFired;
        private DispatcherTimer? _eyesFadeTimer;
        private double _eyesOpacity;
        private int _eyesFadePhase; // 0=in, 1=hold, 2=out

        #endregion

        #region Countdown

        /// <summary>
        /// Counts down from 5 in whole seconds; the burn starts on the tick that brings it to 0.
        /// </summary>
        private int _countdownValue;
        private DispatcherTimer? _countdownTimer;

        #endregion

        #region Events

        /// <summary>
        /// Raised only in two places: with true after a successful burn and the end of its
        /// animation, and with false at the end of the decline sequence; insufficient balance,
        /// signing failure, daemon rejection or an exception only reset the panel.
        /// </summary>
        public event EventHandler<bool>? BurnCompleted;

        #endregion

        #region Constructor

        public FaithProofDialog()
        {
            // Must run before `SetupDialog`, which reads and writes the named controls
            // (`BodyText`, `BurnButton`, `EmberCanvas` and others) created here.
            InitializeComponent();

            // Escape key to decline
            AddHandler(KeyDownEvent, OnEscapeKey, RoutingStrategies.Tunnel);

            // Use shared WalletService singleton
            _walletService = WalletService.Instance;

            // Work started here is not awaited: the balance check and flame score complete later,
            // so the burn button's state briefly reflects its markup defaults.
            SetupDialog();
        }

        #endregion

        #region Setup

        /// <summary>
        /// One entry is chosen at random per dialog instance by `SetupDialog`; the lines use
        /// newline characters, so the target text block presumably wraps on them.
        /// </summary>
        private static readonly string[] FlavorTexts = new[]
        {
            "The Sea watches. The pyre hungers.\nBurn 5 IXLAZA — etch your name into the chain.\nOne trial. One leap. No return.",
            "The void stirs. The chain demands tribute.\nFeed the flame — 5 IXLAZA to cross the threshold.\nHesitation is weakness.",
            "The ledger remembers. The pyre forgets nothing.\nBurn 5 IXLAZA — prove you are no phantom.\nThe faithful do not flinch.",
            "Fire separates believers from shadows.\nBurn 5 IXLAZA — the Funeral Pyre accepts no cowards.\nYour name, or your silence.",
            "The chain watches. Always watching.\nBurn 5 IXLAZA — the pyre demands proof.\nAsh is the only currency of truth."
        };

        /// <summary>
        /// Kicks off the asynchronous balance check and flame score without awaiting either, then
        /// starts the ember animation; the detach handler stops embers and the heartbeat when the
        /// control leaves the visual tree.
        /// </summary>
        private void SetupDialog()
        {
            // Set flavor text
            BodyText.Text = FlavorTexts[_rng.Next(FlavorTexts.Length)];

            // Check balance
            _ = CheckBalanceAsync();

            // Load flame sigil
            UpdateFlameSigil();

            // Start embers
            StartEmbers();

            // Lifecycle
            AttachedToVisualTree += (_, _) => { };
            // Stopping the ember timer here keeps it from ticking against a canvas that is no
            // longer displayed, and `StopHeartbeat` kills any audio process so it does not outlive
            // the panel.
            DetachedFromVisualTree += (_, _) =>
            {
                StopEmbers();
                StopHeartbeat();
            };
        }

        /// <summary>
        /// Makes at most three balance queries: one, then up to two more 2 s apart if the result is
        /// zero or negative, adding at most 4 s of waiting. For example, readings of 0, 0, 7.2
        /// enable the button on the third query.
        /// </summary>
        private async Task CheckBalanceAsync()
        {
            // Any exception, including one from the UI update, is only logged, leaving the button
            // in whatever state it already had.
            try
            {
                // Query daemon directly — not local cache — to get fresh balance
                var balance = await _walletService.GetBalanceAsync();
                Console.WriteLine($"[FAITH] Fresh balance from daemon: {balance:F4}");

                // Retry up to 2 more times if balance returned 0 (daemon might still be syncing)
                if (balance <= 0)
                {
                    // Breaks on the first positive reading; if all three readings are zero, the
                    // final zero is shown as insufficient.
                    for (int retry = 0; retry < 2; retry++)
                    {
                        await Task.Delay(2000);
                        balance = await _walletService.GetBalanceAsync();
                        Console.WriteLine($"[FAITH] Balance retry {retry + 1}: {balance:F4}");
                        if (balance > 0) break;
                    }
                }

                // Update UI on UI thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The 5.0 threshold equals the burn amount in `ExecuteBurn`; a balance of
                    // exactly 5 enables the button. The fee actually charged is not checked here.
                    if (balance >= 5.0m)
                    {
                        BurnButton.IsEnabled = true;
                        BurnButtonText.Text = "⊹ SACRIFICE 5 IXLAZA ⊹";
                    }
                    else
                    {
                        BurnButton.IsEnabled = false;
                        // Shows the balance that was read, to four decimals, for example
                        // "INSUFFICIENT (3.2500 IXLAZA)".
                        BurnButtonText.Text = $"INSUFFICIENT ({balance:F4} IXLAZA)";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FAITH] Balance check failed: {ex.Message}");
            }
        }

        /// <summary>
        /// This is `async void` and called without awaiting, so any failure is swallowed by the
        /// empty catch and the sigil keeps its markup values.
        /// </summary>
        private async void UpdateFlameSigil()
        {
            try
            {
                var flame = await _walletService.GetDaemonFlameScoreAsync();
                FlameSigilText.Text = flame.ToString();
                // Opacity climbs linearly from 0.3 at a score of 0 by 0.012 per point (25 gives
                // 0.6, 49 gives 0.888) and is fixed at 0.9 from 50 upward, so the two branches
                // nearly meet at the boundary.
                FlameSigilBorder.Opacity = flame >= 50 ? 0.9 : 0.3 + Math.Min(flame, 50UL) * 0.012;
            }
            catch { }
        }

        #endregion

        #region Embers

        private void StartEmbers()
        {
            // A 40 ms interval gives 25 ticks per second; each tick can spawn up to two embers and
            // moves every live one.
            _emberTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(40)
            };
            _emberTimer.Tick += EmberTimer_Tick;
            _emberTimer.Start();
        }

        private void StopEmbers()
        {
            _emberTimer?.Stop();
            _emberTimer = null;
        }

        /// <summary>
        /// Spawns nothing until the canvas has been laid out to at least 10×10 px, so the first
        /// ticks after construction may add no particles.
        /// </summary>
        private void SpawnEmber()
        {
            if (_embers.Count >= MaxEmbers) return;

            var width = EmberCanvas.Bounds.Width;
            var height = EmberCanvas.Bounds.Height;

            if (width < 10 || height < 10) return;

            // Sizes range over 2 to 5 px, and lifetimes follow from `Decay`: 0.003 to 0.009 per
            // tick means about 111 to 333 ticks, roughly 4.4 to 13.3 s at 40 ms.
            double size = 2 + (_rng.NextDouble() * 3);
            byte alpha = (byte)(180 + _rng.Next(75));
            byte g = (byte)(40 + _rng.Next(60));
            byte b = (byte)(_rng.Next(20));

            // In `FromArgb` the first argument is alpha, so every ember is drawn at a fixed alpha
            // of 180. The value in the variable named alpha (180 to 254) fills the red channel,
            // with green 40 to 99 and blue 0 to 19, giving orange-red tones.
            var dot = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(Color.FromArgb(180, alpha, g, b)),
                IsHitTestVisible = false
            };

            var startX = _rng.NextDouble() * width;
            // Each ember starts 5 px below the bottom edge and moves upward, since `SpeedY` is
            // negative (0.4 to 1.6 px per tick).
            var startY = height + 5;

            Canvas.SetLeft(dot, startX);
            Canvas.SetTop(dot, startY);
            EmberCanvas.Children.Add(dot);

            _embers.Add(new EmberParticle
            {
                Visual = dot,
                X = startX,
                Y = startY,
                SpeedY = -(0.4 + _rng.NextDouble() * 1.2),
                Drift = (_rng.NextDouble() - 0.5) * 0.6,
                Phase = _rng.NextDouble() * Math.PI * 2,
                Life = 1.0,
                Decay = 0.003 + _rng.NextDouble() * 0.006
            });
        }

        /// <summary>
        /// Runs every 40 ms on the UI thread: it tops up the particle pool, finds the burn button
        /// centre if hovered, then advances, fades and culls every ember.
        /// </summary>
        private void EmberTimer_Tick(object? sender, EventArgs e)
        {
            // Spawn new embers
            if (_embers.Count < MaxEmbers)
            {
                SpawnEmber();
                if (_rng.NextDouble() > 0.5) SpawnEmber();
            }

            // Get burn button center in canvas coords for repulsion
            double burnCx = double.NaN, burnCy = double.NaN;
            // NaN acts as the "no button influence" marker. It stays NaN when the pointer is not
            // over the button, the button has no size yet, or `TranslatePoint` returns null
            // because the two controls share no visual tree.
            if (_isHoveringBurn && BurnButton.Bounds.Width > 0)
            {
                try
                {
                    var pt = BurnButton.TranslatePoint(new Point(BurnButton.Bounds.Width / 2, BurnButton.Bounds.Height / 2), EmberCanvas);
                    if (pt.HasValue) { burnCx = pt.Value.X; burnCy = pt.Value.Y; }
                }
                catch { }
            }

            // The loop runs backwards so that `RemoveAt` on the current index does not shift the
            // ember due to be visited next.
            for (int i = _embers.Count - 1; i >= 0; i--)
            {
                var ember = _embers[i];

                // Wind drift with sinusoidal wobble
                ember.Phase += 0.08;
                ember.Y += ember.SpeedY;
                // Horizontal motion is a constant drift of up to ±0.3 px per tick plus a sine
                // wobble of amplitude 0.3 px. The phase advances 0.08 rad per tick, so one full
                // wobble takes about 79 ticks, roughly 3.1 s.
                ember.X += ember.Drift + Math.Sin(ember.Phase) * 0.3;
                ember.Life -= ember.Decay;

                // Repulsion from burn button — embers scatter to the sides
                if (!double.IsNaN(burnCx))
                {
                    // The offset is applied along the unit vector (dx/dist, dy/dist) from the
                    // ember to the button centre.
                    double dx = burnCx - ember.X;
                    double dy = burnCy - ember.Y;
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    // Embers within 5 px of the centre get no force, which also avoids dividing by
                    // a near-zero distance.
                    if (dist > 5)
                    {
                        // Force falls off with distance: 0.6 px per tick at distance 0 (approached
                        // near 5 px), 0.3 at 20 px and 0.1 at 100 px.
                        double force = 0.6 / (dist * 0.05 + 1);
                        ember.X += (dx / dist) * force;
                        ember.Y += (dy / dist) * force;
                    }
                }

                // Fade and fly out of view
                if (ember.Life <= 0 || ember.Y < -20)
                {
                    // The visual is removed from the canvas together with the list entry, so the
                    // two stay in step; an ember is culled once its life reaches 0 or it passes 20
                    // px above the top.
                    EmberCanvas.Children.Remove(ember.Visual);
                    _embers.RemoveAt(i);
                }
                else
                {
                    // Opacity tracks the remaining life linearly, so an ember fades out as it
                    // decays; the clamp keeps the value from going negative.
                    ember.Visual.Opacity = Math.Max(0, ember.Life);
                    Canvas.SetLeft(ember.Visual, ember.X);
                    Canvas.SetTop(ember.Visual, ember.Y);
                }
            }
        }

        /// <summary>
        /// Runs a three-phase tween every 30 ms. Fade-in adds 0.12 per tick, reaching 0.6 on the
        /// fifth tick, which is clamped to 0.55; the hold lasts one tick; fade-out subtracts 0.015
        /// per tick down to 0.06, about 33 ticks or roughly 1 s. The timer stops there, leaving
        /// both eye images faintly visible.
        /// </summary>
        private void FlareEyes()
        {
            if (_eyesFired) return;
            _eyesFired = true;
            _eyesOpacity = 0;
            _eyesFadePhase = 0;

            // Created only once per control because of the `_eyesFired` guard, so it is never
            // replaced while running.
            _eyesFadeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _eyesFadeTimer.Tick += (_, _) =>
            {
                switch (_eyesFadePhase)
                {
                    case 0: // Fade in fast
                        _eyesOpacity += 0.12;
                        if (_eyesOpacity >= 0.55)
                        {
                            _eyesOpacity = 0.55;
                            _eyesFadePhase = 1;
                        }
                        break;
                    case 1: // Hold briefly
                        // The hold lasts exactly one 30 ms tick, because the phase changes on the
                        // first tick that enters it.
                        _eyesFadePhase = 2;
                        break;
                    case 2: // Fade out slowly, leave faint presence
                        _eyesOpacity -= 0.015;
                        if (_eyesOpacity <= 0.06)
                        {
                            _eyesOpacity = 0.06;
                            // Stopping at 0.06 rather than 0 matches the faint resting opacity
                            // that `PlayThresholdAnimation` also leaves the eyes at.
                            _eyesFadeTimer?.Stop();
                        }
                        break;
                }

                EyesTopLeft.Opacity = _eyesOpacity;
                EyesBottomRight.Opacity = _eyesOpacity;
            };
            _eyesFadeTimer.Start();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Starts the pull force and the eye flare; the flare fires only on the first hover.
        /// </summary>
        private void BurnButton_PointerEntered(object? sender, PointerEventArgs e)
        {
            _isHoveringBurn = true;
            FlareEyes();
        }

        private void BurnButton_PointerExited(object? sender, PointerEventArgs e)
        {
            _isHoveringBurn = false;
        }

        /// <summary>
        /// Hides the main content behind the countdown overlay, so the user can neither cancel nor
        /// click again until `ResetState` runs or the dialog closes. Escape is also blocked,
        /// because it checks `CancelButton.IsEnabled`.
        /// </summary>
        private void BurnButton_Click(object? sender, RoutedEventArgs e)
        {
            if (_isBurning) return;
            _isBurning = true;

            // Disable buttons during countdown
            BurnButton.IsEnabled = false;
            CancelButton.IsEnabled = false;

            // Show countdown overlay
            CountdownOverlay.IsVisible = true;
            MainContent.IsVisible = false;

            // 5 second countdown
            _countdownValue = 5;
            // The number is shown immediately; the first tick one second later shows 4, so the
            // burn starts about 5 s after the click.
            CountdownNumber.Text = _countdownValue.ToString();

            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += CountdownTick;
            _countdownTimer.Start();
        }

        /// <summary>
        /// This is `async void`, so the timer cannot await it. The timer is stopped before awaiting
        /// `ExecuteBurn`, which keeps later ticks from starting a second burn while the first is in
        /// flight.
        /// </summary>
        private async void CountdownTick(object? sender, EventArgs e)
        {
            _countdownValue--;

            if (_countdownValue <= 0)
            {
                _countdownTimer?.Stop();
                CountdownNumber.Text = "⚛";
                CountdownTitle.Text = "BURNING...";

                // Execute the burn
                await ExecuteBurn();
            }
            else
            {
                CountdownNumber.Text = _countdownValue.ToString();
            }
        }

        /// <summary>
        /// The order of steps matters: balance re-check, key preparation, signing the binding
        /// string, public key lookup, wallet registration, then submission. On any failure it shows
        /// a short message for 2 s and calls `ResetState`; only the success path raises
        /// `BurnCompleted`.
        /// </summary>
        private async Task ExecuteBurn()
        {
            try
            {
                // Fresh balance check — drain window might have missed recent rewards
                var freshBalance = await _walletService.GetBalanceAsync();
                Console.WriteLine($"[FAITH] Pre-burn balance check: {freshBalance:F4}");
                // Balance is re-read because the figure from CheckBalanceAsync may be seconds old
                // by the end of the countdown. The 5.0m threshold must match amountIxlaza.
                if (freshBalance < 5.0m)
                {
                    CountdownTitle.Text = "INSUFFICIENT BALANCE";
                    await Task.Delay(2000);
                    ResetState();
                    return;
                }

                Console.WriteLine("[FAITH PROOF] Burn countdown complete — sending 5 IXLAZA to FuneralPyre");

                // Send real transaction to FuneralPyre
                var daemonService = DaemonHttpService.Instance;
                // The destination is a fixed literal; it appears in the signed binding string, in
                // the daemon call and in the saved history entry.
                var funeralPyreAddress = "SXFuneralPyre3715983247615082493175";
                var amountIxlaza = 5.0m;
                // The sender is whatever address the wallet service reports as current at the
                // moment the countdown ends.
                var fromAddress = _walletService.CurrentAddress;

                // Sign with primary SPHINCS+ key (same as normal SendTransactionAsync)
                await _walletService.EnsureSphincsKeyAsync(fromAddress);
                // These are .NET ticks (100 ns units since year 1, UTC), not Unix time. The same
                // value goes into the signed string and the daemon call, so the two must stay
                // identical.
                long timestamp = DateTimeOffset.UtcNow.Ticks;

                // Build TX string — includes timestamp for uniqueness across burns
                var bindingData = $"{fromAddress}:{funeralPyreAddress}:{amountIxlaza.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{timestamp}";
                var bindingBytes = Encoding.UTF8.GetBytes(bindingData);
                var (signature, runeScent) = _walletService.SignTxWithRunes(bindingBytes, fromAddress);

                // Both the signature and the accompanying value must be non-empty; either being
                // empty aborts before anything reaches the daemon.
                if (string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(runeScent))
                {
                    Console.WriteLine($"[FAITH PROOF] Signing failed");
                    CountdownTitle.Text = "SIGNING FAILED";
                    await Task.Delay(2000);
                    ResetState();
                    return;
                }

                // Derive the SPHINCS+ public key so daemon can verify
                var sphincsPubKey = _walletService.GetSphincsPublicKey(fromAddress);

                // Ensure sender wallet exists in daemon (required for grouped wallet validation)
                await _walletService.EnsureWalletRegisteredAsync(fromAddress);

                // The arguments are positional, so reordering them changes their meaning. A null
                // public key is sent as an empty string.
                var result = await daemonService.SendTransactionAsync(
                    fromAddress,
                    funeralPyreAddress,
                    amountIxlaza,
                    signature,
                    false,
                    timestamp,
                    runeScent,
                    sphincsPubKey ?? "",
                    true);

                // A null result is treated the same as an unsuccessful one; the error falls back
                // to "Unknown error".
                if (result != null && result.Success)
                {
                    Console.WriteLine($"[FAITH PROOF] Burn success: {result.TxHash}");
                    // Save burn TX to local persistent history so it shows in history page
                    try
                    {
                        // The history entry is built locally from the values sent, with the status
                        // set to Confirmed and the fee to 0, not read back from the chain. A null
                        // hash is stored as an empty string.
                        var burnTx = new Transaction
                        {
                            TxHash = result.TxHash ?? "",
                            FromAddress = fromAddress,
                            ToAddress = funeralPyreAddress,
                            Amount = amountIxlaza,
                            Fee = 0m,
                            Type = TransactionType.Send,
                            Status = TransactionStatus.Confirmed,
                            Privacy = PrivacyMode.Transparent,
                            Timestamp = DateTime.UtcNow,
                            CreatedAt = DateTime.UtcNow
                        };
                        await PersistentDataService.Instance.AddTransactionAsync(burnTx);
                        Console.WriteLine($"[FAITH PROOF] Burn saved to history: {result.TxHash}");
                    }
                    catch (Exception histEx)
                    {
                        // A history write failure is only logged: the burn has already succeeded,
                        // so the flag is still set and the event still fires.
                        Console.WriteLine($"[FAITH PROOF] Failed to save to history: {histEx.Message}");
                    }
                    // Mark blockchain as chosen — this unlocks Quick Send for the user
                    _walletService.SetBlockchainChosen(true);
                    // Awaited so that `BurnCompleted` fires only after the whole closing
                    // animation, several seconds later.
                    await PlayThresholdAnimation();
                    BurnCompleted?.Invoke(this, true);
                }
                else
                {
                    var error = result?.Error ?? "Unknown error";
                    Console.WriteLine($"[FAITH PROOF] Burn failed: {error}");
                    CountdownTitle.Text = "BURN FAILED";
                    await Task.Delay(2000);
                    ResetState();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FAITH PROOF] Burn exception: {ex.Message}");
                CountdownTitle.Text = "ERROR";
                await Task.Delay(2000);
                ResetState();
            }
        }

        /// <summary>
        /// Restores the idle layout and re-enables both buttons, regardless of what the balance now
        /// is. The countdown title text is left as it was.
        /// </summary>
        private void ResetState()
        {
            _isBurning = false;
            CountdownOverlay.IsVisible = false;
            MainContent.IsVisible = true;
            BurnButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }

        /// <summary>
        /// Takes roughly 6.5 s in total: about 0.5 s of red flashes (6 × 80 ms), a 4.4 s pause on
        /// the final text, and about 56 fade steps of 28 ms. The 20 spawn attempts are limited by
        /// the same 30-ember cap.
        /// </summary>
        private async Task PlayThresholdAnimation()
        {
            // Spawn a burst of embers
            for (int i = 0; i < 20; i++)
            {
                SpawnEmber();
            }

            // Flash eyes bright
            EyesTopLeft.Opacity = 0.8;
            EyesBottomRight.Opacity = 0.8;

            // Screen flash
            for (int i = 0; i < 6; i++)
            {
                // Each flash picks a dark red with a red channel of 10 to 29 and no green or blue,
                // then the backdrop settles to black.
                VoidBackdrop.Background = new SolidColorBrush(Color.FromArgb(255, (byte)(10 + _rng.Next(20)), 0, 0));
                await Task.Delay(80);
            }

            VoidBackdrop.Background = new SolidColorBrush(Colors.Black);

            // Final message
            CountdownTitle.Text = "FAITH PROVEN";
            CountdownTitle.Foreground = new SolidColorBrush(Color.Parse("#FFD700"));
            CountdownTitle.Opacity = 1;
            CountdownNumber.Text = "The fire is quenched, the sea remembers,\nthe sea embraces you.";
            CountdownNumber.FontSize = 14;
            CountdownNumber.Foreground = new SolidColorBrush(Color.Parse("#888888"));
            CountdownNumber.Opacity = 1;

            // Pass 1: ride on the text that's already displayed (even timing)
            await Task.Delay(4400);

            // Pass 2: fade out (quadratic ease) + float up
            double phase = 0;
            var titleMargin = CountdownTitle.Margin;
            var numMargin = CountdownNumber.Margin;
            // The phase advances 0.018 per step, so it reaches 1 on the 56th step. Easing as phase
            // squared keeps early motion slow; at phase 0.5 the title has risen 10 px and is at
            // 0.75 opacity.
            while (phase < 1.0)
            {
                phase += 0.018;
                if (phase > 1.0) phase = 1.0;
                var eased = phase * phase; // quadratic ease-in
                var floatUp = eased * 40; // float up 40px as it fades
                var floatUp2 = eased * 25; // subtle float on number
                CountdownTitle.Margin = new Thickness(titleMargin.Left, titleMargin.Top - floatUp, titleMargin.Right, titleMargin.Bottom);
                CountdownNumber.Margin = new Thickness(numMargin.Left, numMargin.Top - floatUp2, numMargin.Right, numMargin.Bottom);
                CountdownTitle.Opacity = 1.0 - eased;
                // The message text only fades to 0.15 at the end (1 − 0.85), while the title fades
                // to 0.
                CountdownNumber.Opacity = 1.0 - eased * 0.85;
                await Task.Delay(28); // slightly slower = more graceful
            }

            // Reset positions for cleanup (dialog will close anyway)
            CountdownTitle.Margin = titleMargin;
            CountdownNumber.Margin = numMargin;
            CountdownTitle.Opacity = 1;
            CountdownNumber.Opacity = 1;

            // Keep eyes visible at a subtle glow so she "watches"
            EyesTopLeft.Opacity = 0.06;
            EyesBottomRight.Opacity = 0.06;
        }

        /// <summary>
        /// This is `async void` and takes roughly 7.5 s: 0.4 s of flashes, about 2 s of text
        /// fade-in and a 5 s hold, before the event fires with false. Buttons are disabled first so
        /// neither a click nor Escape can start it twice.
        /// </summary>
        private async void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            // Punishment: screen fills with bleeding red, then blackness
            Console.WriteLine("[FAITH PROOF] User declined — punishment animation");

            BurnButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            // Only embers stop here; the heartbeat process is stopped by the detach handler when
            // the control leaves the visual tree.
            StopEmbers();

            // Red tint overlay on the decline card
            DeclineOverlay.IsVisible = true;
            DeclineText.Opacity = 0;

            // Flash red multiple times then darken
            for (int i = 0; i < 4; i++)
            {
                // Dark reds with a red channel of 20 to 49, four flashes of 100 ms each.
                DeclineOverlay.Background = new SolidColorBrush(Color.FromArgb(255, (byte)(20 + _rng.Next(30)), 0, 0));
                await Task.Delay(100);
            }

            // Then darken to black
            DeclineOverlay.Background = new SolidColorBrush(Colors.Black);

            // Text slowly creeps in
            for (double opacity = 0; opacity <= 0.6; opacity += 0.015)
            {
                // Steps of 0.015 every 50 ms take about 40 steps, roughly 2 s, to reach 0.6; with
                // floating-point accumulation the last step may land just above 0.6 and be
                // skipped.
                DeclineText.Opacity = opacity;
                await Task.Delay(50);
            }

            // Hold in darkness
            await Task.Delay(5000);

            // Log to mining tab + mining logs on decline
            try
            {
                // When no mining view model is current, nothing is logged and the decline
                // continues; any exception is only written to the console so the event still
                // fires.
                var vm = MiningViewModel.Current;
                if (vm != null)
                {
                    // The same two lines go to both the mining log text and the log message
                    // collection, stamped with local time.
                    vm.MiningLog += $"\n[{DateTime.Now:HH:mm:ss}] 💀 No sacrifice to the pyre is NPC-like behavior — grouped mining is stopping.";
                    vm.MiningLog += $"\n[{DateTime.Now:HH:mm:ss}] 🌊 Restart anytime, but remember… the Sea remembers.";
                    // Also push to auto mining log
                    vm.LogMessages.Add($"[{DateTime.Now:HH:mm:ss}] 💀 No sacrifice to the pyre is NPC-like behavior — grouped mining is stopping.");
                    vm.LogMessages.Add($"[{DateTime.Now:HH:mm:ss}] 🌊 Restart anytime, but remember… the Sea remembers.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FAITH] Failed to log decline: {ex.Message}");
            }

            BurnCompleted?.Invoke(this, false);
        }

        #endregion

        #region Heartbeat Audio

        /// <summary>
        /// Plays a low heartbeat thump on a loop while Quantum Faith Proof dialog is open.
        /// Uses PowerShell + System.Windows.Media.MediaPlayer with synthetic WAV data.
        /// </summary>
        private void StartHeartbeat()
        {
            // The flag is set before the attempt so that a second call is ignored, and cleared in
            // the catch if starting fails.
            if (_heartbeatPlaying) return;
            _heartbeatPlaying = true;

            try
            {
                // Generate a heartbeat WAV: two soft impacts (lub-dub)
                // Sample rate 22050, mono 16-bit
                var wavData = GenerateHeartbeatWav();
                // A fixed file name in the temp folder means every start overwrites the same file.
                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixlaza_faith_heartbeat.wav");
                File.WriteAllBytes(tempPath, wavData);
                // Doubling single quotes escapes them inside the PowerShell single-quoted string
                // that the script builds around the path.
                var escapedPath = tempPath.Replace("'", "''");

                // Use PowerShell MediaPlayer to loop — runs async, non-blocking
                var script = $@"
Add-Type -AssemblyName PresentationCore
$p = New-Object System.Windows.Media.MediaPlayer
$p.Open([Uri]'{escapedPath}')
$p.Volume = 0.08
$p.Play()
$p.MediaEnded.Add({{ $p.Position = [TimeSpan]::Zero; $p.Play() }})
while($true){{ Start-Sleep -Seconds 1 }}
";
                // `-EncodedCommand` expects Base64 of UTF-16LE text, which is what
                // `Encoding.Unicode` produces. This avoids quoting the multi-line script on the
                // command line.
                var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                _heartbeatProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-WindowStyle Hidden -EncodedCommand {encoded}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FAITH] Heartbeat start failed: {ex.Message}");
                _heartbeatPlaying = false;
            }
        }

        /// <summary>
        /// Clears the flag first so the heartbeat can be restarted even if killing the process
        /// throws; a process that has already exited is just released.
        /// </summary>
        private void StopHeartbeat()
        {
            _heartbeatPlaying = false;
            try
            {
                if (_heartbeatProcess != null && !_heartbeatProcess.HasExited)
                {
                    _heartbeatProcess.Kill();
                }
            }
            catch { }
            _heartbeatProcess = null;
        }

        /// <summary>
        /// Generates a 1.25-second heartbeat WAV at 22050Hz, 16-bit PCM.
        /// Two thumps: lub (55Hz) then dub (lower, 45Hz), spaced 120ms apart.
        /// </summary>
        private byte[] GenerateHeartbeatWav()
        {
            int sampleRate = 22050;
            int beatsPerMinute = 48; // 48 BPM = 1.25s per beat cycle
            // 22050 × 60 / 48 = 27562.5, which integer division truncates to 27562 samples, so the
            // clip loops once per beat.
            int totalSamples = (sampleRate * 60) / beatsPerMinute;
            short[] samples = new short[totalSamples];

            for (int i = 0; i < totalSamples; i++)
            {
                double t = (double)i / sampleRate;
                double val = 0;

                // Lub: 0 - 0.06s, 55Hz, amplitude 0.7
                if (t < 0.06)
                {
                    // A half-sine envelope rises from 0 to 1 and back to 0 across the 60 ms
                    // window, so each thump starts and ends at silence without clicks.
                    double env = Math.Sin(t / 0.06 * Math.PI); // bell shape
                    val = Math.Sin(2 * Math.PI * 55 * t) * env * 0.7;
                }
                // Dub: 0.12 - 0.17s, 45Hz, amplitude 0.5
                else if (t >= 0.12 && t < 0.17)
                {
                    double localT = t - 0.12;
                    double env = Math.Sin(localT / 0.05 * Math.PI);
                    // The carrier uses the absolute time t while the envelope uses the time since
                    // 0.12 s; samples outside both windows stay at 0.
                    val = Math.Sin(2 * Math.PI * 45 * t) * env * 0.5;
                }

                // The peak of 0.7 × 12000 = 8400 stays well inside the 16-bit range of ±32767, so
                // the cast cannot overflow.
                samples[i] = (short)(val * 12000);
            }

            return BuildWav(samples, sampleRate);
        }

        #region Rumble Sound

        /// <summary>
        /// Play a low ringing rumble — two sine waves at sub-bass frequencies,
        /// 2.5s with slow envelope fade. Deep shake/earthquake feel.
        /// </summary>
        private void PlayRumble()
        {
            // Failures to write the file or start the process are only logged. The started process
            // is not kept, so nothing stops it early; its script sleeps 3 s and then exits.
            try
            {
                var wavData = GenerateRumbleWav();
                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixlaza_faith_rumble.wav");
                File.WriteAllBytes(tempPath, wavData);
                var escapedPath = tempPath.Replace("'", "''");

                var script = $@"
Add-Type -AssemblyName PresentationCore
$p = New-Object System.Windows.Media.MediaPlayer
$p.Open([Uri]'{escapedPath}')
$p.Volume = 0.12
$p.Play()
Start-Sleep -Seconds 3
";
                var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-WindowStyle Hidden -EncodedCommand {encoded}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex2)
            {
                Console.WriteLine($"[FAITH] Rumble failed: {ex2.Message}");
            }
        }

        private byte[] GenerateRumbleWav()
        {
            int sampleRate = 22050;
            // 2.5 × 22050 gives 55125 samples. A half-sine envelope over the full 2.5 s rises and
            // falls once.
            int totalSamples = (int)(2.5 * sampleRate);
            short[] samples = new short[totalSamples];
            Random rng = new Random();

            for (int i = 0; i < totalSamples; i++)
            {
                double t = (double)i / sampleRate;
                double env = Math.Sin(t / 2.5 * Math.PI); // bell envelope
                // Two low sine waves + occasional crackle
                double val = Math.Sin(2 * Math.PI * 35 * t) * 0.5 +
                             Math.Sin(2 * Math.PI * 50 * t) * 0.3;
                // Crackle
                double crackle = (rng.NextDouble() < 0.03) ? (rng.NextDouble() - 0.5) * 0.4 : 0;
                // The largest possible value is (0.5 + 0.3 + 0.2) × 10000 = 10000, so the short
                // cast cannot overflow. About 3 % of samples get a random crackle of up to ±0.2.
                samples[i] = (short)((val + crackle) * env * 10000);
            }

            return BuildWav(samples, sampleRate);
        }

        #endregion

        /// <summary>
        /// Writes a standard 44-byte header for mono 16-bit PCM followed by the samples.
        /// `BinaryWriter` writes little-endian values, as the WAV format requires.
        /// </summary>
        private static byte[] BuildWav(short[] samples, int sampleRate)
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);

            // Two bytes per 16-bit sample; for the heartbeat, 27562 samples give 55124 data bytes.
            int dataSize = samples.Length * 2;
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after its own 8 bytes: the 4-byte "WAVE" tag, the
            // 24-byte format chunk and the 8-byte data chunk header make 36, plus the data.
            w.Write(36 + dataSize);
            w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt "));
            w.Write(16);
            w.Write((short)1);      // PCM
            w.Write((short)1);      // Mono
            w.Write(sampleRate);
            // Byte rate = sample rate × block align (2 bytes per mono 16-bit frame), so 44100
            // bytes per second at 22050 Hz.
            w.Write(sampleRate * 2); // byte rate
            w.Write((short)2);      // block align
            w.Write((short)16);     // bits per sample
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(dataSize);

            foreach (var s in samples)
                w.Write(s);

            return ms.ToArray();
        }

        #endregion

        #region Keyboard

        /// <summary>
        /// Registered with tunnel routing, so the panel sees Escape before child controls can
        /// handle it. The key is marked handled even when Cancel is disabled, which makes Escape do
        /// nothing during the countdown or the decline sequence.
        /// </summary>
        private void OnEscapeKey(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (CancelButton?.IsEnabled == true)
                    CancelButton_Click(this, new RoutedEventArgs());
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Mutable per-particle state updated in place by the ember tick. `X` and `Y` are canvas
        /// coordinates in pixels, `SpeedY` and `Drift` are pixels per tick, `Phase` is in radians,
        /// and `Life` runs from 1 down to 0 by `Decay` each tick.
        /// </summary>
        private class EmberParticle
        {
            public Ellipse Visual { get; set; } = null!;
            public double X { get; set; }
            public double Y { get; set; }
            public double SpeedY { get; set; }
            public double Drift { get; set; }
            public double Phase { get; set; }
            public double Life { get; set; }
            public double Decay { get; set; }
        }

        #endregion
    }
}
