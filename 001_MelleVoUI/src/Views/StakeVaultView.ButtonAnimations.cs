/*
 * Runs the view's timed button and lock-screen animations as async loops that step opacity or
 * scale between Task.Delay pauses, and wires the constructor events that start them. The
 * constructor creates the view model, replays the lock-screen entrance each time the view becomes
 * visible, and routes view-model property changes to the securing, lock-success and unlock-success
 * animations. Lock and unlock sequences move particles onto a button, reveal the button, await the
 * engrave step, then set final styling. Fields such as _random, the particle canvases and the
 * button borders are shared with the class's other members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Animation;
using MelleVo.Core.ViewModels;

namespace MelleVo.UI.Views
{
    public partial class StakeVaultView : UserControl
    {
        private async Task WaitForClipboardAndGenerateOffChain()
        {
            // Waits 200 ms, then marshals RefreshVaultStatsAsync onto the UI thread and awaits it
            // there.
            await Task.Delay(200);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(RefreshVaultStatsAsync);
        }

        private async Task AnimateLockButtonAppear()
        {
            // Without the button the method returns early, so neither the engrave step nor the
            // final border and timer styling runs.
            if (_lockSuccessButton == null) return;

            _lockSuccessButton.Opacity = 0;
            // i runs 0 to 15 inclusive: 16 frames of 20 ms (about 320 ms), with opacity going 0,
            // 1/15, 2/15 … 1.
            int steps = 15;
            for (int i = 0; i <= steps; i++)
            {
                _lockSuccessButton.Opacity = (double)i / steps;
                await Task.Delay(20);
            }
            _lockSuccessButton.Opacity = 1;

            // Final styling waits until the engrave step finishes, so it cannot be overwritten
            // mid-animation by that step.
            await AnimateLockButtonGlitchEngrave();

            // Final freeze state after glitch is complete: stable and static with solid green border.
            if (_lockBtnBorder != null)
            {
                // Border and glow share the same green (46, 204, 113) at thickness 2; the glow is
                // then hidden with opacity 0.
                _lockBtnBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 204, 113)); // Bright green
                _lockBtnBorder.BorderThickness = new Avalonia.Thickness(2);
            }
            if (_lockBtnGlow != null)
            {
                _lockBtnGlow.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 204, 113));
                _lockBtnGlow.BorderThickness = new Avalonia.Thickness(2);
                _lockBtnGlow.Opacity = 0;
            }
            // Zeroing MinHeight and Height as well as Opacity collapses the timer controls out of
            // the layout instead of leaving an invisible gap.
            if (_manualTimerControls != null)
            {
                _manualTimerControls.Opacity = 0;
                _manualTimerControls.MinHeight = 0;
                _manualTimerControls.Height = 0;
            }
        }

        private async Task PlayLockButtonDigitalGlitch()
        {
            if (_lockSuccessButton == null) return;
            // Particles are created before the null check below, which then falls back to the
            // plain reveal only if the canvas is still missing.
            CreateLockButtonParticles();
            
            if (_lockBtnParticles != null)
            {
                _lockBtnParticles.Opacity = 1.0;
                
                var tasks = new System.Collections.Generic.List<Task>();
                // Every particle converges on the same point (100, 27) in the particle canvas's
                // coordinates.
                double targetX = 100.0;
                double targetY = 27.0;
                
                foreach (var child in _lockBtnParticles.Children)
                {
                    // Only Ellipse children are animated; any other child of the canvas is left
                    // alone.
                    if (child is Avalonia.Controls.Shapes.Ellipse p)
                    {
                        double startX = Avalonia.Controls.Canvas.GetLeft(p);
                        double startY = Avalonia.Controls.Canvas.GetTop(p);
                        
                        // A random 0–149 ms start delay per particle staggers the convergence.
                        int delay = _random.Next(0, 150);
                        // Converge into target
                        tasks.Add(AnimateLockBtnParticle(p, startX, startY, targetX, targetY, delay));
                    }
                }
                
                // Vault state loading starts on the thread pool and is not awaited, so it runs
                // while the particles move.
                _ = Task.Run(LoadVaultStateAsync);
                
                // Completes only when every particle animation has finished.
                await Task.WhenAll(tasks);
            }
            else
            {
                // Fallback if the particle canvas is unavailable
                _lockSuccessButton.Opacity = 1.0;
                await AnimateLockButtonGlitchEngrave();
            }
        }
        private async Task PlayUnlockButtonDigitalGlitch()
        {
            // 1. Particles start from behind and go INTO the button (focus inward)
            if (_unlockBtnParticles != null)
            {
                // Rectangles qualify only if their Tag holds a Point origin; others are skipped
                // and do not advance pi.
                _unlockBtnParticles.Opacity = 1.0;
                var tasks = new System.Collections.Generic.List<Task>();
                int pi = 0;
                foreach (var child in _unlockBtnParticles.Children)
                {
                    if (child is Avalonia.Controls.Shapes.Rectangle p && p.Tag is Avalonia.Point origin)
                    {
                        // particles converge quickly
                        double delay = (pi % 15) * 20 + _random.NextDouble() * 100;
                        // Target is around the unlock button's center
                        double targetX = 100.0 + (_random.NextDouble() - 0.5) * 20.0;
                        // Targets jitter around the centre: x in 90–110, y in 25–35.
                        double targetY = 25.0 + _random.NextDouble() * 10.0;
                        tasks.Add(AnimateButtonParticleInward(p, origin.X, origin.Y, targetX, targetY, (int)delay));
                        pi++;
                    }
                }
                // Particle tasks are not awaited, so the button reveal below overlaps them.
                _ = Task.WhenAll(tasks); // Don't block
            }
            
            // Gives the particles a 150 ms head start before the button begins to appear.
            await Task.Delay(150);
            
            // 2. Button Fade-In with Springy Pop / Bounce effect
            if (_unlockSuccessButton != null)
            {
                // If RenderTransform is not a ScaleTransform, scaleTransform is null and only
                // opacity animates.
                var scaleTransform = _unlockSuccessButton.RenderTransform as Avalonia.Media.ScaleTransform;
                // 21 frames of 25 ms, about 525 ms in total.
                for (int step = 0; step <= 20; step++)
                {
                    double t = step / 20.0;
                    // Slower overshoot-zoom spring effect from 0.3 to 1.0 scale
                    double scaleVal;
                    if (t < 0.6)
                    {
                        // Square-root rise to 0.95 over the first 60%: at t = 0.3, sqrt(0.5) ×
                        // 0.95 ≈ 0.672, giving scale 0.3 + 0.7 × 0.672 ≈ 0.77.
                        scaleVal = System.Math.Pow(t / 0.6, 0.5) * 0.95; // Minimal zoom overshoot down curve
                    }
                    else if (t < 0.8)
                    {
                        // Overshoots linearly from 0.95 to 1.05 (scale 1.035) by t = 0.8, then the
                        // next branch settles back to 1.0.
                        scaleVal = 0.95 + (t - 0.6) / 0.2 * 0.1;
                    }
                    else
                    {
                        scaleVal = 1.05 - (t - 0.8) / 0.2 * 0.05;
                    }
                    
                    // Opacity reaches 1 at t ≈ 0.67 (step 14), before the overshoot ends.
                    _unlockSuccessButton.Opacity = Math.Min(1.0, t * 1.5);
                    if (scaleTransform != null)
                    {
                        scaleTransform.ScaleX = 0.3 + 0.7 * scaleVal;
                        scaleTransform.ScaleY = 0.3 + 0.7 * scaleVal;
                    }
                    await Task.Delay(25);
                }
                // Snap to exact end values in case the last frame left rounding error.
                _unlockSuccessButton.Opacity = 1.0;
                if (scaleTransform != null)
                {
                    scaleTransform.ScaleX = 1.0;
                    scaleTransform.ScaleY = 1.0;
                }
                
                await AnimateUnlockButtonGlitchEngrave();
                
                // Cleanup RenderTransform to release memory
                if (_unlockBtnBorder != null) _unlockBtnBorder.RenderTransform = null;
                // With RenderTransform cleared, a later call finds no ScaleTransform and fades
                // opacity only, unless other code assigns one again.
                if (_unlockSuccessButton != null) _unlockSuccessButton.RenderTransform = null;
            }
        }
        public StakeVaultView()
        {
            InitializeComponent();
            // The view model is created here and set as DataContext before BuildVaultContent runs.
            _viewModel = new StakeVaultViewModel();
            DataContext = _viewModel;
            Focusable = true;
            BuildVaultContent();

            this.PropertyChanged += (s, args) =>
            {
                // Fires on every transition to visible, so the lock-screen entrance replays each
                // time the view is shown, after a 200 ms delay taken off the UI thread.
                if (args.Property == IsVisibleProperty && IsVisible)
                {
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(200);
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            await AnimateLockScreenIn();
                        });
                    });
                }
            };

            if (Design.IsDesignMode)
            {
                // In design mode initialization is started without logging its outcome.
                _ = _viewModel.InitializeAsync();
            }
            else
            {
                // The continuation may run on any thread; it only writes the outcome to the
                // console.
                _ = _viewModel.InitializeAsync().ContinueWith(t =>
                {
                    if (t.IsFaulted) Console.WriteLine($"[StakeVaultView] InitializeAsync failed: {t.Exception?.Message}");
                    else Console.WriteLine("[StakeVaultView] InitializeAsync completed");
                });
            }

            // Looked up after InitializeComponent; either field is null if the markup has no
            // element with that name.
            _mainDashboardGrid = this.FindControl<Avalonia.Controls.Grid>("MainDashboardGrid");
            _lockedLayoutGrid = this.FindControl<Avalonia.Controls.Grid>("LockedLayoutGrid");
            
            _viewModel.PropertyChanged += (s, args) =>
            {
                // Dispatches on the changed property name; any other name is ignored.
                if (args.PropertyName == nameof(StakeVaultViewModel.IsVaultLocked))
                {
                    UpdateLockedLayout();
                }
                else if (args.PropertyName == nameof(StakeVaultViewModel.IsLockAnimationPlaying))
                {
                    if (_viewModel.IsLockAnimationPlaying)
                    {
                        // Post queues the start on the UI thread, so it runs after this handler
                        // returns, whichever thread raised the change.
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            StartSecuringVaultAnimation();
                        });
                    }
                    else
                    {
                        // Stopping is called directly on the raising thread, not posted.
                        StopSecuringVaultAnimation();
                    }
                }
                else if (args.PropertyName == nameof(StakeVaultViewModel.ShowLockSuccess))
                {
                    // Only a change to true plays the animation; resetting to false does nothing
                    // here.
                    if (_viewModel.ShowLockSuccess)
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            PlayLockSuccessAnimation();
                        });
                    }
                }
                else if (args.PropertyName == nameof(StakeVaultViewModel.ShowUnlockSuccess))
                {
                    // As with lock success, only a change to true triggers playback.
                    if (_viewModel.ShowUnlockSuccess)
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            PlayUnlockSuccessAnimation();
                        });
                    }
                }
            };


        }
        private async Task PlayButtonRadialParticles(Button button)
        {
            if (button == null) return;
            Avalonia.Controls.Panel? container = button.Content as Avalonia.Controls.Panel;
            // The overlay needs the button's Content to be a Panel; otherwise nothing happens, not
            // even the fade-in.
            if (container == null) return;

            // Sized from the button's current Bounds, which are zero before layout, giving a
            // zero-sized canvas.
            var canvas = new Avalonia.Controls.Canvas
            {
                Width = button.Bounds.Width,
                Height = button.Bounds.Height,
                ClipToBounds = true,
                IsHitTestVisible = false
            };

            var random = new Random();
            // Twelve particles, each 3–6.5 px, randomly lime or white-smoke, starting invisible.
            for (int i = 0; i < 12; i++)
            {
                var particle = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 3.0 + random.NextDouble() * 3.5,
                    Height = 3.0 + random.NextDouble() * 3.5,
                    Fill = random.Next(0, 2) == 0 ? Brushes.Lime : Brushes.WhiteSmoke,
                    Opacity = 0
                };
                
                // Starts fall within the left 80% of the width; Random.Next(0, 0) returns 0 when
                // the width is zero.
                double startX = random.Next(0, (int)(button.Bounds.Width * 0.8));
                double startY = random.Next(0, (int)button.Bounds.Height);
                
                Avalonia.Controls.Canvas.SetLeft(particle, startX);
                Avalonia.Controls.Canvas.SetTop(particle, startY);
                canvas.Children.Add(particle);

                // Convergence is fire-and-forget, with fixed target ranges x 10–189 and y 10–44
                // regardless of button size.
                _ = AnimateParticleConverge(particle, startX, startY, random.Next(10, 190), random.Next(10, 45));
            }

            // Only the first child survives, and only if it is a Canvas; every other child is
            // removed by Clear.
            Canvas? originalPanel = container.Children.FirstOrDefault() as Canvas;
            container.Children.Clear();
            // The particle canvas is added before the original panel, so it renders behind it.
            container.Children.Add(canvas);
            if (originalPanel != null)
            {
                container.Children.Add(originalPanel);
            }

            await Task.Delay(150);

            // 11 frames of 15 ms (about 165 ms) fade the button from 0 to 1.
            for (int i = 0; i <= 10; i++)
            {
                button.Opacity = i / 10.0;
                await Task.Delay(15);
            }
            button.Opacity = 1.0;
        }
    }
}
