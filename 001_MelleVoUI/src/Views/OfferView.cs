/*
 * Builds a deposit-confirmation overlay in code inside the view's "QuantumAnimationHost" panel,
 * plays it frame by frame, and then hands control back to the view model when the user continues.
 * A single method creates the whole visual tree and then runs five awaited frame loops in order:
 * the panel fades and scales in, 300 random glyphs shake, the glyphs burst outward while the image
 * and orb bloom, the orb pulses three times, and the text rows fade in one after another. Each
 * loop sets control properties directly and awaits Task.Delay between frames to set the pace. The
 * shared flag _quantumAnimationRunning is raised for the whole run and lowered in a finally block.
 * The continue button's handler fades the panel out and calls CompleteDepositConfirmation on an
 * OfferViewModel data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using MelleVo.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelleVo.Core.Helpers;

namespace MelleVo.UI.Views;

public partial class OfferView : UserControl
{
    /// <summary>
    /// Because this is async void, nothing awaits it; any exception inside the sequence is caught
    /// below and written to the console instead of reaching the caller.
    /// </summary>
    private async void RunDepositConfirmQuantumAnimation()
    {
        // The flag is set before the try so the finally block clears it even when the host is
        // missing and the method returns at once.
        _quantumAnimationRunning = true;

        try
        {
            // If no host is found, the run ends before any visuals are created.
            var host = this.FindControl<Panel>("QuantumAnimationHost");
            if (host == null) return;

            // Clearing the host removes whatever an earlier run left there, so the new panel
            // becomes the host's only child.
            host.Children.Clear();

            // One unseeded Random drives every per-symbol value, so each run lays out a different
            // pattern.
            var rnd = new System.Random();

            // ═══════════════════════════════════════════════════════
            // PANEL
            // ═══════════════════════════════════════════════════════
            var panel = new Border
            {
                Width = 700,
                Height = 780,
                Background = new SolidColorBrush(Color.Parse("#0F00FFFF")),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(15),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BoxShadow = BoxShadows.Parse("0 0 80 20 #6600FFFF")
            };

            panel.BorderBrush = new LinearGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.Parse("#00FFFF"), 0),
                    new GradientStop(Color.Parse("#8A2BE2"), 0.5),
                    new GradientStop(Color.Parse("#FF00FF"), 1)
                }
            };

            // This vertical stack holds the animation canvas on top and the text rows beneath it,
            // and it becomes the panel's only child.
            var layer = new StackPanel
            {
                Margin = new Thickness(20),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // ═══════════════════════════════════════════════════════
            // ANIMATION CANVAS
            // 500px — holds the orb, the Sx image and the symbol canvas
            // ═══════════════════════════════════════════════════════
            var animationCanvas = new Panel
            {
                Width = 500,
                Height = 500,
                HorizontalAlignment = HorizontalAlignment.Center,
                ClipToBounds = false
            };

            // The image starts invisible at 30% scale around its centre. The bloom step grows it
            // and fades it in, and it joins the tree only if the bitmap loads.
            var sxImage = new Image
            {
                Width = 280,
                Height = 280,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                RenderTransform = new ScaleTransform(0.3, 0.3),
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative)
            };

            var sxLoaded = false;

            // High-quality interpolation matters here because the bloom scales the image above its
            // natural size before it settles.
            RenderOptions.SetBitmapInterpolationMode(sxImage, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);

            // A failure of any kind while loading the asset falls through to a drawn circle, so
            // the animation still runs without the image.
            try
            {
                using var stream = AssetLoader.Open(new Uri("avares://MelleVo.UI/Assets/Images/Sx.png"));
                sxImage.Source = new Avalonia.Media.Imaging.Bitmap(stream);
                // sxLoaded becomes true only once the bitmap is assigned, and every later step
                // checks it before touching sxImage.
                sxLoaded = true;
            }
            catch
            {
                // The fallback circle is added before the orb, so it sits beneath the orb and the
                // symbols. It is never animated and stays fully visible throughout.
                var fallback = new Ellipse
                {
                    Width = 90,
                    Height = 90,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Fill = new RadialGradientBrush
                    {
                        GradientStops =
                        {
                            new GradientStop(Color.Parse("#00FFFF"), 0),
                            new GradientStop(Color.Parse("#8A2BE2"), 0.5),
                            new GradientStop(Color.Parse("#FF00FF"), 1)
                        }
                    }
                };
                animationCanvas.Children.Add(fallback);
            }

            // ── MASTERPIECE ORB ──────────────────────────────────
            // 340px radial glow, hidden until the bloom starts.
            var orbOverlay = new Border
            {
                Width = 340,
                Height = 340,
                CornerRadius = new CornerRadius(170),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                BoxShadow = BoxShadows.Parse("0 0 100 35 #55FFFAF0"),
                Background = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#30FFFDF8"), 0),
                        new GradientStop(Color.Parse("#20FFF8EE"), 0.40),
                        new GradientStop(Color.Parse("#1000FFCC"), 0.70),
                        new GradientStop(Colors.Transparent,       1.0)
                    }
                }
            };

            // Unclipped canvas that positions the symbols
            var symbolCanvas = new Canvas
            {
                Width = 500,
                Height = 500,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = false
            };

            // ═══════════════════════════════════════════════════════
            // 300 SYMBOLS — children of symbolCanvas
            // Symbol ring radius = 160px from the canvas centre
            // ═══════════════════════════════════════════════════════
            var symbols = new List<SymbolData>(300);

            // Each symbol gets a random start inside a disc of radius 160 around the canvas
            // centre, plus a target 400–700 px further out along the same ray from the centre.
            for (int i = 0; i < 300; i++)
            {
                // Canvas coordinates: centre is at 250,250
                const double ringCentre = 250, radRadius = 160;
                double angle = rnd.NextDouble() * Math.PI * 2.0;
                // Distance is drawn uniformly rather than weighted by area, so symbols crowd
                // toward the centre: about half land within 80 px of it.
                double dist = rnd.NextDouble() * radRadius;
                // Example: an angle of 0 with dist 100 gives a start point of (350, 250).
                double startX = ringCentre + Math.Cos(angle) * dist;
                double startY = ringCentre + Math.Sin(angle) * dist;

                // The first 150 symbols use one glyph and the last 150 use the hexagon, so the mix
                // is always even.
                string s = i < 150 ? "𖥂" : "⬡";
                // Next excludes its upper bound, so g spans 0–79 while b and a span 180–255, all
                // within byte range.
                byte g = (byte)rnd.Next(0,   80);
                byte b = (byte)rnd.Next(180, 256);
                byte a = (byte)rnd.Next(180, 256);

                // FromRgb receives g, b and a as red, green and blue, so every symbol has low red
                // and high green and blue. Opacity lands between 0.5 and 1.0, rotation is a whole
                // number of degrees from 0 to 359, and the comma-separated family names form a
                // fallback chain.
                var sym = new TextBlock
                {
                    Text       = s,
                    FontFamily = new FontFamily("Noto Sans Bamum, Segoe UI Historic, Segoe UI Symbol, Arial Unicode MS"),
                    FontSize   = rnd.Next(12, 28),
                    Foreground = new SolidColorBrush(Color.FromRgb(g, b, a)),
                    Opacity    = rnd.NextDouble() * 0.5 + 0.5,
                    RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                    RenderTransform = new RotateTransform(rnd.Next(0, 360))
                };

                // Subtracting 12 shifts the block's top-left corner so its middle sits roughly on
                // the start point. The same offset is stored in both origin and target, so the
                // bloom moves the block along the true ray.
                Canvas.SetLeft(sym, startX - 12);
                Canvas.SetTop (sym, startY - 12);
                symbolCanvas.Children.Add(sym);

                // Explosion uses 400–700px range — symbols travel outward from the centre
                double dx = startX - ringCentre, dy = startY - ringCentre;
                double dlen = Math.Sqrt(dx * dx + dy * dy);
                // The clamp prevents division by zero for a symbol at the exact centre. Such a
                // symbol barely travels, because dx and dy are near zero.
                if (dlen < 1) dlen = 1;
                double explodeDist = 400 + rnd.NextDouble() * 300;
                // Example: a start of (350, 250) gives dx = 100 and dlen = 100. With explodeDist
                // 550 the target is (900, 250), stored as 888 after the offset. That lies far
                // outside the 500 px canvas, which is why neither canvas clips.
                double targetX = startX + (dx / dlen) * explodeDist;
                double targetY = startY + (dy / dlen) * explodeDist;

                // ShakeAngle falls in −30 to 30 degrees, ShakeSpeed in 0.3–0.7 and SpinRate in
                // 15–40. CrackleMin keeps the starting opacity as the floor of the shake flicker,
                // and CurrentAngle keeps the starting rotation that both later steps add to.
                symbols.Add(new SymbolData
                {
                    Element       = sym,
                    OriginX       = startX - 12,
                    OriginY       = startY - 12,
                    TargetX       = targetX - 12,
                    TargetY       = targetY - 12,
                    ShakeAngle    = rnd.Next(-30, 31),
                    ShakeSpeed    = 0.3 + rnd.NextDouble() * 0.4,
                    ShakeRepeats  = rnd.Next(4, 9),
                    CrackleMin    = sym.Opacity,
                    ExplodeSpeed  = 0.02 + rnd.NextDouble() * 0.02,
                    SpinRate      = 15 + rnd.NextDouble() * 25,
                    CurrentAngle  = ((RotateTransform)sym.RenderTransform!).Angle
                });
            }

            // Orb at the bottom, Sx above it, symbols on top
            animationCanvas.Children.Add(orbOverlay);
            // Without a loaded bitmap, sxImage stays out of the tree and the fallback circle takes
            // its place.
            if (sxLoaded)
                animationCanvas.Children.Add(sxImage);
            animationCanvas.Children.Add(symbolCanvas);

            // ── Text / UI ladder ─────────────────────────────────
            var title = new TextBlock
            {
                Text = "DEPOSIT VERIFIED",
                FontSize = 24,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, -30, 0, 4),
                Opacity = 0,
                Foreground = new LinearGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#00FFFF"), 0),
                        new GradientStop(Color.Parse("#00FF88"), 0.5),
                        new GradientStop(Color.Parse("#00FFFF"), 1)
                    }
                }
            };

            var subtitle = new TextBlock
            {
                Text                = "QUANTUM LEDGER TRANSFER COMPLETE",
                FontSize            = 12,
                Foreground          = new SolidColorBrush(Color.Parse("#8A2BE2")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin              = new Thickness(0,0,0,10),
                Opacity             = 0
            };

            var divider = new Border
            {
                Height              = 2,
                CornerRadius        = new CornerRadius(1),
                Margin              = new Thickness(30, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Opacity             = 0,
                Background          = new LinearGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Colors.Transparent, 0),
                        new GradientStop(Color.Parse("#00FFFF"), 0.15),
                        new GradientStop(Color.Parse("#FF00FF"), 0.5),
                        new GradientStop(Color.Parse("#00FFFF"), 0.85),
                        new GradientStop(Colors.Transparent, 1)
                    }
                }
            };

            // The amount falls back to "0.00" when there is no view model or it reports no value.
            // It is read once here, so later changes to it are not shown.
            var amount = _viewModel?.DepositConfirmedAmount ?? "0.00";

            var amountView = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 6,
                Margin = new Thickness(0, 12, 0, 0),
                Opacity = 0,
                Children =
                {
                    new TextBlock { Text = amount, FontSize = 46, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
                    new TextBlock
                    {
                        Text = "USDC",
                        FontSize = 20,
                        FontWeight = FontWeight.Bold,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(0,0,0,10),
                        Foreground = new LinearGradientBrush
                        {
                            GradientStops =
                            {
                                new GradientStop(Color.Parse("#00FFFF"), 0),
                                new GradientStop(Color.Parse("#00FF88"), 1)
                            }
                        }
                    }
                }
            };

            var message = new TextBlock
            {
                Text                = "Credited to your quantum wallet",
                FontSize            = 13,
                Foreground          = new SolidColorBrush(Color.Parse("#6688AA")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity             = 0
            };

            var secured = new Border
            {
                CornerRadius        = new CornerRadius(10),
                Padding             = new Thickness(20, 12),
                HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness     = new Thickness(1),
                Margin              = new Thickness(0, 10, 0, 0),
                Opacity             = 0,
                Background          = new LinearGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#0A001A2A"), 0),
                        new GradientStop(Color.Parse("#1500FFFF"), 0.5),
                        new GradientStop(Color.Parse("#0A001A2A"), 1)
                    }
                },
                BorderBrush = new LinearGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#2200FF88"), 0),
                        new GradientStop(Color.Parse("#4400FFFF"), 0.5),
                        new GradientStop(Color.Parse("#2200FF88"), 1)
                    }
                },
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock { Text = "🔐", FontSize = 16 },
                        new TextBlock
                        {
                            Text = "SPHINCS+ quantum-secured",
                            FontSize = 12,
                            Foreground = new SolidColorBrush(Color.Parse("#00FF88")),
                            VerticalAlignment = VerticalAlignment.Center,
                            Opacity = 0.9
                        }
                    }
                }
            };

            var continueBtn = new Button
            {
                Content = new TextBlock
                {
                    Text = "ᛃ  CONTINUE TO OFFERS",
                    FontWeight = FontWeight.Bold,
                    FontSize = 15
                },

                Padding = new Thickness(28, 14),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                CornerRadius = new CornerRadius(10),
                FontWeight = FontWeight.Bold,
                FontSize = 15,
                Foreground = Brushes.White,
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = new LinearGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#0096FF"), 0),
                        new GradientStop(Color.Parse("#8A2BE2"), 0.5),
                        new GradientStop(Color.Parse("#FF00FF"), 1)
                    }
                },

                Opacity = 0
            };

            // This handler runs outside the animation's try block, so its failures are not caught
            // by the catch below.
            continueBtn.Click += async (_, __) =>
            {
                // Disabling the button first stops a second click from starting another fade-out
                // or a second completion call.
                continueBtn.IsEnabled = false;

                // Yielding returns to the dispatcher once before the fade loop begins.
                await System.Threading.Tasks.Task.Yield();

                // Animate panel out
                for (int step = 0; step <= 16; step++)
                {
                    // Seventeen steps of about 16 ms take the panel from opacity 1 to 0 in roughly
                    // a quarter second.
                    double progress = step / 16.0;
                    panel.Opacity = 1.0 - progress;

                    await System.Threading.Tasks.Task.Delay(16);
                }

                // Hit testing is turned off so the now invisible panel stops catching pointer
                // input over the view.
                panel.IsHitTestVisible = false;

                await System.Threading.Tasks.Task.Delay(150);

                // The panel is not removed here (the next run clears the host); the view model is
                // told that the confirmation is done.
                if (DataContext is OfferViewModel context)
                {
                    // Completion is signalled only when the data context is an OfferViewModel.
                    // With any other context the panel fades and nothing further happens.
                    context.CompleteDepositConfirmation();
                }
            };

            // The order of this list sets the reveal order in step 5, and it matches the order in
            // which the rows are stacked below.
            var uiElements = new List<Control>
            {
                title,
                subtitle,
                divider,
                amountView,
                message,
                secured,
                continueBtn
            };

            // ═══════════════════════════════════════════════════════
            // ASSEMBLY — animation canvas first, then the text ladder
            // ═══════════════════════════════════════════════════════
            layer.Children.Add(animationCanvas);
            layer.Children.Add(title);
            layer.Children.Add(subtitle);
            layer.Children.Add(divider);
            layer.Children.Add(amountView);
            layer.Children.Add(message);
            layer.Children.Add(secured);
            layer.Children.Add(continueBtn);

            panel.Child = layer;
            host.Children.Add(panel);

            // The panel starts hidden at 80% size around its centre, and step 1 animates both
            // values from these starting points.
            panel.Opacity = 0;
            panel.RenderTransform = new ScaleTransform(0.8, 0.8);
            panel.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);

            // The chime runs on a thread-pool task that is not awaited, so sound and animation run
            // side by side. Its result and any exception are discarded.
            _ = Task.Run(() => SoundService.PlayOfferChimeSoundAsync());

            // ═══════════════════════════════════════════════════════
            // STEP 1 — PANEL FADES AND SCALES IN
            // ═══════════════════════════════════════════════════════
            const int fadeInFrames = 12;
            // Frames 0 to 12 inclusive give 13 updates of roughly 16 ms each. Opacity rises
            // linearly while scale follows the easing curve.
            for (int frame = 0; frame <= fadeInFrames; frame++)
            {
                double progress = (double)frame / fadeInFrames;
                panel.Opacity = progress;

                double scale = 0.8 + 0.2 * EaseOutCubic(progress);
                ((ScaleTransform)panel.RenderTransform!).ScaleX = scale;
                ((ScaleTransform)panel.RenderTransform!).ScaleY = scale;

                await Task.Delay(16);
            }

            // Final values are written explicitly so the panel rests at full opacity and scale
            // whatever the last eased value was.
            panel.Opacity = 1.0;
            ((ScaleTransform)panel.RenderTransform!).ScaleX = 1.0;
            ((ScaleTransform)panel.RenderTransform!).ScaleY = 1.0;

            // ═══════════════════════════════════════════════════════
            // STEP 2 — SHAKE
            // ═══════════════════════════════════════════════════════
            const int shakeFrames = 50;
            // This step runs 50 frames of about 16 ms. Symbols stay in place; only their rotation
            // and opacity change.
            for (int frame = 0; frame < shakeFrames; frame++)
            {
                double progress = (double)frame / shakeFrames;
                _ = progress;

                foreach (var sym in symbols)
                {
                    // Rotation swings around the stored start angle by up to ShakeAngle degrees,
                    // and the phase advances ShakeSpeed × 2 radians per frame. Example: a
                    // ShakeSpeed of 0.5 advances one radian per frame, so a full swing takes about
                    // 6.3 frames.
                    double cycle       = Math.Sin(frame * sym.ShakeSpeed * 2) * sym.ShakeAngle;
                    if (sym.Element.RenderTransform is RotateTransform rt)
                        rt.Angle = sym.CurrentAngle + cycle;

                    // Opacity flickers between CrackleMin and 1 at two and a half times the swing
                    // rate. Example: a CrackleMin of 0.6 gives 0.6 when the sine is −1 and 1.0
                    // when it is 1.
                    double crackle     = sym.CrackleMin +
                                         (1.0 - sym.CrackleMin) * (0.5 + 0.5 * Math.Sin(frame * sym.ShakeSpeed * 5));
                    sym.Element.Opacity = crackle;
                }

                await Task.Delay(16);
            }

            // ═══════════════════════════════════════════════════════
            // STEP 3 — BLOOM (symbols burst outward, Sx and orb appear)
            // ═══════════════════════════════════════════════════════
            const int bloomFrames = 44;
            // Frames 0 to 44 inclusive give 45 updates. Progress is linear, and its eased value
            // drives movement and spin.
            for (int frame = 0; frame <= bloomFrames; frame++)
            {
                double progress = (double)frame / bloomFrames;
                double eased    = EaseOutCubic(progress);

                foreach (var sym in symbols)
                {
                    // Position follows the eased value, so at an eased value of 0.5 a symbol sits
                    // halfway between its origin and its target.
                    double targetX = sym.OriginX + (sym.TargetX - sym.OriginX) * eased;
                    double targetY = sym.OriginY + (sym.TargetY - sym.OriginY) * eased;

                    Canvas.SetLeft(sym.Element, targetX);
                    Canvas.SetTop(sym.Element,  targetY);

                    // The fade ignores easing. Opacity reaches 0 once progress passes 1/1.3 ≈
                    // 0.77, around frame 34, so symbols vanish before the burst ends; Math.Max
                    // keeps the value from going negative.
                    sym.Element.Opacity = Math.Max(0, 1.0 - progress * 1.3);

                    // At full easing the spin adds SpinRate × 30 degrees, which comes to between
                    // 450 and 1200 degrees over the burst.
                    if (sym.Element.RenderTransform is RotateTransform rt)
                        rt.Angle = sym.CurrentAngle + sym.SpinRate * 30 * eased;
                }

                if (sxLoaded)
                {
                    // Multiplying progress by 1.2 and clamping at 1 lets the image's easing finish
                    // by progress ≈ 0.83, before the loop ends.
                    double sxEased = EaseOutElastic(Math.Min(1, progress * 1.2));
                    // Scale is 0.3 plus 0.85 times the easing value, which gives 1.15 when that
                    // value is 1. The lines after the loop reset it to exactly 1.
                    double sxScale = 0.3 + 0.85 * sxEased;
                    ((ScaleTransform)sxImage.RenderTransform!).ScaleX = sxScale;
                    ((ScaleTransform)sxImage.RenderTransform!).ScaleY = sxScale;
                    // The image becomes fully opaque by progress 0.5.
                    sxImage.Opacity = Math.Min(1, progress * 2.0);
                }

                // Orb opacity climbs at 1.5 times the rate of progress and is capped at 0.9, which
                // it reaches at progress 0.6.
                orbOverlay.Opacity = Math.Min(0.9, progress * 1.5);

                await Task.Delay(16);
            }

            // These lines pin the image at its exact resting size and opacity after the burst.
            if (sxLoaded)
            {
                ((ScaleTransform)sxImage.RenderTransform!).ScaleX = 1.0;
                ((ScaleTransform)sxImage.RenderTransform!).ScaleY = 1.0;
                sxImage.Opacity = 1.0;
            }

            // ═══════════════════════════════════════════════════════
            // STEP 4 — 3 ORB PULSES
            // ═══════════════════════════════════════════════════════
            for (int f = 0; f < 3; f++)
            {
                // Each of the three pulses runs 15 rising and 15 falling steps at about 14 ms
                // each.
                const int riseFrames = 14;
                for (int i = 0; i <= riseFrames; i++)
                {
                    // On the rise, opacity is 0.25 plus 0.35 times the easing value. The first
                    // rise therefore replaces the 0.9 left by the bloom immediately.
                    double eased2 = EaseOutCubic((double)i / riseFrames);
                    orbOverlay.Opacity = 0.25 + 0.35 * eased2;

                    await Task.Delay(14);
                }

                // The shadow widens at the peak of each pulse and narrows again after the fall.
                orbOverlay.BoxShadow = BoxShadows.Parse("0 0 100 40 #55FFFAF0");

                const int fallFrames = 14;
                for (int i = 0; i <= fallFrames; i++)
                {
                    double disp = (double)i / fallFrames;
                    // The fall is linear, from 0.6 down to 0.3 over 15 steps.
                    orbOverlay.Opacity = 0.6 - 0.3 * disp;

                    await Task.Delay(14);
                }

                orbOverlay.BoxShadow = BoxShadows.Parse("0 0 60 25 #33FFFAF0");
            }

            // Settle
            orbOverlay.Opacity    = 0.40;
            // After the pulses the orb switches to a fixed dimmer shadow and new gradient colours,
            // which stay for the rest of the display.
            orbOverlay.BoxShadow  = BoxShadows.Parse("0 0 70 30 #448855FF");
            orbOverlay.Background = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.Parse("#25AA77FF"), 0),
                    new GradientStop(Color.Parse("#207744CC"), 0.40),
                    new GradientStop(Color.Parse("#1000CCFF"), 0.70),
                    new GradientStop(Colors.Transparent,          1.0)
                }
            };

            // ═══════════════════════════════════════════════════════
            // STEP 5 — TEXT / UI ELEMENTS FADE IN ONE BY ONE
            // ═══════════════════════════════════════════════════════
            foreach (var element in uiElements)
            {
                // Each row fades in over 25 steps of about 5 ms, then waits 60 ms before the next
                // begins, so the seven rows appear one after another.
                const int elementFadeFrames = 24;
                for (int f = 0; f <= elementFadeFrames; f++)
                {
                    double t = (double)f / elementFadeFrames;
                    // Opacity follows the easing value during the loop and is set to exactly 1
                    // once the loop ends.
                    element.Opacity = EaseOutCubic(t);

                    await Task.Delay(5);
                }

                element.Opacity = 1.0;

                await Task.Delay(60);
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the partly built panel stays in the host in whatever
            // state it reached.
            Console.WriteLine("[QUANTUM-ANIM] Error: " + ex.Message);
        }
        finally
        {
            // This finally block always runs, so the flag drops whether the sequence finished,
            // returned early or failed.
            _quantumAnimationRunning = false;
        }
    }
}
