/*
 * Wires the wallet setup screen's password boxes, language handling and view-model reactions, and
 * runs its visual effects. WireSetupControls hooks the controls up once, and
 * OnViewModelPropertyChanged turns ErrorMessage, CurrentMode and TosAccepted changes into overlay,
 * animation, sound and glow updates on the UI thread. The create-wallet click checks the terms and
 * the password rules before playing a particle burst. The QR restore flow loads an image, decodes
 * it off the UI thread and hands any text to the view model. Word verification shows a dialog,
 * either as a mobile overlay or as a modal window over a dimmed app, and sets MnemonicVerified on
 * success.
 */
using Avalonia.Animation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using MelleVo.Core.ViewModels;
using MelleVo.Core.Helpers;
using System;
using System.Collections.Generic;
using SkiaSharp;
using System.Linq;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Threading.Tasks;
using Avalonia.Automation;

using System.Collections.Concurrent;
using Avalonia.VisualTree;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using MelleVo.Core.Services;
using System.Runtime.InteropServices;
using MelleVo.UI.Controls;
using MelleVo.UI.Views.Dialogs;
using Avalonia.Media.Imaging;
using MelleVo.UI.Views.Mobile;

namespace MelleVo.UI.Views
{
    public partial class WalletSetupView : UserControl
    {
        /// <summary>
        /// The controls' own wiring: run once by the constructor, after InitializeComponent.
        /// </summary>
        private void WireSetupControls()
        {
            // The watchdog is re-armed on every attach, not only the first, since
            // AttachedToVisualTree fires again each time the view rejoins a tree.
            AttachedToVisualTree += (s, a) => ArmWelcomeVisibilityWatchdog();
            
            // Both boxes feed one update because the feedback compares the password with its
            // confirmation, so a change in either must re-check the pair.
            ConfirmPasswordBox.TextChanged += (_, __) => UpdatePasswordFeedback();
            PasswordBox.TextChanged += (_, __) => UpdatePasswordFeedback();
            // Each eye button passes its own box and icon pair, so the two buttons share one
            // toggle routine but never affect each other's field.
            PwEyeBtn.Click += (_, __) => TogglePasswordReveal(PasswordBox, PwEyeOpen, PwEyeClosed, PwEyeBtn);
            PwEyeBtn2.Click += (_, __) => TogglePasswordReveal(ConfirmPasswordBox, PwEyeOpen2, PwEyeClosed2, PwEyeBtn2);
            // Focus changes refresh the Caps Lock hint only for the first box; the confirm box
            // gets just the text-input tunnel below.
            PasswordBox.GotFocus += (_, __) => UpdateCapsLockHint();
            PasswordBox.LostFocus += (_, __) => UpdateCapsLockHint();
            // A TextBox marks the text it takes as handled, so the Caps Lock guess listens on the
            // tunnel.
            PasswordBox.AddHandler(TextInputEvent, PasswordTextInput, RoutingStrategies.Tunnel);
            ConfirmPasswordBox.AddHandler(TextInputEvent, PasswordTextInput, RoutingStrategies.Tunnel);
            
            // The selector is filled before the language event is subscribed, at construction
            // rather than on load.
            PopulateLanguageSelector();
            // Subscribing on Loaded and removing on Unloaded keeps the singleton from holding the
            // view after it leaves, and keeps one handler per load cycle.
            Loaded += (_, __) => LanguageService.Instance.OnLanguageChanged += OnLanguageChangedExternally;
            Unloaded += (_, __) => LanguageService.Instance.OnLanguageChanged -= OnLanguageChangedExternally;
            
            // Text is read in the language active at construction time.
            LoadWhatIsItContent(); // Load "What is it?" explanation content
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The field is copied to a local so the posted lambdas below act on this view-model
            // instance even if _viewModel is replaced before they run.
            var viewModel = _viewModel;
            if (viewModel == null) return;

            // Only a non-empty message hides the overlay; clearing ErrorMessage to null or empty
            // does nothing here.
            if (e.PropertyName == nameof(viewModel.ErrorMessage) && !string.IsNullOrEmpty(viewModel.ErrorMessage))
            {
                // Hiding is posted to the UI thread, and a failure is logged and swallowed so it
                // cannot escape from the dispatcher callback.
                Dispatcher.UIThread.Post(() => {
                    try { MelleVo.UI.Controls.QuantumLoadingOverlay.Hide(); }
                    catch (Exception hideEx) { LogService.Instance.LogError("SETUP", "Hiding the saving overlay on error failed", hideEx); }
                });
            }
            else if (e.PropertyName == nameof(WalletSetupViewModel.CurrentMode))
            {
                // Use Dispatcher.Post to ensure proper timing after UI update
                Dispatcher.UIThread.Post(() => {
                    // Creating starts the creation effects and sound loop; every other mode runs
                    // the stop branch, so a change between two non-creating modes stops them again
                    // harmlessly.
                    if (viewModel.CurrentMode == SetupMode.Creating)
                    {
                        StartCosmicTextScroll();
                        StartTechDetailsAnimation();
                        StartDivineTigerAnimation();
                        SoundService.StartCreationSoundLoop();
                    }
                    else
                    {
                        StopCosmicTextScroll();
                        StopDivineTigerAnimation();
                        // Stop creation sound kada se iziđe iz creating moda
                        SoundService.StopCreationSoundLoop();
                    }

                    // This check is independent of the one above, so each mode change updates both
                    // the creation effects and the welcome logo pulse.
                    if (viewModel.CurrentMode == SetupMode.Welcome)
                    {
                        // Start logo pulse animation when welcome mode becomes active
                        StartWelcomeAnimations();
                    }
                    else
                    {
                        // Stop logo pulse animation when leaving welcome mode
                        StopLogoPulse();
                    }
                });
            }
            else if (e.PropertyName == nameof(WalletSetupViewModel.TosAccepted))
            {
                // Azuriraj create wallet button glow kada se promeni TOS checkbox
                Dispatcher.UIThread.Post(() => UpdateCreateWalletGlow(viewModel.TosAccepted));
            }
        }

