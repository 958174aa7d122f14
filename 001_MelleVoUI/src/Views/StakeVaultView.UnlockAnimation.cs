/*
 * Runs the visuals of a vault unlock sequence as frame-stepped async loops, plus a theme switch
 * for the same view. Each animation repeatedly sets opacity, transform or canvas position on
 * controls held in the view's fields, then awaits Task.Delay, so its speed is set by step counts
 * and delays rather than a clock. The Create methods fill canvases with hidden, randomly placed
 * shapes whose Tag carries per-shape data, and the matching Animate methods later read that Tag,
 * so each Create must run before the animation that uses its canvas. All randomness comes from the
 * shared _random field, and because every step touches Avalonia controls, the awaits must resume
 * on the UI thread.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Animation;
using Avalonia.VisualTree;
using MelleVo.UI.Services;

namespace MelleVo.UI.Views
{
    /// <summary>
    /// StakeVaultView: security-vault UI for staking/locking IXLAZA.
    /// </summary>
    public partial class StakeVaultView : UserControl
    {
        // Animated Transition Helper Methods
        private async Task AnimateVaultDialRotate()
        {
            if (_unlockVaultDoor == null) return;
            // The door's RenderTransform must be a TransformGroup holding a RotateTransform at
            // index 0 and a ScaleTransform at index 1; if the group or the rotation is missing,
            // the method returns without animating anything.
            var tg = _unlockVaultDoor.RenderTransform as TransformGroup;
            if (tg == null || tg.Children.Count < 2) return;
            var rotate = tg.Children[0] as RotateTransform;
            var scale = tg.Children[1] as ScaleTransform;
            if (rotate == null) return;

            int frames = 60;
            // 60 frames of -6 degrees each make one full counter-clockwise turn, about 1.5 s at 25
            // ms per frame.
            double increment = -360.0 / frames;
            double angle = 0;
            for (int i = 0; i < frames; i++)
            {
                angle += increment;
                rotate.Angle = angle;
                await Task.Delay(25);
            }
            // After the loop the angle sits at about -360, which looks the same as 0; setting it
            // to exactly 0 stops small floating-point error from carrying into the shrink phase.
            rotate.Angle = 0;
            await Task.Delay(150);

            int shrinkSteps = 25;
            for (int i = 0; i <= shrinkSteps; i++)
            {
                double progress = (double)i / shrinkSteps;
                // Quadratic ease-out, so the change is fast at first and slows near the end; at
                // progress 0.5 the eased value is already 0.75.
                double easedProgress = 1.0 - Math.Pow(1.0 - progress, 2);
                if (scale != null)
                {
                    // Scale runs from 1.0 down to 0.1 and never reaches zero; at eased 0.75 it is
                    // 1 - 0.675 = 0.325.
                    double sc = 1.0 - (0.9 * easedProgress);
                    scale.ScaleX = sc;
                    scale.ScaleY = sc;
                }
                // Opacity follows the same eased curve, so the door fades as it shrinks and is
                // fully transparent on the last step.
                _unlockVaultDoor.Opacity = (1.0 - easedProgress);
                await Task.Delay(16);
            }
            _unlockVaultDoor.Opacity = 0;
        }

        private async Task AnimateLightBeam()
        {
            if (_unlockLightBeam == null) return;
            // Resetting height and opacity first means a repeat run grows the beam from nothing
            // instead of from where a previous run stopped.
            _unlockLightBeam.Opacity = 0;
            _unlockLightBeam.Height = 0;

            int steps = 25;
            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                double easedProgress = 1.0 - Math.Pow(1.0 - progress, 2);
                // The beam grows to 140 px tall and 0.9 opacity over 26 eased steps, then holds
                // for 200 ms.
                _unlockLightBeam.Height = 140 * easedProgress;
                _unlockLightBeam.Opacity = 0.9 * easedProgress;
                await Task.Delay(16);
            }
            await Task.Delay(200);
            // 16 steps (0 to 15 inclusive) fade the opacity linearly from 0.9 to 0 at 20 ms each.
            for (int i = 0; i <= 15; i++)
            {
                double progress = (double)i / 15;
                _unlockLightBeam.Opacity = 0.9 * (1.0 - progress);
                await Task.Delay(20);
            }
            _unlockLightBeam.Opacity = 0;
        }

        /// <summary>
        /// Builds three groups of hidden Border blocks around the point (120,120). Each block's Tag
        /// is a double[5] of {x, y, distance, angle or column value, random phase in [0, 6.28)}.
        /// AnimateDigitizedBlocks reads tag[2] to decide how to move a block: a negative value
        /// means a rain block, below 70 a cloud block, and anything else a vein block.
        /// </summary>
        private void CreateDigitizedBlocks()
        {
            if (_unlockDigitizedCanvas == null) return;
            _unlockDigitizedCanvas.Children.Clear();
            double centerX = 120;
            double centerY = 120;

            // 1. Particle Cloud
            for (int i = 0; i < 300; i++)
            {
                double angle = _random.NextDouble() * Math.PI * 2;
                // The sum of two uniform values minus 1 has a triangular spread over [-1, 1], so
                // its absolute value is dense near 0 and the cloud crowds toward the centre; for
                // example 0.3 + 0.4 - 1 = -0.3 gives a radius of 21 px, and the radius always
                // stays below 70.
                double radius = Math.Abs(_random.NextDouble() + _random.NextDouble() - 1.0) * 70;
                double pX = centerX + Math.Cos(angle) * radius;
                double pY = centerY + Math.Sin(angle) * radius;
                double blockSize = 1.0 + _random.NextDouble() * 2.5;
                // colorDist runs from 0 at the centre to just under 1 at the edge.
                double colorDist = radius / 70.0;
                // The value named pGray is passed as the alpha byte: 255 at the centre, falling
                // toward 135 at the edge, while the RGB channels fall from 255 toward 200. The
                // edge blocks come out fainter and greyer.
                byte pGray = (byte)(255 - (colorDist * 120));
                byte skyBlue = (byte)(200 + (1.0 - colorDist) * 55);
                Border block = new Border
                {
                    Width = blockSize,
                    Height = blockSize,
                    Background = new SolidColorBrush(Color.FromArgb(pGray, skyBlue, skyBlue, skyBlue)),
                    Opacity = 0,
                    Tag = new double[] { pX, pY, radius, angle, _random.NextDouble() * 6.28 }
                };
                Canvas.SetLeft(block, pX);
                Canvas.SetTop(block, pY);
                _unlockDigitizedCanvas.Children.Add(block);
            }

            // 2. Digital Rain
            for (int i = 0; i < 35; i++)
            {
                // Each rain column sits within ±105 px of the centre x, that is 15 to 225, and
                // holds 4 to 15 blocks, because Next(12) returns 0 to 11.
                double pX = centerX + (_random.NextDouble() * 210 - 105);
                int length = 4 + _random.Next(12);
                double baseY = centerY + (_random.NextDouble() * 160 - 80);
                for (int j = 0; j < length; j++)
                {
                    // Every block in a column sits 2 to 5 px above the one before, so the streak
                    // extends upward from baseY.
                    double pY = baseY - (j * (2.0 + _random.NextDouble() * 3.0));
                    double bS = 1.0 + _random.NextDouble() * 2.0;
                    // Alpha drops by 12 per block along the streak; at most 14 steps gives 200 -
                    // 168 = 32, so the byte never wraps.
                    byte alpha = (byte)(200 - j * 12);
                    Border block = new Border
                    {
                        Width = bS,
                        Height = bS * (1.0 + _random.NextDouble()),
                        Background = new SolidColorBrush(Color.FromArgb(alpha, 200, 220, 255)),
                        Opacity = 0,
                        Tag = new double[] { pX, pY, -1, (double)i + (j * 0.1), _random.NextDouble() * 6.28 }
                    };
                    Canvas.SetLeft(block, pX);
                    Canvas.SetTop(block, pY);
                    _unlockDigitizedCanvas.Children.Add(block);
                }
            }

            // 3. Underground Synergy Veins
            for (int i = 0; i < 80; i++)
            {
                double angle = _random.NextDouble() * Math.PI * 2.0;
                // Vein blocks land 50 to 130 px from the centre. Any vein under 70 px takes the
                // cloud branch in phase 2 of the animation.
                double length = 50 + _random.NextDouble() * 80;
                double pX = centerX + Math.Cos(angle) * length;
                double pY = centerY + Math.Sin(angle) * length;
                double bS = 1.0 + _random.NextDouble() * 3.0;
                // Alpha is from 60 to 159.
                byte alpha = (byte)(60 + _random.Next(100));
                Border block = new Border
                {
                    Width = bS,
                    Height = bS,
                    Background = new SolidColorBrush(Color.FromArgb(alpha, 180, 200, 240)),
                    Opacity = 0,
                    Tag = new double[] { pX, pY, length, angle, _random.NextDouble() * 6.28 }
                };
                Canvas.SetLeft(block, pX);
                Canvas.SetTop(block, pY);
                _unlockDigitizedCanvas.Children.Add(block);
            }
        }

        /// <summary>
        /// Animates the blocks that CreateDigitizedBlocks built, in three phases: a reveal that
        /// spreads outward from the centre, 110 frames of per-group motion, and a fade of the whole
        /// canvas.
        /// </summary>
        private async Task AnimateDigitizedBlocks()
        {
            if (_unlockDigitizedCanvas == null) return;
            _unlockDigitizedCanvas.Opacity = 1.0;
            // Collects the Border children into a list. The loop index in phase 2 feeds the rain
            // speed, so the order of this list sets each rain block's speed.
            var allPixels = new System.Collections.Generic.List<Border>();
            foreach (var child in _unlockDigitizedCanvas.Children)
            {
                if (child is Border border) allPixels.Add(border);
            }

            // Phase 1: Transform Tight Cluster over 8 frames
            for (int wave = 0; wave < 8; wave++)
            {
                // The reveal radius grows by 18 px per wave, from 18 to 144, which covers every
                // distance the builder can produce, since the largest is 130.
                double threshold = (wave + 1) * 18;
                foreach (var px in allPixels)
                {
                    // A block that is already visible is skipped, so each block gets one random
                    // opacity from 0.4 to 1.0, set on the first wave whose radius reaches it.
                    if (px.Opacity > 0) continue;
                    if (px.Tag is double[] tag)
                    {
                        // Rain blocks have no radial distance, so their horizontal offset from
                        // x=120 is used instead; a column at x=190 is 70 px out and appears on
                        // wave 3, where the threshold is 72.
                        double origDist = tag[2] < 0 ? Math.Abs(tag[0] - 120) : tag[2];
                        if (origDist <= threshold) px.Opacity = 0.4 + (_random.NextDouble() * 0.6);
                    }
                }
                await Task.Delay(35);
            }

            // A block still at zero here, such as a Border without a double[] tag, gets a dim
            // opacity from 0.2 to 0.6.
            foreach (var p in allPixels)
                if (p.Opacity == 0) p.Opacity = 0.2 + (_random.NextDouble() * 0.4);

            // Phase 2: Organic flowing particle rendering
            int totalFrames = 110;
            for (int wave = 0; wave < totalFrames; wave++)
            {
                // Time advances 0.08 per frame, reaching 8.72 on the last frame. pulse swings
                // between 0.4 and 1.0 and dims every cloud block together.
                double globalTime = wave * 0.08;
                double pulse = 0.7 + 0.3 * Math.Sin(globalTime * 1.5);
                for (int i = 0; i < allPixels.Count; i++)
                {
                    var px = allPixels[i];
                    if (px.Tag is double[] tag)
                    {
                        double pX = tag[0];
                        double pY = tag[1];
                        double dist = tag[2];
                        double phase = tag[4];
                        if (dist < 0) // Rain
                        {
                            // Rain speed is 1.2, 1.5, 1.8, 2.1 or 2.4 px per frame, chosen by the
                            // block's list index mod 5, so neighbouring columns fall at different
                            // rates.
                            double speed = 1.2 + (i % 5) * 0.3;
                            // Each position is computed from the stored starting y rather than the
                            // current one, so the motion does not build up error from frame to
                            // frame.
                            double newY = pY - (wave * speed);
                            // A single 260 px jump moves a block that has risen above -10 back
                            // toward the bottom of the canvas.
                            if (newY < -10) newY += 260;
                            Canvas.SetTop(px, newY);
                            px.Opacity = 0.15 + 0.35 * Math.Abs(Math.Sin(globalTime + phase));
                        }
                        else if (dist < 70) // Cloud
                        {
                            // Cloud opacity is pulse times a value from 0.5 to 1.0, which gives
                            // 0.2 to 1.0, and Math.Min caps it at 1.
                            double fOpacity = pulse * (0.5 + 0.5 * Math.Abs(Math.Sin(globalTime * 2.0 + phase)));
                            px.Opacity = Math.Min(1.0, fOpacity);
                            // The cloud wobbles at most ±1.5 px around its fixed home, so the
                            // cluster keeps its shape however long the loop runs.
                            double dX = Math.Sin(globalTime * 0.7 + phase) * 1.5;
                            double dY = Math.Cos(globalTime * 0.6 + (phase * 1.3)) * 1.5;
                            Canvas.SetLeft(px, pX + dX);
                            Canvas.SetTop(px, pY + dY);
                        }
                        else // Veins
                        {
                            // Veins drift up 0.4 px per frame, about 44 px by the last frame,
                            // while their opacity ceiling falls from 0.5 to about 0.17.
                            double floatUp = wave * 0.4;
                            Canvas.SetTop(px, pY - floatUp);
                            px.Opacity = Math.Max(0.0, 0.5 - (wave * 0.003)) * Math.Abs(Math.Sin(globalTime + phase));
                        }
                    }
                }

                // On every sixth frame, 15 random picks each have a 20% chance of being blanked.
                // The next frame reassigns opacity to every tagged block, so a blanked block
                // flickers off for only one frame.
                if (wave % 6 == 0)
                {
                    for (int r = 0; r < 15; r++)
                    {
                        // Indices are drawn with replacement, so the same block can be picked more
                        // than once.
                        var p = allPixels[_random.Next(allPixels.Count)];
                        p.Opacity = _random.NextDouble() < 0.2 ? 0 : p.Opacity;
                    }
                }
                await Task.Delay(33);
            }

            // Phase 3: Fade out digital particle canvas
            for (int i = 0; i <= 20; i++)
            {
                // 21 steps fade the canvas from 1 to 0 over about 525 ms.
                _unlockDigitizedCanvas.Opacity = 1.0 - ((double)i / 20.0);
                await Task.Delay(25);
            }
            _unlockDigitizedCanvas.Opacity = 0;
        }

        private async Task AnimateOuterGlowPulse()
        {
            if (_unlockOuterGlow == null) return;
            // The glow's RenderTransform must be a plain ScaleTransform; if it is not, only the
            // opacity animates.
            var scale = _unlockOuterGlow.RenderTransform as ScaleTransform;
            for (int i = 0; i <= 20; i++)
            {
                double p = (double)i / 20.0;
                double e = 1.0 - Math.Pow(1.0 - p, 2);
                // The ease-out brings the glow from 0 to 0.7 opacity and from 0.5 to 1.1 scale.
                _unlockOuterGlow.Opacity = 0.7 * e;
                if (scale != null) { scale.ScaleX = 0.5 + 0.6 * e; scale.ScaleY = 0.5 + 0.6 * e; }
                await Task.Delay(20);
            }
            // Three breathing cycles follow, each 32 steps of 30 ms. Each cycle moves from opacity
            // 0.7 at scale 1.1 to opacity 0.5 at scale 1.2, then back again. The glow is left
            // visible at 0.7 and scale 1.1.
            for (int c = 0; c < 3; c++)
            {
                for (int i = 0; i <= 15; i++)
                {
                    double p = (double)i / 15.0;
                    _unlockOuterGlow.Opacity = 0.7 - 0.2 * p;
                    if (scale != null) { scale.ScaleX = 1.1 + 0.1 * p; scale.ScaleY = 1.1 + 0.1 * p; }
                    await Task.Delay(30);
                }
                for (int i = 0; i <= 15; i++)
                {
                    double p = (double)i / 15.0;
                    _unlockOuterGlow.Opacity = 0.5 + 0.2 * p;
                    if (scale != null) { scale.ScaleX = 1.2 - 0.1 * p; scale.ScaleY = 1.2 - 0.1 * p; }
                    await Task.Delay(30);
                }
            }
        }

        private async Task AnimateTitleRise(StackPanel? titlePanel)
        {
            // The panel fades in and rises from 20 px below its place. The slide only happens if
            // its RenderTransform is a TranslateTransform.
            if (titlePanel == null) return;
            int duration = 400;
            int steps = 20;
            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                double easedProgress = 1.0 - Math.Pow(1.0 - progress, 2);
                titlePanel.Opacity = easedProgress;
                if (titlePanel.RenderTransform is TranslateTransform trans)
                {
                    trans.Y = 20 * (1.0 - easedProgress);
                }
                // 400 / 20 gives 20 ms per step over 21 steps. The last step has eased progress 1,
                // so the panel ends at opacity 1 and Y = 0.
                await Task.Delay(duration / steps);
            }
        }

        /// <summary>
        /// initialDelay lets callers stagger several cards. A value of zero or less starts the card
        /// at once.
        /// </summary>
        private async Task AnimateCardRise(Border? card, int initialDelay)
        {
            if (card == null) return;
            if (initialDelay > 0) await Task.Delay(initialDelay);

            int duration = 350;
            int steps = 18;
            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                // The cubic ease-out settles harder than the quadratic one used elsewhere; at
                // progress 0.5 the card has covered 87.5% of its 30 px rise.
                double easedProgress = 1.0 - Math.Pow(1.0 - progress, 3);
                // Opacity reaches 1 within the first fifth of the run, by step 4 of 18 (4/18 × 5 ≈
                // 1.1, capped at 1), so the card is solid while it is still moving.
                card.Opacity = Math.Min(1.0, progress * 5.0);
                if (card.RenderTransform is TranslateTransform trans)
                {
                    trans.Y = 30 * (1.0 - easedProgress);
                }
                // Integer division gives 350 / 18 = 19 ms per step.
                await Task.Delay(duration / steps);
            }
            // The final state is set again after the loop, so the card always ends opaque and in
            // place.
            card.Opacity = 1.0;
            if (card.RenderTransform is TranslateTransform trans2) trans2.Y = 0;
        }

        private void CreateUnlockParticles()
        {
            if (_unlockParticleCanvas == null) return;
            _unlockParticleCanvas.Children.Clear();
            // 400 hidden ellipses all start stacked at (140,140). Each Tag holds a boxed double
            // with a random direction, which AnimateParticlesBurstOutward reads to aim the
            // ellipse.
            for (int i = 0; i < 400; i++)
            {
                double angle = _random.NextDouble() * Math.PI * 2.0;
                double startX = 140;
                double startY = 140;
                // Next's upper bound is exclusive, so sizes run from 2 to 6 px and alphas from 180
                // to 254.
                int particleSize = _random.Next(2, 7);
                Color color;
                // The colour cycles through three fixed palettes by i mod 3, so the counts stay
                // about equal.
                if (i % 3 == 0) color = Color.FromArgb((byte)_random.Next(180, 255), 191, 0, 255);
                else if (i % 3 == 1) color = Color.FromArgb((byte)_random.Next(180, 255), 255, 140, 0);
                else color = Color.FromArgb((byte)_random.Next(180, 255), 224, 160, 255);

                Ellipse ellipse = new Ellipse
                {
                    Width = particleSize,
                    Height = particleSize,
                    Fill = new SolidColorBrush(color),
                    Opacity = 0,
                    Tag = angle
                };
                Canvas.SetLeft(ellipse, startX);
                Canvas.SetTop(ellipse, startY);
                _unlockParticleCanvas.Children.Add(ellipse);
            }
        }

        private void CreateUnlockButtonParticles()
        {
            if (_unlockBtnParticles == null) return;
            _unlockBtnParticles.Children.Clear();
            // 60 hidden rectangles are scattered on a ring 80 to 160 px around (100,30). Each Tag
            // stores that starting point as a Point.
            for (int i = 0; i < 60; i++)
            {
                double angle = _random.NextDouble() * Math.PI * 2.0;
                double radius = 80 + (_random.NextDouble() * 80);
                double startX = 100 + Math.Cos(angle) * radius;
                double startY = 30 + Math.Sin(angle) * radius;
                Rectangle particle = new Rectangle
                {
                    Width = _random.Next(2, 6),
                    Height = _random.Next(2, 4),
                    Fill = new SolidColorBrush(Color.FromArgb((byte)_random.Next(180, 255), (byte)(i % 2 == 0 ? 191 : 255), (byte)(i % 2 == 0 ? 0 : 140), (byte)(i % 2 == 0 ? 255 : 0))),
                    Opacity = 0,
                    Tag = new Point(startX, startY)
                };
                Canvas.SetLeft(particle, startX);
                Canvas.SetTop(particle, startY);
                _unlockBtnParticles.Children.Add(particle);
            }
        }

        private async Task AnimateCoinReveal()
        {
            if (_unlockCoinContainer == null) return;
            // The coin's TransformGroup holds the ScaleTransform at index 0 and the rotation at
            // index 1, the reverse of the vault door's order. Either one may be missing, and the
            // other still animates.
            var tg = _unlockCoinContainer.RenderTransform as TransformGroup;
            if (tg == null || tg.Children.Count < 2) return;
            var scale = tg.Children[0] as ScaleTransform;
            var rotate = tg.Children[1] as RotateTransform;

            int duration = 800;
            int steps = 40;
            // Opacity 0, scale 0.1 and a -30 degree tilt are set before the loop so every run
            // starts from the same pose.
            _unlockCoinContainer.Opacity = 0;
            if (scale != null) { scale.ScaleX = 0.1; scale.ScaleY = 0.1; }
            if (rotate != null) { rotate.Angle = -30; }
            await Task.Delay(50);

            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                double sc;
                // The scale curve overshoots and settles: a square-root rise to 1.25 by mid-run, a
                // dip to 0.95, a rebound to 1.05, then a settle at 1.0. For example, at progress
                // 0.25 the curve gives sqrt(0.5) × 1.25 ≈ 0.88.
                if (progress < 0.5) sc = Math.Pow(progress / 0.5, 0.5) * 1.25;
                else if (progress < 0.7) { double p2 = (progress - 0.5) / 0.2; sc = 1.25 - (0.3 * p2); }
                else if (progress < 0.85) { double p3 = (progress - 0.7) / 0.15; sc = 0.95 + (0.1 * p3); }
                else { double p4 = (progress - 0.85) / 0.15; sc = 1.05 - (0.05 * p4); }

                // The curve is mapped onto the range 0.1 to 1.0, so 0.88 becomes a scale of about
                // 0.90 and the 1.25 peak becomes 1.225.
                if (scale != null) { scale.ScaleX = 0.1 + 0.9 * sc; scale.ScaleY = 0.1 + 0.9 * sc; }
                // The tilt unwinds to 0 by two thirds of the run, and the opacity is full by one
                // third.
                if (rotate != null) rotate.Angle = -30.0 * (1.0 - Math.Min(1.0, progress * 1.5));
                _unlockCoinContainer.Opacity = Math.Min(1.0, progress * 3.0);
                await Task.Delay(duration / steps);
            }
            if (scale != null) { scale.ScaleX = 1.0; scale.ScaleY = 1.0; }
            if (rotate != null) rotate.Angle = 0;
            _unlockCoinContainer.Opacity = 1;
        }

        private async Task AnimateParticlesBurstOutward()
        {
            if (_unlockParticleCanvas == null) return;
            var tasks = new System.Collections.Generic.List<Task>();
            int count = 0;
            // Only ellipses whose Tag is a double are animated. Each gets its own concurrent task
            // with a random start delay of 0 to 200 ms and a travel distance of 80 to 180 px along
            // its stored angle.
            foreach (var child in _unlockParticleCanvas.Children)
            {
                if (child is Ellipse e)
                {
                    object? tag = e.Tag;
                    if (tag is double angle)
                    {
                        double delay = _random.NextDouble() * 200;
                        double distance = 80 + (_random.NextDouble() * 100);
                        double fX = 140 + Math.Cos(angle) * distance;
                        double fY = 140 + Math.Sin(angle) * distance;
                        tasks.Add(AnimateParticleOutward(e, 140, 140, fX, fY, (int)delay));
                        count++;
                    }
                }
            }
            // The method completes only when the last delayed particle has finished, roughly 200 +
            // 620 ms.
            await Task.WhenAll(tasks);
        }

        private async Task AnimateParticleOutward(Ellipse particle, double startX, double startY, double endX, double endY, int delay)
        {
            await Task.Delay(delay);
            particle.Opacity = 1.0;
            int duration = 600;
            int steps = 30;
            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                // The quadratic ease-out makes the particle shoot out quickly and then slow down.
                double easedProgress = 1.0 - Math.Pow(1.0 - progress, 2);
                Canvas.SetLeft(particle, startX + (endX - startX) * easedProgress);
                Canvas.SetTop(particle, startY + (endY - startY) * easedProgress);
                // Opacity rises from 0.8 over the first 30% of travel, then falls linearly to 0 at
                // the end.
                if (progress < 0.3) particle.Opacity = 0.8 + (progress * 1.0);
                else particle.Opacity = Math.Max(0, 1.0 - ((progress - 0.3) / 0.7));
                await Task.Delay(duration / steps);
            }
            particle.Opacity = 0;
        }

        private async Task AnimateUnlockButtonAppear()
        {
            // All three button layers must exist; otherwise nothing changes.
            if (_unlockBtnGlitch1 == null || _unlockBtnGlitch2 == null || _unlockBtnText == null) return;
            // The text appears 50 ms in, and both glitch layers are hidden 60 ms later.
            await Task.Delay(50);
            _unlockBtnText.Opacity = 1;
            await Task.Delay(60);
            _unlockBtnGlitch1.Opacity = 0;
            _unlockBtnGlitch2.Opacity = 0;
        }

        private async Task AnimateUnlockButtonGlitchEngrave()
        {
            if (_unlockBtnGlitch1 == null || _unlockBtnGlitch2 == null || _unlockBtnText == null) return;
            // Six flickers alternate the two glitch layers at 25 ms each. Each flash shifts its
            // layer by a random -4 to 4 px, since Next's upper bound of 5 is exclusive.
            for (int flicker = 0; flicker < 6; flicker++)
            {
                _unlockBtnGlitch1.Opacity = 0.8;
                if (_unlockBtnGlitch1.RenderTransform is TranslateTransform t1) t1.X = _random.Next(-4, 5);
                await Task.Delay(25);
                _unlockBtnGlitch1.Opacity = 0;
                _unlockBtnGlitch2.Opacity = 0.8;
                if (_unlockBtnGlitch2.RenderTransform is TranslateTransform t2) t2.X = _random.Next(-4, 5);
                await Task.Delay(25);
                _unlockBtnGlitch2.Opacity = 0;
            }
            // After the flicker, the layers close in from ±3 px to ±1 px while fading, then vanish
            // 40 ms after the text is fully shown.
            _unlockBtnGlitch1.Opacity = 0.6;
            _unlockBtnGlitch2.Opacity = 0.6;
            if (_unlockBtnGlitch1.RenderTransform is TranslateTransform t3) t3.X = -3;
            if (_unlockBtnGlitch2.RenderTransform is TranslateTransform t4) t4.X = 3;
            await Task.Delay(50);
            if (_unlockBtnGlitch1.RenderTransform is TranslateTransform t5) t5.X = -1;
            if (_unlockBtnGlitch2.RenderTransform is TranslateTransform t6) t6.X = 1;
            _unlockBtnGlitch1.Opacity = 0.3;
            _unlockBtnGlitch2.Opacity = 0.3;
            _unlockBtnText.Opacity = 1.0;
            await Task.Delay(40);
            _unlockBtnGlitch1.Opacity = 0;
            _unlockBtnGlitch2.Opacity = 0;
        }

        private async Task AnimateButtonParticleInward(Rectangle particle, double startX, double startY, double endX, double endY, int delay)
        {
            await Task.Delay(delay);
            particle.Opacity = 0.8;
            int duration = 400;
            int steps = 20;
            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                // A power of 1.3 eases in, so the particle starts slowly and speeds up toward its
                // target.
                double easedProgress = Math.Pow(progress, 1.3);
                Canvas.SetLeft(particle, startX + (endX - startX) * easedProgress);
                Canvas.SetTop(particle, startY + (endY - startY) * easedProgress);
                // Opacity holds at 0.8 for the first half, then falls linearly to 0 at the end.
                if (progress > 0.5) particle.Opacity = 0.8 * (1.0 - ((progress - 0.5) / 0.5));
                await Task.Delay(duration / steps);
            }
            particle.Opacity = 0;
        }

        private void ApplyThemeStyles()
        {
            // Posting to the UI dispatcher means the theme work runs on the UI thread even when
            // this is called from another thread. The checks run in a fixed order: Quantum Blue,
            // then Crimson Dominion, then Chrome, then the default. The first enabled flag wins
            // and the others are ignored.
            Dispatcher.UIThread.Post(() =>
            {
                if (ThemeService.Instance.IsQuantumBlueEnabled)
                {
                    ApplyQuantumBlueTheme();
                    return;
                }
                if (ThemeService.Instance.IsCrimsonDominionEnabled)
                {
                    ApplyCrimsonDominionTheme();
                    return;
                }
                if (ThemeService.Instance.IsChromeEnabled)
                {
                    ApplyChromeThemeStyles();
                    return;
                }
                ApplyDefaultTheme();
            });
        }

        private void ApplyChromeThemeStyles()
        {
            // Clearing local values, rather than setting new ones, lets the background, title
            // colour and card brushes fall back to whatever styles or inherited values apply.
            this.ClearValue(UserControl.BackgroundProperty);

            if (_pageTitle != null)
            {
                _pageTitle.ClearValue(TextBlock.ForegroundProperty);
            }

            // Any card field that is null is skipped, so this works with whichever cards exist.
            var cards = new[] { _totalIxlazaCard, _lockedIxlazaCard, _unlockedIxlazaCard, _stakingControlsBorder, _activeLocksBorder, _vaultStatsBorder };
            foreach (var card in cards)
            {
                if (card != null)
                {
                    card.ClearValue(Border.BackgroundProperty);
                    card.ClearValue(Border.BorderBrushProperty);
                }
            }
        }
    }
}
