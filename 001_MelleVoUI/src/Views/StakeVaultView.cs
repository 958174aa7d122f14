/*
 * Runs the stake vault page's visual effects by stepping shape and transform properties in timed
 * loops, setting values and then awaiting Task.Delay on each pass, so speed comes from step counts
 * times per-step delays. Most methods first check that the controls or transforms they touch are
 * present and return quietly when they are not. The looping effects (outer glow, progress sweep,
 * lock bounce) run until their CancellationToken is cancelled, and their token-aware delays end
 * them by throwing a cancellation exception to whoever awaits them. PlayLockSuccessAnimation
 * awaits its stages one after another inside one try/catch, while the shockwave and seal flash are
 * started without await so they overlap the step that follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MelleVo.Core.Models;
using MelleVo.Core.Helpers;
using MelleVo.Core.Services;
using MelleVo.UI.ViewModels;

namespace MelleVo.UI.Views
{
    /// <summary>
    /// StakeVaultView — Time-locked savings vault page
    /// </summary>
    public partial class StakeVaultView : UserControl
    {
        // ========== Single Path Rotation Animation ==========
        private async Task AnimateSingleMechanicalRotation(double startAngle, double endAngle, int durationMs, System.Threading.CancellationToken token)
        {
            // Plays one dial turn over 71 angle updates, using an easing curve in four joined
            // pieces: a quartic slow start to 6% of the travel, an ease-out main spin to 94%, a
            // linear overshoot to 102% and a settle back to 100%. For 0 to 360 degrees the peak is
            // near 367 degrees; at i = 35 (linear 0.5), p is about 0.559, eased about 0.769 and
            // the angle about 276.7 degrees.
            if (_vaultSpinTransform == null) return;

            // Per-step delay is durationMs / steps by integer division, so 2100 ms gives 30 ms per
            // step and anything under 70 ms gives no wait; the loop runs 0..70 inclusive, adding
            // one extra step.
            int steps = 70;
            double range = endAngle - startAngle;

            for (int i = 0; i <= steps && !token.IsCancellationRequested; i++)
            {
                double linear = (double)i / steps;
                double eased;
                if (linear < 0.12)
                    eased = System.Math.Pow(linear / 0.12, 4) * 0.06; // Slow start
                else if (linear < 0.80)
                {
                    double p = (linear - 0.12) / 0.68;
                    eased = 0.06 + (1 - System.Math.Pow(1 - p, 2)) * 0.88; // Main spin, ease-out
                }
                else if (linear < 0.92)
                {
                    double p = (linear - 0.80) / 0.12;
                    eased = 0.94 + p * 0.08; // Slight overshoot
                }
                else
                {
                    double p = (linear - 0.92) / 0.08;
                    eased = 1.02 - p * 0.02; // Settle back to the end angle
                }
                // Keeps the eased fraction within 0 to 1.03; the four pieces themselves stay
                // between 0 and 1.02.
                eased = System.Math.Max(0, System.Math.Min(eased, 1.03));

                _vaultSpinTransform.Angle = startAngle + range * eased;
                // If the token is cancelled during this wait, Task.Delay throws, so the snap to
                // endAngle below is skipped and the exception goes to the caller; cancellation
                // caught by the loop check instead falls through to the snap.
                await Task.Delay(durationMs / steps, token);
            }

            // Pins the exact end angle, since the last eased value reaches 1.0 only up to
            // floating-point rounding.
            _vaultSpinTransform.Angle = endAngle;
        }


        // ========== Rotation End Flash Effect ==========
        private async Task AnimateRotationFlash()
        {
            // Fades the flash over nine steps of 18 ms (about 162 ms), opacity 0.9 to 0 and
            // thickness 9 to 1; the first pass already replaces the thickness of 8 set just before
            // with 9. It takes no token, so once started it always runs to the end.
            if (_vaultRotationFlash == null) return;

            _vaultRotationFlash.Opacity = 0.9;
            _vaultRotationFlash.StrokeThickness = 8;

            for (int i = 8; i >= 0; i--)
            {
                double fade = i / 8.0;
                _vaultRotationFlash.Opacity = 0.9 * fade;
                _vaultRotationFlash.StrokeThickness = 8 * fade + 1;
                await Task.Delay(18);
            }

            _vaultRotationFlash.Opacity = 0; // Flash complete, silently hide
        }

        // ========== Neon Confirm Ring Pulse ==========
        // Fade in → breathing ×3 (shockwave on the first) → flash ×5 → stay visible
        private async Task AnimateNeonConfirmPulse(System.Threading.CancellationToken token)
        {
            // The center dot is lit first so it stays bright through the whole pulse;
            // ResetConfirmRings later returns it to 0.5.
            if (_vaultCenterDot != null) _vaultCenterDot.Opacity = 1;

            if (_vaultNeonConfirmRing != null)
            {
                // Quick fade in, preparing for breathing
                _vaultNeonConfirmRing.StrokeThickness = 4;
                // Fade-in of 11 steps at 20 ms, opacity 0 to 1 over about 220 ms.
                for (int ease = 0; ease <= 10 && !token.IsCancellationRequested; ease++)
                {
                    _vaultNeonConfirmRing.Opacity = ease / 10.0;
                    await Task.Delay(20, token);
                }
            }

            // Breathing ×3 (thickness and opacity pulse together)
            for (int pulse = 0; pulse < 3 && !token.IsCancellationRequested; pulse++)
            {
                // With no ring, each pulse still waits 50 ms and the first pulse still fires the
                // shockwave.
                if (_vaultNeonConfirmRing != null)
                {
                    for (int j = 0; j <= 10 && !token.IsCancellationRequested; j++)
                    {
                        // Sine over 0..PI gives one rise and fall per breath: at j = 5, t = 1, so
                        // thickness 12 and opacity 1.0; at j = 0 and j = 10, thickness 4 and
                        // opacity 0.6.
                        double t = System.Math.Sin(j / 10.0 * System.Math.PI);
                        _vaultNeonConfirmRing.StrokeThickness = 4 + 8 * t;   // Core thickness bounce
                        _vaultNeonConfirmRing.Opacity = 0.6 + 0.4 * t;        // Glow intensity pulses together
                        await Task.Delay(22, token);
                    }
                }
                // Started without await so the shockwave (26 frames of 18 ms) expands while the
                // second and third breaths play; it shares the same token.
                if (pulse == 0) AnimateShockwaveExpand(token);
                await Task.Delay(50, token);
            }

            // Flash 5 times: ring and center dot flash together
            if (_vaultNeonConfirmRing != null)
            {
                // Five blinks of 70 ms each (35 ms dim, 35 ms bright), the dot dropping to 0.3 in
                // step with the ring's 0.15.
                for (int flash = 0; flash < 5 && !token.IsCancellationRequested; flash++)
                {
                    _vaultNeonConfirmRing.Opacity = 0.15;
                    if (_vaultCenterDot != null) _vaultCenterDot.Opacity = 0.3;
                    await Task.Delay(35, token);
                    _vaultNeonConfirmRing.Opacity = 1.0;
                    if (_vaultCenterDot != null) _vaultCenterDot.Opacity = 1.0;
                    await Task.Delay(35, token);
                }
            }

            // Left at 0.8 rather than 0 so the ring stays on screen; ResetConfirmRings clears it.
            if (_vaultNeonConfirmRing != null) _vaultNeonConfirmRing.Opacity = 0.8; // Remain visible until Lock button returns

            // Final 200 ms pause before the caller's next step; like the other token delays it
            // throws on cancellation.
            await Task.Delay(200, token);
        }

        // ========== Locking Success Shockwave (fade + expand) ==========
        private async Task AnimateShockwaveExpand(System.Threading.CancellationToken token)
        {
            // The ring must carry a ScaleTransform as its RenderTransform; any other transform
            // type skips the whole effect.
            if (_vaultShockwaveRing == null) return;
            var scale = _vaultShockwaveRing.RenderTransform as ScaleTransform;
            if (scale == null) return;

            _vaultShockwaveRing.Opacity = 0.9;
            _vaultShockwaveRing.StrokeThickness = 3;
            scale.ScaleX = 1;
            scale.ScaleY = 1;

            // Ease-out: Fast expand at start, slow near end
            int steps = 25;
            // 26 frames of 18 ms with ease-out t = 1 - (1 - linear)^2: at s = 12, linear 0.48
            // gives t about 0.730, scale about 1.365, opacity about 0.243 and thickness about
            // 1.47. The last frame leaves the ring 1.5 times its size at thickness 0.9.
            for (int s = 0; s <= steps && !token.IsCancellationRequested; s++)
            {
                double linear = (double)s / steps;
                double t = 1 - System.Math.Pow(1 - linear, 2); // Ease-out
                scale.ScaleX = 1.0 + 0.5 * t; // Expand by 50%
                scale.ScaleY = 1.0 + 0.5 * t;
                _vaultShockwaveRing.Opacity = 0.9 * (1 - t);
                _vaultShockwaveRing.StrokeThickness = 3 * (1 - t * 0.7);
                await Task.Delay(18, token);
            }
            // Hides the ring even when the loop check stopped the expansion early.
            _vaultShockwaveRing.Opacity = 0;
        }

        // ========== Outer Ring Glow Endlessly Breathing During Rotation ==========
        private async Task AnimateOuterGlowDuringRotation(System.Threading.CancellationToken token)
        {
            // One breath is 16 steps up and 16 down at 30 ms, about 960 ms, with opacity 0.3 to
            // 0.65 and thickness 3 to 5; the top and bottom values each show for two consecutive
            // steps at the turn, and only the token ends the loop.
            if (_vaultOuterGlow == null) return;
            while (!token.IsCancellationRequested)
            {
                // Glow gets brighter
                for (int i = 0; i <= 15 && !token.IsCancellationRequested; i++)
                {
                    double t = i / 15.0;
                    _vaultOuterGlow.Opacity = 0.3 + 0.35 * t;
                    _vaultOuterGlow.StrokeThickness = 3 + 2 * t;
                    await Task.Delay(30, token);
                }
                // Back to dim
                for (int i = 15; i >= 0 && !token.IsCancellationRequested; i--)
                {
                    double t = i / 15.0;
                    _vaultOuterGlow.Opacity = 0.3 + 0.35 * t;
                    _vaultOuterGlow.StrokeThickness = 3 + 2 * t;
                    await Task.Delay(30, token);
                }
            }
        }

        // ========== Reset Confirm Layer (When returning to Lock button) ==========
        private void ResetConfirmRings()
        {
            // Returns the confirm layer to rest: neon ring, shockwave and flash hidden, shockwave
            // scale back to 1, and the center dot at 0.5 rather than 0 so it stays faintly
            // visible.
            Reset();
            void Reset()
            {
                if (_vaultNeonConfirmRing != null)
                {
                    _vaultNeonConfirmRing.Opacity = 0;
                }
                if (_vaultShockwaveRing != null)
                {
                    _vaultShockwaveRing.Opacity = 0;
                    if (_vaultShockwaveRing.RenderTransform is ScaleTransform st)
                    {
                        st.ScaleX = 1;
                        st.ScaleY = 1;
                    }
                }
                if (_vaultRotationFlash != null) _vaultRotationFlash.Opacity = 0;
                if (_vaultCenterDot != null) _vaultCenterDot.Opacity = 0.5;
            }
        }

        // ========== Tick Ring — 24 Scale Lines (Dynamically Attached to Canvas, Every 3rd Long) ==========
        // Note: center (130,130), ticks end at radius 124
        private void CreateVaultTickMarks()
        {
            // Clearing first makes repeated calls rebuild the 24 ticks instead of stacking
            // duplicates.
            if (_vaultTickCanvas == null) return;
            _vaultTickCanvas.Children.Clear();

            double center = 130;
            double tickOuter = 124;

            for (int i = 0; i < 24; i++)
            {
                // 24 ticks at 15 degrees each cover the full circle; angle 0 points right, and
                // because canvas Y grows downward, rising angles run clockwise.
                double angleRad = i * 15.0 * System.Math.PI / 180.0;
                // Every 3rd = major tick (long, bright), others short (fine)
                bool major = (i % 3 == 0);
                double tickLength = major ? 14 : 7;
                // Ticks grow inward from radius 124: a major tick spans radius 110 to 124, a minor
                // one 117 to 124. For i = 6 (90 degrees) the major tick runs from (130, 240) to
                // (130, 254).
                double start = tickOuter - tickLength;

                var line = new Line
                {
                    StartPoint = new Point(
                        center + System.Math.Cos(angleRad) * start,
                        center + System.Math.Sin(angleRad) * start),
                    EndPoint = new Point(
                        center + System.Math.Cos(angleRad) * tickOuter,
                        center + System.Math.Sin(angleRad) * tickOuter),
                    Stroke = new SolidColorBrush(
                        major ? Color.Parse("#6A6A80") : Color.Parse("#4A4A60"), 1),
                    StrokeThickness = major ? 2.5 : 1.5,
                    Opacity = major ? 0.8 : 0.5
                };
                _vaultTickCanvas.Children.Add(line);
            }
        }

        // ========== Progress Bar Sweep Animation: Moves Left to Right And Back ==========
        private async Task AnimateProgressBarSweep(System.Threading.CancellationToken token)
        {
            // Slides the bar between X = 0 and X = 220 in 51 steps each way at 20 ms (about 1.02 s
            // per direction) until cancelled; each end position holds for two steps at the turn.
            if (_progressBarTransform == null) return;
            while (!token.IsCancellationRequested)
            {
                // From left to right (51 steps × 20ms)
                for (int i = 0; i <= 50 && !token.IsCancellationRequested; i++)
                {
                    double t = i / 50.0;
                    _progressBarTransform.X = 220.0 * t; // From 0 to 220px
                    await Task.Delay(20, token);
                }
                // Then from right to left
                for (int i = 50; i >= 0 && !token.IsCancellationRequested; i--)
                {
                    double t = i / 50.0;
                    _progressBarTransform.X = 220.0 * t;
                    await Task.Delay(20, token);
                }
            }
        }

        // ========== Lock/Unlock Button Bounce Animation ==========
        private async Task AnimateLockBounce(System.Threading.CancellationToken token)
        {
            // Needs both transforms; each hop is 21 steps of 25 ms on a sine arc, lifting the
            // button 15 px up (negative Y) and scaling it to 1.15 at i = 10, then resting 100 ms.
            if (_lockScaleTransform == null || _lockBounceTransform == null) return;
            while (!token.IsCancellationRequested)
            {
                for (int i = 0; i <= 20 && !token.IsCancellationRequested; i++)
                {
                    double t = System.Math.Sin(i / 20.0 * System.Math.PI);
                    _lockBounceTransform.Y = -15 * t;
                    _lockScaleTransform.ScaleX = 1 + 0.15 * t;
                    _lockScaleTransform.ScaleY = 1 + 0.15 * t;
                    await Task.Delay(25, token);
                }
                await Task.Delay(100, token);
            }
        }

        // ========== Easing Function ==========
        private double EaseInOutCubic(double t)
        {
            // Cubic ease-in-out on 0..1: speeds up through the first half and slows through the
            // second, giving 0.5 at t = 0.5, 0.0625 at t = 0.25 and 0.9375 at t = 0.75.
            return t < 0.5
                ? 4 * t * t * t
                : 1 - Math.Pow(-2 * t + 2, 3) / 2;
        }

        /// <summary>
        /// Lock Success Animation: Coin fly in → lock-dial spin → ring confirm → sparks → title → cards → button
        /// </summary>
        private async void PlayLockSuccessAnimation()
        {
            // Declared async void, so callers can neither await it nor see its errors; it takes no
            // token, so once started it runs every stage unless one throws.
            System.Console.WriteLine("[StakeVaultView] Playing LOCK success animation (Coin fly-in → 3x lock-dial spin → Ring jump confirm)!");

            // Start sound (non-blocking)
            _ = Task.Run(() => MelleVo.Core.Helpers.SoundService.PlayVaultLockSoundAsync());

            // The sound runs on the thread pool without being awaited, so it plays alongside the
            // stages below, which run strictly in order because each is awaited.
            try
            {
                // Reset all states
                ResetLockAnimationStates();
                // Short pause after the reset before the coin is made visible.
                await Task.Delay(100);

                // 1. Coin fly in, then shrink and fade
                if (_lockLogoContainer != null) _lockLogoContainer.Opacity = 1.0;
                await AnimateLogoFlyIn();
                await AnimateLogoShrinkAndFade();

                // 2. Lock-dial spin
                await AnimateVaultLockDialSpin();

                // 3. Seal flash + outer ring confirmation
                AnimateSealFlash();
                // AnimateSealFlash just before is not awaited, so its roughly 120 ms fade overlaps
                // this outer ring confirmation.
                await AnimateOuterRingJumpConfirm();

                // 4. Sparks explode
                CreateLockSparks();
                // CreateLockSparks runs synchronously just before, so the sparks exist before
                // their explosion starts.
                await AnimateSparksExplode();

                // 5. Title slides up
                await AnimateTitleSlideUp(_lockSuccessTitle);

                // 6. Cards cascade
                await AnimateLockCardsCascade();

                // 7. Button appears
                await AnimateLockButtonAppear();

                System.Console.WriteLine("[StakeVaultView] Lock success animation complete!");
            }
            catch (Exception ex)
            {
                // An exception from any awaited stage lands here and ends the sequence at that
                // stage; it is only logged.
                System.Console.WriteLine($"[StakeVaultView] Lock animation error: {ex.Message}");
            }
        }

        // ========== Lock Success Animation Helper Methods ==========
        
        // --- Stage 1: Create particles in scattered state ---
        private void CreateLockCoinParticles()
        {
            // Builds 500 hidden particles scattered 200 to 450 px from (150, 150) at random
            // angles, so they start far out and can later converge on that point.
            if (_lockCoinParticles == null) return;

            // Clearing first keeps repeated calls from piling up particles.
            _lockCoinParticles.Children.Clear();

            double centerX = 150;
            double centerY = 150;
            int particleCount = 500;

            for (int i = 0; i < particleCount; i++)
            {
                double angle = _random.NextDouble() * Math.PI * 2;
                double distance = 200 + _random.NextDouble() * 250;
                double x = centerX + Math.Cos(angle) * distance;
                double y = centerY + Math.Sin(angle) * distance;

                Control particle;
                // Random.Next upper bounds are exclusive, so the shape is a coin toss between
                // square and circle and the size is 3 to 9 px.
                bool isSquare = _random.Next(2) == 0;
                int size = _random.Next(3, 10);

                if (isSquare)
                {
                    // Squares use red 0 to 99, green 164 to 227 and full blue; circles below use
                    // red 0 to 79, green 180 to 254 and blue 230 to 254, keeping both in a
                    // cyan-blue range.
                    particle = new Rectangle
                    {
                        Width = size,
                        Height = size,
                        Fill = new SolidColorBrush(Color.FromRgb(
                            (byte)_random.Next(0, 100),
                            (byte)_random.Next(164, 228),
                            255)),
                        Opacity = 0
                    };
                }
                else
                {
                    particle = new Ellipse
                    {
                        Width = size,
                        Height = size,
                        Fill = new SolidColorBrush(Color.FromRgb(
                            (byte)_random.Next(0, 80),
                            (byte)_random.Next(180, 255),
                            (byte)_random.Next(230, 255))),
                        Opacity = 0
                    };
                }

                // Canvas.Left/Top place the particle's top-left corner;
                // AnimateLockParticlesConverge reads these same values back as start points.
                Canvas.SetLeft(particle, x);
                Canvas.SetTop(particle, y);
                _lockCoinParticles.Children.Add(particle);
            }

            // The container becomes visible while every particle stays at opacity 0 until its own
            // move begins.
            _lockCoinParticles.Opacity = 1;
        }

        // --- Stage 2: Particle animation - All at once (like explosion in reverse) ---
        private async Task AnimateLockParticlesConverge()
        {
            // Starts one task per particle at once, each with its own random start delay of 0 to
            // 199 ms, and waits for all; with 500 particles that is 500 loops running together.
            if (_lockCoinParticles == null) return;

            double centerX = 150;
            double centerY = 150;

            var tasks = new List<Task>();

            foreach (var child in _lockCoinParticles.Children)
            {
                if (child is Control particle)
                {
                    double startX = Canvas.GetLeft(particle);
                    double startY = Canvas.GetTop(particle);
                    int delay = _random.Next(0, 200);

                    tasks.Add(AnimateLockParticleToCenter(particle, startX, startY, centerX, centerY, delay));
                }
            }

            await Task.WhenAll(tasks);
        }

        private async Task AnimateLockParticleToCenter(Control particle, double startX, double startY, double centerX, double centerY, int delay)
        {
            // The particle stays hidden through its delay and appears at full opacity when its
            // move begins.
            await Task.Delay(delay);
            particle.Opacity = 1;

            int duration = 700;
            int steps = 35;

            // 36 frames of 20 ms with cubic ease-in: at t = 0.5 only 12.5% of the distance is
            // covered, so particles rush in at the end. After t = 0.7 opacity drops linearly, 0.5
            // at t = 0.85 and 0 on the last frame.
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                double easeT = t * t * t;

                // The top-left corner, not the particle's middle, ends on the center point.
                Canvas.SetLeft(particle, startX + (centerX - startX) * easeT);
                Canvas.SetTop(particle, startY + (centerY - startY) * easeT);

                if (t > 0.7)
                {
                    particle.Opacity = 1 - ((t - 0.7) / 0.3);
                }

                await Task.Delay(duration / steps);
            }

            particle.Opacity = 0;
        }

        // --- Stage 3: Coin materializes - scale pop with overshoot ---
        private async Task AnimateLockCoinMaterialize()
        {
            // After 50 ms hidden, the coin scales to 1.2 by t = 0.5, back to 0.95 by t = 0.75 and
            // up to 1.0, over 26 frames of 20 ms. The first frame (t = 0) sets scale 0, so the 0.1
            // shows only while hidden; at t = 0.6 the scale is 1.2 - 0.4 * 0.25 = 1.1.
            if (_lockLogoContainer == null) return;

            var coinScale = _lockLogoContainer.RenderTransform as ScaleTransform;
            if (coinScale == null) return;

            _lockLogoContainer.Opacity = 0;
            coinScale.ScaleX = 0.1;
            coinScale.ScaleY = 0.1;

            await Task.Delay(50);

            _lockLogoContainer.Opacity = 1;

            int duration = 500;
            int steps = 25;

            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                double scale;

                if (t < 0.5)
                {
                    scale = (t / 0.5) * 1.2;
                }
                else if (t < 0.75)
                {
                    scale = 1.2 - ((t - 0.5) / 0.25) * 0.25;
                }
                else
                {
                    scale = 0.95 + ((t - 0.75) / 0.25) * 0.05;
                }

                coinScale.ScaleX = scale;
                coinScale.ScaleY = scale;

                await Task.Delay(duration / steps);
            }

            // Pins the exact resting scale after the last frame.
            coinScale.ScaleX = 1;
            coinScale.ScaleY = 1;
        }

        // --- Stage 4: Vault snap shut - From 1.3x snap to 1.0x ---
        private async Task AnimateVaultSnapShut()
        {
            // Slams the door from 1.3 to 1.0 with quartic ease-in, so nearly all the shrink comes
            // at the end: at t = 0.5 the scale is still 1.28125. The 13 frames wait 200 / 12 = 16
            // ms each by integer division.
            if (_lockVaultDoor == null) return;

            var vaultScale = _lockVaultDoor.RenderTransform as ScaleTransform;
            if (vaultScale == null) return;

            vaultScale.ScaleX = 1.3;
            vaultScale.ScaleY = 1.3;

            int slamDuration = 200;
            int slamSteps = 12;

            for (int i = 0; i <= slamSteps; i++)
            {
                double t = (double)i / slamSteps;
                double eased = Math.Pow(t, 4);
                double scale = 1.3 - (0.3 * eased);

                vaultScale.ScaleX = scale;
                vaultScale.ScaleY = scale;

                await Task.Delay(slamDuration / slamSteps);
            }

            // The seal flash starts without await at impact, so it plays through the 0.98 dip and
            // 40 ms settle that follow.
            AnimateSealFlash();

            vaultScale.ScaleX = 0.98;
            vaultScale.ScaleY = 0.98;
            await Task.Delay(40);

            vaultScale.ScaleX = 1;
            vaultScale.ScaleY = 1;
        }

        // --- Stage 5: Seal Flash ---
        private async Task AnimateSealFlash()
        {
            // Fades over six frames of 20 ms, opacity 1 to 0 and thickness 22 to 2, then thickness
            // 0 leaves nothing drawn; both calls here start it without awaiting.
            if (_lockSealFlash == null) return;

            _lockSealFlash.StrokeThickness = 20;
            _lockSealFlash.Opacity = 1;

            int flashDuration = 100;
            int flashSteps = 5;

            for (int i = flashSteps; i >= 0; i--)
            {
                double t = (double)i / flashSteps;
                _lockSealFlash.Opacity = t;
                _lockSealFlash.StrokeThickness = 20 * t + 2;
                await Task.Delay(flashDuration / flashSteps);
            }

            _lockSealFlash.Opacity = 0;
            _lockSealFlash.StrokeThickness = 0;
        }

        // --- Stage 6: Neon Triple Pulse ---
        private async Task AnimateNeonPulse3x()
        {
            // Each of three pulses grows the ring to 1.1 over seven 20 ms frames with a sine
            // ease-out, shrinks it back over seven frames with a cosine ease-in and rests 80 ms,
            // about 360 ms per pulse; the ring stays at opacity 1 afterwards.
            if (_lockGlowRing == null) return;

            var glowScale = _lockGlowRing.RenderTransform as ScaleTransform;
            if (glowScale == null) return;

            _lockGlowRing.Opacity = 1.0;
            glowScale.ScaleX = 1.0;
            glowScale.ScaleY = 1.0;

            for (int pulse = 0; pulse < 3; pulse++)
            {
                int expandSteps = 6;
                for (int i = 0; i <= expandSteps; i++)
                {
                    double t = (double)i / expandSteps;
                    double eased = Math.Sin(t * Math.PI / 2);
                    double scale = 1.0 + (0.1 * eased);

                    glowScale.ScaleX = scale;
                    glowScale.ScaleY = scale;

                    await Task.Delay(20);
                }

                int contractSteps = 6;
                for (int i = 0; i <= contractSteps; i++)
                {
                    double t = (double)i / contractSteps;
                    double eased = 1 - Math.Cos(t * Math.PI / 2);
                    double scale = 1.1 - (0.1 * eased);

                    glowScale.ScaleX = scale;
                    glowScale.ScaleY = scale;

                    await Task.Delay(20);
                }

                await Task.Delay(80);
            }

            glowScale.ScaleX = 1;
            glowScale.ScaleY = 1;
        }

        // --- Stage 8: Cards Cascade In ---
        private async Task AnimateLockCardsCascade()
        {
            // Cards enter one after another because each call is awaited; a missing card or one
            // without a TranslateTransform is skipped together with its post delay.
            await AnimateSingleLockCard(_lockCard1, 100);
            await AnimateSingleLockCard(_lockCard2, 80);
            await AnimateSingleLockCard(_lockCard3, 80);
        }

        private async Task AnimateSingleLockCard(Border? card, int postDelay)
        {
            if (card == null) return;

            var translateTransform = card.RenderTransform as TranslateTransform;
            if (translateTransform == null) return;

            translateTransform.Y = 50;
            card.Opacity = 0;

            int duration = 300;
            int steps = 15;

            // 16 frames of 20 ms: Y falls linearly from 50 to 0 by t = 0.8, then from i = 12
            // switches to an overshoot of eased 1.03 (Y = -1.5) that eases back to 0; at t = 0.9
            // eased is 1.015, so Y = -0.75. Opacity follows t directly.
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                double eased;

                if (t < 0.8)
                {
                    eased = t / 0.8;
                }
                else
                {
                    double bounceT = (t - 0.8) / 0.2;
                    eased = 1 + (1 - bounceT) * 0.03;
                }

                translateTransform.Y = 50 * (1 - eased);
                card.Opacity = t;

                await Task.Delay(duration / steps);
            }

            translateTransform.Y = 0;
            card.Opacity = 1;

            await Task.Delay(postDelay);
        }

        // --- Stage 9: Button Text Glitch Engrave ---
        private async Task AnimateLockButtonGlitchEngrave()
        {
            // Needs all three text layers; a layer without a TranslateTransform only loses its
            // offsets.
            if (_lockBtnGlitch1 == null || _lockBtnGlitch2 == null || _lockBtnText == null) return;

            // 1. Glitch layers rapidly flicker
            for (int flicker = 0; flicker < 6; flicker++)
            {
                // Six 50 ms rounds alternate the two glitch layers, each jumping to a random X
                // offset of -4 to 4 (Next's upper bound is exclusive).
                _lockBtnGlitch1.Opacity = 0.8;
                var t1 = _lockBtnGlitch1.RenderTransform as TranslateTransform;
                if (t1 != null) t1.X = _random.Next(-4, 5);
                await Task.Delay(25);

                _lockBtnGlitch1.Opacity = 0;
                _lockBtnGlitch2.Opacity = 0.8;
                var t2 = _lockBtnGlitch2.RenderTransform as TranslateTransform;
                if (t2 != null) t2.X = _random.Next(-4, 5);
                await Task.Delay(25);
                _lockBtnGlitch2.Opacity = 0;
            }

            // 2. Glitch engrave position (slightly deviate from center)
            _lockBtnGlitch1.Opacity = 0.6;
            // Both layers show together at -3 and +3 px for 50 ms before closing in to -1 and +1
            // px as the main text appears.
            _lockBtnGlitch2.Opacity = 0.6;
            var fg1 = _lockBtnGlitch1.RenderTransform as TranslateTransform;
            if (fg1 != null) fg1.X = -3;
            var fg2 = _lockBtnGlitch2.RenderTransform as TranslateTransform;
            if (fg2 != null) fg2.X = 3;
            await Task.Delay(50);

            // 3. Main text appears
            var f1a = _lockBtnGlitch1.RenderTransform as TranslateTransform;
            if (f1a != null) f1a.X = -1;
            var f2a = _lockBtnGlitch2.RenderTransform as TranslateTransform;
            if (f2a != null) f2a.X = 1;
            _lockBtnGlitch1.Opacity = 0.3;
            _lockBtnGlitch2.Opacity = 0.3;
            // The main text stays on; the faint layers linger 40 ms and then vanish.
            _lockBtnText.Opacity = 1;

            // 4. Glitch disappears completely
            await Task.Delay(40);
            _lockBtnGlitch1.Opacity = 0;
            _lockBtnGlitch2.Opacity = 0;
        }

        // --- Lock button particles ---
        private async Task AnimateLockBtnParticle(Ellipse particle, double startX, double startY, double centerX, double centerY, int delay)
        {
            // Faster than the coin particles: 21 frames of 20 ms with quadratic ease-in, fading
            // after t = 0.6; at t = 0.8 it has covered 64% of the way at opacity 0.5.
            await Task.Delay(delay);
            particle.Opacity = 1;

            int duration = 400;
            int steps = 20;

            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                double easeT = t * t;

                Canvas.SetLeft(particle, startX + (centerX - startX) * easeT);
                Canvas.SetTop(particle, startY + (centerY - startY) * easeT);

                if (t > 0.6)
                {
                    particle.Opacity = 1 - ((t - 0.6) / 0.4);
                }

                await Task.Delay(duration / steps);
            }

            particle.Opacity = 0;
        }

        // --- Glow ring bounce (ripple) ---
        private async Task AnimateGlowRingBounce()
        {
            // Steps the ring through a damped wobble around 320 (300, 340, 310, 325, 315, 320),
            // each size held 80 ms for 480 ms in total; it changes Width and Height, not the
            // ScaleTransform that AnimateNeonPulse3x drives.
            if (_lockGlowRing == null) return;

            _lockGlowRing.Opacity = 1;

            var bounces = new double[] { 300, 340, 310, 325, 315, 320 };

            foreach (var size in bounces)
            {
                _lockGlowRing.Width = size;
                _lockGlowRing.Height = size;
                await Task.Delay(80);
            }

            _lockGlowRing.Width = 320;
            _lockGlowRing.Height = 320;
        }
    }
}