        /// <summary>Fills the "What is it?" panel of the welcome screen.</summary>
        private void LoadWhatIsItContent()
        {
            // Clearing first makes a repeated call replace the three paragraphs instead of
            // appending more.
            WhatIsItPanel.Children.Clear();
            // The key order sets the paragraph order; each text is fetched once, so the blocks do
            // not follow later language changes on their own.
            foreach (var key in new[] { "setup_what_is_it_1", "setup_what_is_it_2", "setup_what_is_it_3" })
            {
                WhatIsItPanel.Children.Add(new TextBlock
                {
                    Text = LanguageService.Instance.Get(key),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.Parse("#B8C7D9"))
                });
            }
        }
        
        /// <summary>
        /// The handler itself only plays the particle effect; it returns quietly when the sender is
        /// not a Button or the terms are not accepted.
        /// </summary>
        private async void OnCreateWalletClick(object? sender, RoutedEventArgs e)
        {
            if (sender is Button btn && _viewModel?.TosAccepted == true)
            {
                var pw = _viewModel?.Password;
                var cpw = _viewModel?.ConfirmPassword;
                // Rules: non-blank, at least 8 characters, equal to the confirmation. "abc12345"
                // with a matching confirmation passes; "abc1234" (7 characters) returns with no
                // message. A null password stops at the first check, so Length is never read on
                // null.
                if (string.IsNullOrWhiteSpace(pw) || pw.Length < 8 || pw != cpw)
                    return; // ostavi isti tihi reject
                // Awaiting keeps the handler running for the roughly 500 ms of the effect.
                await AnimateButtonParticles(btn);
            }
        }

