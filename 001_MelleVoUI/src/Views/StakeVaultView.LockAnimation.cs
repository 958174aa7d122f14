/*
 * Plays frame-by-frame success animations for a stake vault view's lock and unlock screens. Each
 * animation is a loop that sets transforms, sizes, opacity or canvas positions and then awaits
 * Task.Delay before the next frame. The reset methods put every element back to the start values
 * that the animate methods count from: the logo sits 200 px to the left at 1.2 scale, the title
 * and cards are pushed down, and the overlays are hidden. The create methods fill canvases with
 * hidden ellipses, which the explode and converge methods later move using the shared _random.
 * PlayUnlockSuccessAnimation runs the unlock stages in a fixed order, either awaiting each one or
 * only spacing it from the next with a delay.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
namespace MelleVo.UI.Views
{
    public partial class StakeVaultView : UserControl
    {
        /// <summary>
        /// Returns every lock-animation element to the start value its animation reads. Because of
        /// this, a replay begins from the same frame instead of from wherever the last run stopped.
        /// Each element is null-checked, so a template missing one part still resets the others.
        /// </summary>
        private void ResetLockAnimationStates()
        {
            // Here the door's RenderTransform is read as a single RotateTransform. If it is any
            // other type, the cast gives null and the angle is not touched.
            var transform = _lockVaultDoor?.RenderTransform as RotateTransform;
            
            if (transform is not null)
            {
                transform.Angle = 0;
            }
            
            if (_lockSealFlash is not null)
            {
                _lockSealFlash.Opacity = 0;
                _lockSealFlash.StrokeThickness = 0;
            }
            
            if (_lockLogoContainer is not null)
            {
                _lockLogoContainer.Opacity = 0;
                
                // The logo's transform children are found by position: index 0 is the translate, 1
                // the scale and 2 the rotate. AnimateLogoFlyIn and AnimateLogoShrinkAndFade use
                // the same indices, so the group must keep this order.
                var transformGroup = _lockLogoContainer.RenderTransform as TransformGroup;
                if (transformGroup is not null && transformGroup.Children.Count >= 3)
                {
                    if (transformGroup.Children[0] is TranslateTransform translate)
                    {
                        // An X of -200 is where AnimateLogoFlyIn starts, and its formula -200 * (1
                        // - ease) brings it back to 0.
                        translate.X = -200;
                        translate.Y = 0;
                    }
                    
                    if (transformGroup.Children[1] is ScaleTransform scale)
                    {
                        // A scale of 1.2 matches the start value of the 1.2 - 0.7 * ease formula
                        // in AnimateLogoShrinkAndFade.
                        scale.ScaleX = 1.2;
                        scale.ScaleY = 1.2;
                    }
                    
                    if (transformGroup.Children[2] is RotateTransform rotate)
                    {
                        rotate.Angle = 0;
                    }
                }
            }
            
            if (_lockCoinParticles is not null)
            {
                // The canvas is cleared so that CreateLockSparks refills it with fresh hidden
                // sparks. Its opacity stays 0 until AnimateSparksExplode shows it.
                _lockCoinParticles.Children.Clear();
                _lockCoinParticles.Opacity = 0;
            }
            
            if (_lockSparkCanvas is not null)
            {
                _lockSparkCanvas.Children.Clear();
                _lockSparkCanvas.Opacity = 0;
            }
            
            if (_lockGlowRing is not null)
            {
                _lockGlowRing.Opacity = 0;
                // A size of 300 is the base that AnimateGlowRingPulse grows from and returns to.
                _lockGlowRing.Width = 300;
                _lockGlowRing.Height = 300;
                
                var glowTransform = _lockGlowRing.RenderTransform as ScaleTransform;
                if (glowTransform is not null)
                {
                    glowTransform.ScaleX = 1;
                    glowTransform.ScaleY = 1;
                }
            }
            
            if (_lockSuccessTitle is not null)
            {
                _lockSuccessTitle.Opacity = 0;
                var titleTransform = _lockSuccessTitle.RenderTransform as TranslateTransform;
                if (titleTransform is not null)
                {
                    // A Y of 30 matches the offset that AnimateTitleSlideUp eases back to 0.
                    titleTransform.Y = 30;
                }
            }
            
            // A start Y of 50 matches the 50 * (1 - ease) formula in AnimateCardCascade.
            ResetCard(_lockCard1, 50);
            ResetCard(_lockCard2, 50);
            ResetCard(_lockCard3, 50);
            
            if (_lockBtnParticles is not null)
            {
                _lockBtnParticles.Opacity = 0;
            }
            
            if (_lockSuccessButton is not null)
            {
                _lockSuccessButton.Opacity = 0;
            }
            
            if (_lockBtnGlitch1 is not null)
            {
                _lockBtnGlitch1.Opacity = 0;
            }
            
            if (_lockBtnGlitch2 is not null)
            {
                _lockBtnGlitch2.Opacity = 0;
            }
            
            if (_lockBtnText is not null)
            {
                _lockBtnText.Opacity = 0;
            }
        }
        
        /// <summary>
        /// Hides a card and moves its translate to startY. A null card is skipped. A card whose
        /// RenderTransform is not a TranslateTransform is hidden but not moved.
        /// </summary>
        private void ResetCard(Border card, double startY)
        {
            if (card is null) return;
            
            card.Opacity = 0;
            var transform = card.RenderTransform as TranslateTransform;
            if (transform is not null)
            {
                transform.Y = startY;
            }
        }
        
        /// <summary>
        /// Places 50 hidden sparks on a ring around (150, 150) in the spark canvas. Each spark is
        /// at a random angle and 140 to 170 px from the centre. The distance from the centre is
        /// what AnimateSparksExplode later uses as its outward direction.
        /// </summary>
        private void CreateLockSparks()
        {
            if (_lockSparkCanvas is null) return;
            
            _lockSparkCanvas.Children.Clear();
            
            for (int i = 0; i < 50; i++)
            {
                double angle = _random.NextDouble() * Math.PI * 2;
                double distance = 140 + _random.NextDouble() * 30;
                // The position is the ellipse's top-left corner, not its centre. For example, an
                // angle of 0 and a distance of 150 give Left 300 and Top 150.
                double x = 150 + Math.Cos(angle) * distance;
                double y = 150 + Math.Sin(angle) * distance;
                
                var spark = new Ellipse
                {
                    Width = _random.Next(3, 8),
                    Height = _random.Next(3, 8),
                    Fill = new SolidColorBrush(Color.FromRgb(
                        (byte)_random.Next(0, 100),
                        (byte)_random.Next(180, 255),
                        (byte)255)),
                    Opacity = 0
                };
                
                Canvas.SetLeft(spark, x);
                Canvas.SetTop(spark, y);
                
                _lockSparkCanvas.Children.Add(spark);
            }
        }
        
        /// <summary>
        /// Scatters 60 hidden particles on a flattened ring around (100, 27) in the button particle
        /// canvas. Horizontally they lie 80 to 149 px from the centre. The 0.4 factor squeezes the
        /// vertical spread to about 32 to 60 px, so the ring fits a wide button.
        /// </summary>
        private void CreateLockButtonParticles()
        {
            if (_lockBtnParticles is null) return;
            
            _lockBtnParticles.Children.Clear();
            
            for (int i = 0; i < 60; i++)
            {
                double angle = _random.NextDouble() * Math.PI * 2;
                double distance = _random.Next(80, 150);
                double x = 100 + Math.Cos(angle) * distance;
                double y = 27 + Math.Sin(angle) * distance * 0.4;
                
                var particle = new Ellipse
                {
                    Width = _random.Next(2, 6),
                    Height = _random.Next(2, 6),
                    Fill = new SolidColorBrush(Color.FromRgb(
                        (byte)_random.Next(0, 100),
                        (byte)_random.Next(180, 255),
                        (byte)_random.Next(220, 255))),
                    Opacity = 0
                };
                
                Canvas.SetLeft(particle, x);
                Canvas.SetTop(particle, y);
                
                _lockBtnParticles.Children.Add(particle);
            }
        }
        
        /// <summary>
        /// Slides the logo from X = -200 to 0 with a cubic ease-out over 31 frames of 20 ms each.
        /// For example, at i = 15 the progress is 0.5, the ease is 1 - 0.125 = 0.875, and X is -25.
        /// It returns early if the group has fewer than three children, because index 0 alone is
        /// not enough to prove the layout ResetLockAnimationStates expects.
        /// </summary>
        private async Task AnimateLogoFlyIn()
        {
            var transformGroup = _lockLogoContainer?.RenderTransform as TransformGroup;
            if (transformGroup is null) return;
            
            if (transformGroup.Children.Count < 3) return;
            
            var translate = transformGroup.Children[0] as TranslateTransform;
            
            int duration = 600;
            int steps = 30;
            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                double ease = 1 - Math.Pow(1 - progress, 3);
                
                if (translate is not null)
                {
                    translate.X = -200 * (1 - ease);
                }
                
                // Integer division gives 600 / 30 = 20 ms per frame. Changing duration or steps so
                // they do not divide evenly drops the remainder.
                await Task.Delay(duration / steps);
            }
        }
        
        /// <summary>
        /// Shrinks the logo from 1.2 to 0.5 scale with a quadratic ease-in. The fade only starts
        /// halfway through. For example, at progress 0.75 the ease is 0.5625, the scale is 0.806
        /// and the opacity is 0.5.
        /// </summary>
        private async Task AnimateLogoShrinkAndFade()
        {
            if (_lockLogoContainer is null) return;
            
            var transformGroup = _lockLogoContainer.RenderTransform as TransformGroup;
            if (transformGroup is null) return;
            
            if (transformGroup.Children.Count < 2) return;
            
            var scale = transformGroup.Children[1] as ScaleTransform;
            
            int duration = 400;
            int steps = 20;
            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                double ease = Math.Pow(progress, 2);
                
                if (scale is not null)
                {
                    double scaleValue = 1.2 - (0.7 * ease);
                    scale.ScaleX = scaleValue;
                    scale.ScaleY = scaleValue;
                }
                
                if (progress > 0.5)
                {
                    // This maps progress 0.5 to 1 onto opacity 1 to 0. Before the midpoint, the
                    // opacity is left at whatever value it already has.
                    _lockLogoContainer.Opacity = 1 - ((progress - 0.5) * 2);
                }
                
                await Task.Delay(duration / steps);
            }
            
            // This forces the logo fully hidden, whatever the last frame computed.
            _lockLogoContainer.Opacity = 0;
        }
        
        /// <summary>
        /// Swings the door's rotation from -90 to 0 in the first half of the run. It then adds a
        /// small sine overshoot before settling. At progress 0.6 the ease is 1 + 0.1 * 0.4 *
        /// sin(0.4π), about 1.038, which gives an angle of about 3.4°. At progress 0.8 it is about
        /// 1.032, which gives about 2.9°. This method reads the door's RenderTransform as a
        /// TransformGroup whose first child is the rotate.
        /// </summary>
        private async Task AnimateVaultDoorClose()
        {
            var transformGroup = _lockVaultDoor?.RenderTransform as TransformGroup;
            if (transformGroup is null) return;
            
            if (transformGroup.Children.Count < 1) return;
            
            var rotate = transformGroup.Children[0] as RotateTransform;
            if (rotate is null) return;
            
            int duration = 500;
            int steps = 25;
            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                double ease;
                
                if (progress < 0.5)
                {
                    ease = progress * 2;
                }
                else if (progress < 0.75)
                {
                    // Between progress 0.5 and 0.75 the overshoot amplitude grows with (progress -
                    // 0.5). Between 0.75 and 0.9 it shrinks with (1 - progress), so the wobble
                    // dies out before the flat final segment.
                    ease = 1 + ((progress - 0.5) * 0.4 * Math.Sin((progress - 0.5) * Math.PI * 4));
                }
                else if (progress < 0.9)
                {
                    ease = 1 + ((1 - progress) * 0.2 * Math.Sin((progress - 0.75) * Math.PI * 6));
                }
                else
                {
                    ease = 1;
                }
                
                rotate.Angle = -90 + (90 * ease);
                
                await Task.Delay(duration / steps);
            }
            
            // This snaps the door exactly closed, because the last loop frames may leave a value
            // that is not exactly 0.
            rotate.Angle = 0;
        }
        
        /// <summary>
        /// Turns the door's RotateTransform through one full counter-clockwise turn. It does this
        /// in 60 steps of -6° every 25 ms, about 1.5 s in total. It then sets the angle to 0, which
        /// looks the same as -360 but keeps the stored value from building up over repeated runs.
        /// </summary>
        private async Task AnimateVaultLockDialSpin()
        {
            if (_lockVaultDoor is null) return;
            
            var transform = _lockVaultDoor.RenderTransform as RotateTransform;
            if (transform is null) return;
            
            double endAngle = -360;
            double angle = 0;
            int frames = 60;
            double increment = endAngle / frames;
            
            for (int i = 0; i < frames; i++)
            {
                angle += increment;
                transform.Angle = angle;
                await Task.Delay(25);
            }
            
            transform.Angle = 0;
        }
        
        /// <summary>
        /// Starts AnimateSealFlash without awaiting it, then expands the glow ring as a shockwave.
        /// Over 21 frames the ring grows from 140 to 350 px with a quadratic ease-out, and its
        /// stroke thins from 6 to 1.8. From progress 0.4 the ring also fades. For example, at
        /// progress 0.7 the size is 140 + 210 * 0.91 = 331.1, the stroke is 3.06 and the opacity is
        /// 0.5.
        /// </summary>
        private async Task AnimateOuterRingJumpConfirm()
        {
            AnimateSealFlash();
            
            if (_lockGlowRing is not null)
            {
                _lockGlowRing.Opacity = 1;
                _lockGlowRing.Width = 140;
                _lockGlowRing.Height = 140;
                _lockGlowRing.StrokeThickness = 6;
                
                int steps = 20;
                int duration = 400;
                
                for (int i = 0; i <= steps; i++)
                {
                    double progress = (double)i / steps;
                    double easeOut = 1 - Math.Pow(1 - progress, 2);
                    
                    double size = 140 + (210 * easeOut);
                    _lockGlowRing.Width = size;
                    _lockGlowRing.Height = size;
                    _lockGlowRing.StrokeThickness = 6 * (1 - progress * 0.7);
                    
                    if (progress > 0.4)
                    {
                        _lockGlowRing.Opacity = 1 - ((progress - 0.4) / 0.6);
                    }
                    
                    await Task.Delay(duration / steps);
                }
                
                // Afterwards the ring is left hidden at 140 px with a stroke of 4. This is not the
                // 300 px that ResetLockAnimationStates sets, so AnimateGlowRingPulse, which
                // assumes 300, needs a reset first.
                _lockGlowRing.Opacity = 0;
                _lockGlowRing.Width = 140;
                _lockGlowRing.Height = 140;
                _lockGlowRing.StrokeThickness = 4;
            }
        }
        
        /// <summary>
        /// Makes the ring visible and breathes it three times between 300 and 320 px. Each half of
        /// a pulse is 11 frames of 40 ms, so the whole run takes about 2.6 s. The ring is left
        /// visible at 300 px.
        /// </summary>
        private async Task AnimateGlowRingPulse()
        {
            if (_lockGlowRing is null) return;
            
            _lockGlowRing.Opacity = 1;
            
            for (int pulse = 0; pulse < 3; pulse++)
            {
                for (int i = 0; i <= 10; i++)
                {
                    double progress = (double)i / 10;
                    _lockGlowRing.Width = 300 + (20 * progress);
                    _lockGlowRing.Height = 300 + (20 * progress);
                    await Task.Delay(40);
                }
                
                for (int i = 0; i <= 10; i++)
                {
                    double progress = (double)i / 10;
                    _lockGlowRing.Width = 320 - (20 * progress);
                    _lockGlowRing.Height = 320 - (20 * progress);
                    await Task.Delay(40);
                }
            }
        }
        
        /// <summary>
        /// Starts a move for every spark at once and completes when all of them have finished. Each
        /// spark is pushed outward along the line from the ring centre (150, 150) through its own
        /// position. Each spark gets a random start delay of 0 to 199 ms so they do not all leave
        /// together.
        /// </summary>
        private async Task AnimateSparksExplode()
        {
            if (_lockSparkCanvas is null) return;
            
            _lockSparkCanvas.Opacity = 1;
            
            var tasks = new List<Task>();
            
            foreach (var child in _lockSparkCanvas.Children)
            {
                if (child is Ellipse spark)
                {
                    int delay = _random.Next(0, 200);
                    double startX = Canvas.GetLeft(spark);
                    double startY = Canvas.GetTop(spark);
                    
                    double dx = startX - 150;
                    double dy = startY - 150;
                    double length = Math.Sqrt(dx * dx + dy * dy);
                    // Clamping the length to 1 avoids dividing by zero for a spark that happens to
                    // sit on the centre.
                    if (length < 1) length = 1;
                    
                    // X and Y each draw their own 50 to 100 px push, so the end point can drift a
                    // little off the exact radial line.
                    double endX = startX + (dx / length) * (50 + _random.NextDouble() * 50);
                    double endY = startY + (dy / length) * (50 + _random.NextDouble() * 50);
                    
                    tasks.Add(AnimateSparkAsync(spark, startX, startY, endX, endY, delay));
                }
            }
            
            await Task.WhenAll(tasks);
        }
        
        /// <summary>
        /// Waits the given delay, then shows the spark and moves it in a straight line to the end
        /// point over 21 frames of 20 ms each. The fade covers the last 40% of the run. For
        /// example, at progress 0.8 the opacity is 1 - 0.2 / 0.4 = 0.5.
        /// </summary>
        private async Task AnimateSparkAsync(Ellipse spark, double startX, double startY, 
            double endX, double endY, int delay)
        {
            await Task.Delay(delay);
            spark.Opacity = 1;
            
            int duration = 400;
            int steps = 20;
            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                Canvas.SetLeft(spark, startX + (endX - startX) * progress);
                Canvas.SetTop(spark, startY + (endY - startY) * progress);
                
                if (progress > 0.6)
                {
                    spark.Opacity = 1 - ((progress - 0.6) / 0.4);
                }
                
                await Task.Delay(duration / steps);
            }
            
            spark.Opacity = 0;
        }
        
        /// <summary>
        /// Fades the title in and slides it up from Y = 30 to 0, both on the same cubic ease-out
        /// curve. At the end it sets opacity 1 and Y 0 exactly. A title without a
        /// TranslateTransform only fades.
        /// </summary>
        private async Task AnimateTitleSlideUp(StackPanel title)
        {
            if (title is null) return;
            
            var transform = title.RenderTransform as TranslateTransform;
            
            int duration = 400;
            int steps = 20;
            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                double ease = 1 - Math.Pow(1 - progress, 3);
                
                title.Opacity = ease;
                if (transform is not null)
                {
                    transform.Y = 30 * (1 - ease);
                }
                
                await Task.Delay(duration / steps);
            }
            
            title.Opacity = 1;
            if (transform is not null)
            {
                transform.Y = 0;
            }
        }
        
        /// <summary>
        /// Waits extraDelay, then fades the card in while moving its translate from Y = 50 to 0.
        /// This takes 18 frames, and 350 / 17 integer-divides to 20 ms per frame. The 100 ms pause
        /// at the end is part of the returned task, so a caller that awaits cards one after another
        /// gets that gap between them.
        /// </summary>
        private async Task AnimateCardCascade(Border card, int extraDelay)
        {
            if (card is null) return;
            
            await Task.Delay(extraDelay);
            
            var transform = card.RenderTransform as TranslateTransform;
            
            int duration = 350;
            int steps = 17;
            for (int i = 0; i <= steps; i++)
            {
                double progress = (double)i / steps;
                double ease = 1 - Math.Pow(1 - progress, 3);
                
                card.Opacity = ease;
                if (transform is not null)
                {
                    transform.Y = 50 * (1 - ease);
                }
                
                await Task.Delay(duration / steps);
            }
            
            card.Opacity = 1;
            if (transform is not null)
            {
                transform.Y = 0;
            }
            
            await Task.Delay(100);
        }
        
        /// <summary>
        /// Starts every particle converging and does not await them, so the particles keep moving
        /// while the button fades in. The button fade begins after 150 ms and runs from 0 to 1 over
        /// 11 frames of 15 ms each. Only the button fade decides when this method completes.
        /// </summary>
        private async Task AnimateButtonAppear(Canvas particleCanvas, Button button)
        {
            if (particleCanvas is not null)
            {
                particleCanvas.Opacity = 1;
                
                var tasks = new List<Task>();
                foreach (var child in particleCanvas.Children)
                {
                    if (child is Ellipse particle)
                    {
                        double startX = Canvas.GetLeft(particle);
                        double startY = Canvas.GetTop(particle);
                        // Targets are whole pixels inside 10 to 189 by 10 to 44, which keeps the
                        // particles inside the area around the button.
                        int targetX = _random.Next(10, 190);
                        int targetY = _random.Next(10, 45);
                        
                        tasks.Add(AnimateParticleConverge(particle, startX, startY, targetX, targetY));
                    }
                }
                
                _ = Task.WhenAll(tasks);
            }
            
            if (button is not null)
            {
                await Task.Delay(150);
                for (int i = 0; i <= 10; i++)
                {
                    button.Opacity = i / 10.0;
                    await Task.Delay(15);
                }
                button.Opacity = 1;
            }
        }
        
        /// <summary>
        /// Waits a random 0 to 299 ms, then pulls the particle toward its target with a quadratic
        /// ease-in. At i = 5 of 15, the particle has covered only about 11% of the distance. It
        /// then fades out over six frames of 30 ms each, ending hidden.
        /// </summary>
        private async Task AnimateParticleConverge(Ellipse particle, double startX, double startY, 
            double endX, double endY)
        {
            await Task.Delay(_random.Next(0, 300));
            particle.Opacity = 1;
            
            int steps = 15;
            for (int i = 0; i <= steps; i++)
            {
                double progress = Math.Pow((double)i / steps, 2);
                Canvas.SetLeft(particle, startX + (endX - startX) * progress);
                Canvas.SetTop(particle, startY + (endY - startY) * progress);
                await Task.Delay(20);
            }
            
            for (int i = 0; i <= 5; i++)
            {
                particle.Opacity = 1 - (i / 5.0);
                await Task.Delay(30);
            }
        }

        #region Unlock Animation Logic

        /// <summary>
        /// Runs the unlock sequence. Each stage is either awaited, or started and then spaced from
        /// the next step only by the delay that follows it. Because this is async void, no caller
        /// can await it. Any exception thrown along the awaited path is caught and logged here
        /// instead of escaping.
        /// </summary>
        private async void PlayUnlockSuccessAnimation()
        {
            Console.WriteLine("[StakeVaultView] Playing UNLOCK success animation (Purple-Amber Cyberpunk)!");
            
            try
            {
                // The reset must come before the create calls, because it clears the canvases
                // those calls fill.
                ResetUnlockAnimationStates();
                
                CreateUnlockParticles();
                CreateUnlockButtonParticles();
                CreateDigitizedBlocks();
                
                await AnimateVaultDoorAppear();
                await Task.Delay(200);
                
                // This call is not awaited. It is overlapped with the dial rotation that follows.
                AnimateDigitizedBlocks();
                await AnimateVaultDialRotate();
                await Task.Delay(100);
                
                AnimateLightBeam();
                await Task.Delay(300);
                
                AnimateOuterGlowPulse();
                await AnimateCoinReveal();
                
                AnimateParticlesBurstOutward();
                await Task.Delay(100);
                
                AnimateTitleRise(_unlockSuccessTitle);
                await Task.Delay(100);
                
                // The cards are awaited one after another. The first has no extra delay and each
                // later card waits 100 ms, which gives a staggered cascade.
                await AnimateCardRise(_unlockCard1, 0);
                await AnimateCardRise(_unlockCard2, 100);
                await AnimateCardRise(_unlockCard3, 100);
                await AnimateCardRise(_unlockCard4, 100);
                await Task.Delay(50);
                
                await PlayUnlockButtonDigitalGlitch();
                await AnimateUnlockButtonAppear();
                
                Console.WriteLine("[StakeVaultView] Unlock success animation complete!");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[StakeVaultView] Unlock animation error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Returns every unlock element to its start value: the door, beam and glows are hidden,
        /// the coin is at 0.1 scale, the title and cards are pushed down and the button is at 0.3
        /// scale. The particle canvas is cleared but left at opacity 1, unlike the other overlays,
        /// so particles added later are visible as soon as they are shown individually.
        /// </summary>
        private void ResetUnlockAnimationStates()
        {
            if (_unlockVaultDoor is not null)
            {
                _unlockVaultDoor.Opacity = 0;
                // The door's group is read as rotate then scale.
                var transformGroup = _unlockVaultDoor.RenderTransform as TransformGroup;
                if (transformGroup is not null && transformGroup.Children.Count >= 2)
                {
                    var rotate = transformGroup.Children[0] as RotateTransform;
                    if (rotate is not null) rotate.Angle = 0;
                    
                    var scale = transformGroup.Children[1] as ScaleTransform;
                    if (scale is not null) { scale.ScaleX = 1; scale.ScaleY = 1; }
                }
            }
            
            if (_unlockLightBeam is not null)
            {
                _unlockLightBeam.Opacity = 0;
                _unlockLightBeam.Height = 0;
            }
            
            if (_unlockOuterGlow is not null)
            {
                _unlockOuterGlow.Opacity = 0;
                var glowTransform = _unlockOuterGlow.RenderTransform as ScaleTransform;
                if (glowTransform is not null) { glowTransform.ScaleX = 0.5; glowTransform.ScaleY = 0.5; }
            }
            
            if (_unlockHeartbeatGlow is not null) _unlockHeartbeatGlow.Opacity = 0;
            
            if (_unlockDigitizedCanvas is not null)
            {
                _unlockDigitizedCanvas.Opacity = 0;
                _unlockDigitizedCanvas.Children.Clear();
            }
            
            if (_unlockCircuitCanvas is not null)
            {
                _unlockCircuitCanvas.Opacity = 0;
                _unlockCircuitCanvas.Children.Clear();
            }
            
            if (_unlockWebCanvas is not null)
            {
                _unlockWebCanvas.Opacity = 0;
                _unlockWebCanvas.Children.Clear();
            }
            
            if (_unlockParticleCanvas is not null)
            {
                _unlockParticleCanvas.Opacity = 1;
                _unlockParticleCanvas.Children.Clear();
            }
            
            if (_unlockHexOverlay is not null) _unlockHexOverlay.Opacity = 0;
            
            if (_unlockCoinContainer is not null)
            {
                _unlockCoinContainer.Opacity = 0;
                // The coin's group is the other way round, scale at index 0 and rotate at index 1.
                // Code that touches either group must use the matching order.
                var coinTransformGroup = _unlockCoinContainer.RenderTransform as TransformGroup;
                if (coinTransformGroup is not null && coinTransformGroup.Children.Count >= 2)
                {
                    var scale = coinTransformGroup.Children[0] as ScaleTransform;
                    if (scale is not null) { scale.ScaleX = 0.1; scale.ScaleY = 0.1; }
                    
                    var rotate = coinTransformGroup.Children[1] as RotateTransform;
                    if (rotate is not null) rotate.Angle = 0;
                }
            }
            
            if (_unlockSuccessTitle is not null)
            {
                _unlockSuccessTitle.Opacity = 0;
                var titleTransform = _unlockSuccessTitle.RenderTransform as TranslateTransform;
                if (titleTransform is not null) titleTransform.Y = 20;
            }
            
            ResetCard(_unlockCard1, 30);
            ResetCard(_unlockCard2, 30);
            ResetCard(_unlockCard3, 30);
            ResetCard(_unlockCard4, 30);
            
            if (_unlockBtnParticles is not null) _unlockBtnParticles.Opacity = 0;
            
            if (_unlockSuccessButton is not null)
            {
                _unlockSuccessButton.Opacity = 0;
                var buttonTransform = _unlockSuccessButton.RenderTransform as ScaleTransform;
                if (buttonTransform is not null) { buttonTransform.ScaleX = 0.3; buttonTransform.ScaleY = 0.3; }
            }
            
            if (_unlockBtnGlitch1 is not null) _unlockBtnGlitch1.Opacity = 0;
            if (_unlockBtnGlitch2 is not null) _unlockBtnGlitch2.Opacity = 0;
            if (_unlockBtnText is not null) _unlockBtnText.Opacity = 0;
        }
        
        /// <summary>
        /// Puts the door's rotate and scale back to their rest values, then fades the door from 0
        /// to 1 over 21 frames of 20 ms each, about 420 ms. The door keeps its size and only its
        /// opacity changes.
        /// </summary>
        private async Task AnimateVaultDoorAppear()
        {
            if (_unlockVaultDoor is null) return;
            
            var transformGroup = _unlockVaultDoor.RenderTransform as TransformGroup;
            if (transformGroup is not null && transformGroup.Children.Count >= 2)
            {
                var rotate = transformGroup.Children[0] as RotateTransform;
                if (rotate is not null) rotate.Angle = 0;
                var scale = transformGroup.Children[1] as ScaleTransform;
                if (scale is not null) { scale.ScaleX = 1; scale.ScaleY = 1; }
            }
            
            int steps = 20;
            for (int i = 0; i <= steps; i++)
            {
                _unlockVaultDoor.Opacity = (double)i / steps;
                await Task.Delay(20);
            }
            _unlockVaultDoor.Opacity = 1;
        }
        #endregion
    }
}