        /// <summary>
        /// Builds a canvas 50 px larger than the button on every side, fills it with 40 dots at
        /// random spots over the button, and moves them for 30 timer frames while the button fades;
        /// set-up errors go to the console.
        /// </summary>
        private async Task AnimateButtonParticles(Button button)
        {
            Avalonia.Controls.Canvas? particleCanvas = null;
            List<(Border particle, double velocityX, double velocityY, double opacity)>? particles = null;
try
            {
                // Get button bounds
                var buttonBounds = button.Bounds;
                
                // Create canvas for particles on top of everything - make it much larger
                particleCanvas = new Avalonia.Controls.Canvas
                {
                    Width = buttonBounds.Width + 100,
                    Height = buttonBounds.Height + 100,
                    IsHitTestVisible = false
                };
                
                // Create particles and store their velocities
                particles = new List<(Avalonia.Controls.Border, double velocityX, double velocityY, double opacity)>();
                // Each dot is 3 to 7 px (Next's upper bound is exclusive) and takes one of two
                // colours with equal odds.
                int particleCount = 40;
                
                for (int i = 0; i < particleCount; i++)
                {
                    var size = _uiRandom.Next(3, 8);
                    var particle = new Avalonia.Controls.Border
                    {
                        Width = size,
                        Height = size,
                        CornerRadius = new CornerRadius(size / 2),
                        Background = new Avalonia.Media.SolidColorBrush(
                            Color.Parse(_uiRandom.Next(2) == 0 ? "#00D4FF" : "#00FF88")),
                        Opacity = 1.0
                    };

                    // Random starting position around button
                    var randomX = _uiRandom.Next((int)buttonBounds.Width);
                    // A button not yet laid out has zero width and height, and Next(0) returns 0,
                    // so every dot then starts at the same corner.
                    var randomY = _uiRandom.Next((int)buttonBounds.Height);
                    
                    // Position relative to the canvas (which is offset by 50px)
                    Avalonia.Controls.Canvas.SetLeft(particle, randomX + 50);
                    // The 50 px shift matches the canvas margin: randomX 10 lands at canvas x 60,
                    // which is 10 px into the button.
                    Avalonia.Controls.Canvas.SetTop(particle, randomY + 50);
                    
                    particleCanvas.Children.Add(particle);
                    
                    // Random velocity for 3D dynamic movement - increased speed for visibility
                    double velocityX = (_uiRandom.NextDouble() - 0.5) * 15;
                    // Horizontal speed lies in [-7.5, 7.5) px per frame; vertical lies in (-15,
                    // -3], always upward because Avalonia's y axis grows downward.
                    double velocityY = -(_uiRandom.NextDouble()) * 12 - 3;
                    
                    particles.Add((particle, velocityX, velocityY, 1.0));
                }
                
                // Add canvas to the parent container of the button
                var buttonParent = button.Parent as Avalonia.Controls.StackPanel;
                // The canvas is attached only when the button sits in a StackPanel inside a Grid;
                // otherwise the dots are animated but never shown.
                if (buttonParent != null)
                {
                    var parentGrid = buttonParent.Parent as Avalonia.Controls.Grid;
                    if (parentGrid != null)
                    {
                        // Being added last puts the canvas after its siblings, so it draws over
                        // them.
                        parentGrid.Children.Add(particleCanvas);
                        
                        // Position canvas based on button body position with offset for larger canvas
                        Avalonia.Controls.Canvas.SetLeft(particleCanvas, buttonBounds.X - 50);
                        Avalonia.Controls.Canvas.SetTop(particleCanvas, buttonBounds.Y - 50);
                    }
                }
                
                // Single timer for both particle and button animation
                var fadeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                // Thirty frames at 16 ms is about 480 ms, which lines up with the 500 ms wait at
                // the end.
                int frameCount = 0;
                const int maxFrames = 30; // 0.5 seconds total
                
                fadeTimer.Tick += (s, args) =>
                {
                    // The counter lives in the closure, so every tick sees and advances the same
                    // value.
                    frameCount++;
                    
                    // Update particles with 3D dynamic movement
                    for (int i = 0; i < particles.Count; i++)
                    {
                        // The tuples are values, so the updated copy has to be written back at
                        // index i, or the new velocity and opacity would be lost next frame.
                        var (particle, velocityX, velocityY, opacity) = particles[i];
                        
                        // Update position
                        var currentLeft = Avalonia.Controls.Canvas.GetLeft(particle);
                        var currentTop = Avalonia.Controls.Canvas.GetTop(particle);
                        
                        Avalonia.Controls.Canvas.SetLeft(particle, currentLeft + velocityX);
                        Avalonia.Controls.Canvas.SetTop(particle, currentTop + velocityY);
                        
                        // Update velocity (gravity effect - particles fall down)
                        velocityY += 0.3;
                        
                        // Fade out
                        opacity = Math.Max(0, opacity - 0.03);
                        // Opacity falls 0.03 per frame, so after 30 frames a dot is at 0.1, not 0;
                        // it disappears when the canvas is removed.
                        particle.Opacity = opacity;
                        
                        particles[i] = (particle, velocityX, velocityY, opacity);
                    }
                    
                    // Continue with button fade animation for 0.5 seconds total
                    button.Opacity = Math.Max(0.3, 1.0 - (frameCount / (double)maxFrames) * 0.7);
                    
                    // The button opacity above falls linearly to 0.3 by frame 30 (frame 15 gives
                    // 0.65); at that frame the timer stops, the canvas is removed and the button
                    // goes back to full opacity.
                    if (frameCount >= maxFrames)
                    {
                        fadeTimer.Stop();
                        
                        // Clean up particle canvas
                        if (particleCanvas.Parent is Avalonia.Controls.Grid parentGrid)
                        {
                            // Removal goes through the canvas's actual parent, so a canvas that
                            // was never attached is simply skipped.
                            parentGrid.Children.Remove(particleCanvas);
                        }
                        
                        // Reset button opacity
                        button.Opacity = 1.0;
                    }
                };
                
                // The timer runs on its own, and the method waits a fixed 500 ms, so it may return
                // just before or just after the last tick.
                fadeTimer.Start();
                
                // Wait for animation to complete
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                // Only set-up errors land here; a Tick handler throws later on the dispatcher,
                // outside this try.
                System.Console.WriteLine($"[PARTICLE] Animation error: {ex.Message}");
            }
        }

        /// <summary>
        /// The overlay stays up for the whole flow and is hidden by the outer finally on every
        /// path, including the early return for no QR code.
        /// </summary>
        private async Task DecodeAndApplyQrAsync(Func<Task<SKBitmap?>> loadBitmap)
        {
            var li = LanguageService.Instance;
            try
            {
                MelleVo.UI.Controls.QuantumLoadingOverlay.Show(this, li.Get("restore_qr_decoding"));

                SKBitmap? bmp = null;
                string? mnemonic = null;
                try
                {
                    // The image is loaded on the calling context, and only the decode goes to the
                    // thread pool so the UI stays responsive.
                    bmp = await loadBitmap();
                    if (bmp is not null)
                        mnemonic = await Task.Run(() => MelleVo.UI.Controls.QrDecode.TryDecode(bmp));
                }
                finally
                {
                    // The bitmap is disposed as soon as decoding ends, even when loading or
                    // decoding throws, before the outer catch runs.
                    bmp?.Dispose();
                }

                // A null bitmap and an image with no readable code both end here with the same
                // "restore_qr_none" message.
                if (string.IsNullOrEmpty(mnemonic))
                {
                    LogService.Instance.LogWarning("QR-RESTORE", "No QR found in supplied image");
                    if (_viewModel != null) _viewModel.ErrorMessage = li.Get("restore_qr_none");
                    return;
                }
                // The decoded text is passed on unchanged; the view model decides whether it is
                // usable.
                _viewModel?.TryApplyScannedMnemonic(mnemonic);
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("QR-RESTORE", "QR decode flow failed", ex);
                // Any exception in loading, decoding or applying ends with the generic invalid-QR
                // message.
                if (_viewModel != null) _viewModel.ErrorMessage = li.Get("restore_qr_invalid");
            }
            finally { MelleVo.UI.Controls.QuantumLoadingOverlay.Hide(); }
        }

        /// <summary>
        /// The returned task completes when the inner async body does, and the whole body runs on
        /// the UI thread.
        /// </summary>
        private Task OnVerifyWordsRequested(string[] words)
        {
            return Dispatcher.UIThread.InvokeAsync(async () =>
            {
                System.Console.WriteLine("[OnVerifyWordsRequested] Inside Dispatcher...");
                
                Control? originalContent = null;
                Window? parentWindow = null;
                
                try
                {
                    var topLevel = TopLevel.GetTopLevel(this);
                    System.Console.WriteLine($"[OnVerifyWordsRequested] TopLevel: {topLevel != null}");
                    
                    if (topLevel == null)
                    {
                        // With no top level nothing is shown and MnemonicVerified stays unchanged.
                        return;
                    }
                    
                    // On a non-window top level with the mobile shell available, the overlay is
                    // shown and the method returns at once; the result arrives later through
                    // OnResult, after the returned task has completed.
                    if (topLevel is not Window && MelleVo.UI.Views.Mobile.MobileShellView.IsAvailable)
                    {
                        var mobileDialog = new VerifyWordsDialog(words) { OverlayMode = true };
                        mobileDialog.OnResult += r =>
                        {
                            MelleVo.UI.Views.Mobile.MobileShellView.CloseOverlay();
                            // Only a true result sets the flag; a false one leaves the previous
                            // value.
                            if (r && _viewModel != null) _viewModel.MnemonicVerified = true;
                        };
                        var mobileHost = new ScrollViewer { Content = mobileDialog };
                        MelleVo.UI.Views.Mobile.MobileShellView.ShowOverlay(mobileHost);
                        return;
                    }

                    // A non-window top level without the mobile shell makes this cast throw; the
                    // catch then finds parentWindow still null and has nothing to restore.
                    parentWindow = (Window)topLevel;
                    System.Console.WriteLine($"[OnVerifyWordsRequested] Got parentWindow");
                    
                    // Add blur overlay to parent
                    var blurOverlay = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        IsHitTestVisible = true
                    };
                    
                    // Add overlay using Grid containment
                    originalContent = parentWindow.Content as Control;
                    // The content must leave the window first, because a control can have only one
                    // logical parent and could not otherwise join the grid.
                    parentWindow.Content = null;               // skini originalni sadrzaj u staging
                    var overlayGrid = new Grid();
                    if (originalContent != null) overlayGrid.Children.Add(originalContent);
                    // Added after the content, the overlay draws on top and, being hit-testable,
                    // takes pointer input away from the app while the dialog is open.
                    overlayGrid.Children.Add(blurOverlay);     // overlay IZNAD -> app blurovan
                    parentWindow.Content = overlayGrid;       // vrati nazad preko overlaya
                    
                    System.Console.WriteLine($"[OnVerifyWordsRequested] Added blur overlay");
                    
                    // Create dialog
                    var dialog = new VerifyWordsDialog(words);
                    // A fixed-size, non-resizable, border-only modal window that stays out of the
                    // taskbar and is centred on its owner.
                    var host = new Window
                    {
                        Width = 750,
                        Height = 700,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        SystemDecorations = SystemDecorations.BorderOnly,
                        ExtendClientAreaToDecorationsHint = true,
                        CanResize = false,
                        ShowInTaskbar = false,
                        Content = dialog
                    };
                    var result = false;
                    // The result lives in the closure; closing the window without OnResult firing
                    // leaves it false.
                    dialog.OnResult += r => { result = r; host.Close(); };
                    
                    System.Console.WriteLine($"[OnVerifyWordsRequested] Created dialog, about to show...");
                    
                    // Wait for dialog result
                    await host.ShowDialog(parentWindow);
                    
                    System.Console.WriteLine($"[OnVerifyWordsRequested] Dialog closed with result: {result}");
                    
                    // Remove overlay and restore content
                    var currentGrid = parentWindow.Content as Grid;
                    if (currentGrid != null && originalContent != null)
                    {
                        // The content is detached from the grid before it goes back to the window,
                        // for the same single-parent rule; the grid and overlay are then dropped.
                        currentGrid.Children.Remove(originalContent);
                    }

                    parentWindow.Content = originalContent;

                    // Mark verification as successful
                    if (result && _viewModel != null)
                    {
                        // Only a confirmed result marks the mnemonic as verified; a failed check
                        // leaves the flag as it was.
                        _viewModel.MnemonicVerified = true;
                    }
                }
                catch (Exception ex)
                {
                    // Failures go to the console, and the restore below runs only when both the
                    // window and its original content were captured.
                    System.Console.WriteLine($"[OnVerifyWordsRequested] Error: {ex.Message}");
                    
                    // Cleanup on error
                    if (parentWindow != null && originalContent != null)
                    {
                        try
                        {
                            if (parentWindow.Content is Grid errorGrid)
                            {
                                errorGrid.Children.Remove(originalContent);
                            }

                            // Any error while restoring is ignored, so this catch cannot throw
                            // from the dispatcher.
                            parentWindow.Content = originalContent;
                        } catch { }
                    }
                }
            });
        }
    }
}
