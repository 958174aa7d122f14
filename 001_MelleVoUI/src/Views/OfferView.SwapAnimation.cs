/*
 * Builds a swap confirmation card entirely in code inside the panel named
 * QuantumSwapAnimationHost, then animates it in fixed stages. The one async method creates a
 * bordered card with a logo area, 300 randomly placed and coloured glyphs, a title, a stats grid
 * filled from _viewModel and a button. It then drives each stage by setting properties inside
 * loops paced with Task.Delay. The stages run strictly in order: card zoom-in, glyph shake, glyph
 * burst with logo pop, three aura pulses, and a one-by-one fade-in of the text and button. The
 * shared flag _swapAnimationRunning stops overlapping runs, and the button handler later tears the
 * card down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MelleVo.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelleVo.UI.Views;

public partial class OfferView : UserControl
{
    /// <summary>
    /// Runs to completion only after every staged loop has finished, so a caller that awaits it
    /// resumes after the last fade-in. Any exception is caught and written to the console rather
    /// than surfacing to the caller.
    /// </summary>
    private async Task PlayQuantumSwapAnimationAsync()
    {
        // A second call while a run is in progress returns at once instead of stacking a second
        // card and a second set of loops on the same host.
        if (_swapAnimationRunning) return;
        // The flag is set before the try block, but every exit below, including the early return
        // when the host is missing, passes through the finally block that clears it.
        _swapAnimationRunning = true;

        try
        {
            // Without this host panel there is nowhere to draw. The method returns quietly, and
            // the finally block still resets the flag.
            var host = this.FindControl<Panel>("QuantumSwapAnimationHost");
            if (host == null) return;

            // Removes any card left from an earlier run, so only one card is ever shown.
            host.Children.Clear();

            // Unseeded per call, so glyph positions, colours and motion differ on every play.
            Random rnd = new Random();
            
            string[] mysticSymbols = new string[]
            {
                "𖥂", "⬡", "ᛟ", "ᚱ", "ᛊ", "ᚷ", "ᛉ", "ᛏ", "ᚠ", "ᛗ", "⟁", "⟐", "⟊", "◬", "◈", "⊛", "⊕", "⊗", "⌬", "⏣",
                "☿", "♆", "♅", "⚶", "⚷", "✧", "✦", "❋", "❖", "⬢", "Ψ", "Ω", "Σ", "Δ", "Φ", "Λ", "Ξ", "Π", "Θ", "Ϡ"
            };

            // The outer card. Every later control is nested in it, and it is the only child added
            // to the host.
            var container = new Border()
            {
                Width = 540,
                Height = 640,
                Background = new SolidColorBrush(Color.Parse("#0F0A1A")),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BoxShadow = BoxShadows.Parse("0 0 80 20 #668A2BE2"), 
                BorderBrush = new LinearGradientBrush
                {
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.Parse("#00FFFF"), 0),
                        new GradientStop(Color.Parse("#8A2BE2"), 0.5),
                        new GradientStop(Color.Parse("#FF00FF"), 1)
                    }
                }
            };

            var mainLayout = new StackPanel
            {
                Margin = new Thickness(20),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Square 420 by 420 area whose centre, at 210,210, is the point the glyph positions
            // below are measured from.
            var animArea = new Panel
            {
                Width = 420,
                Height = 420,
                HorizontalAlignment = HorizontalAlignment.Center,
                ClipToBounds = false
            };

            // Starts invisible at 30% scale. The burst stage grows and fades it in around its
            // centre.
            var logoImage = new Avalonia.Controls.Image
            {
                Width = 220,
                Height = 220,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                RenderTransform = new ScaleTransform(0.3, 0.3),
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative)
            };

            // Records whether the bitmap loaded. The z-order step and both logo scaling blocks are
            // skipped when it stays false.
            bool imageLoaded = false;
            // Set before any source is assigned, so the bitmap is drawn with high-quality
            // interpolation whenever it is scaled during the pop.
            RenderOptions.SetBitmapInterpolationMode(logoImage, BitmapInterpolationMode.HighQuality);

            // Путь прямой и проверенный: Проект > Assets > Images > Sx.png
            try
            {
                using (var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://MelleVo.UI/Assets/Images/Sx.png")))
                {
                    logoImage.Source = new Bitmap(stream);
                    imageLoaded = true;
                }
            }
            catch
            {
                // Any failure to open or decode the asset leads here. A 90 pixel gradient circle
                // replaces the logo, and it is added first so the aura and glyph canvas draw over
                // it.
                var placeholder = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 90,
                    Height = 90,
                    Fill = new RadialGradientBrush
                    {
                        GradientStops = new GradientStops
                        {
                            new GradientStop(Color.Parse("#00FFFF"), 0),
                            new GradientStop(Color.Parse("#8A2BE2"), 0.5),
                            new GradientStop(Color.Parse("#FF00FF"), 1)
                        }
                    },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                animArea.Children.Add(placeholder);
            }

            // Round glow behind the logo. Its 140 radius matches the largest distance a glyph can
            // start from the centre, so the glyph cloud begins inside it.
            var logoAura = new Border
            {
                Width = 280,
                Height = 280,
                CornerRadius = new CornerRadius(140),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                BoxShadow = BoxShadows.Parse("0 0 100 35 #558A2BE2"),
                Background = new RadialGradientBrush
                {
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.Parse("#30BB88FF"), 0),
                        new GradientStop(Color.Parse("#208A2BE2"), 0.4),
                        new GradientStop(Color.Parse("#1000FFCC"), 0.7),
                        new GradientStop(Colors.Transparent, 1)
                    }
                }
            };

            // Same size as animArea, so canvas coordinates share the 210,210 centre. Clipping is
            // off so glyphs stay visible after they fly past the canvas edge.
            var symbolsCanvas = new Canvas
            {
                Width = 420,
                Height = 420,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = false 
            };

            // Capacity matches the 300 glyphs created by the loop below.
            var symbolsList = new List<SymbolData>(300);

            for (int i = 0; i < 300; i++)
            {
                // A random angle and a radius from 0 to 140 place each glyph inside a disc around
                // the centre. For example, angle 0 and radius 100 give an origin of 310,210.
                double originAngle = rnd.NextDouble() * Math.PI * 2;
                double originRadius = rnd.NextDouble() * 140; 
                double originX = 210 + Math.Cos(originAngle) * originRadius;
                double originY = 210 + Math.Sin(originAngle) * originRadius;

                string symbolText = mysticSymbols[rnd.Next(mysticSymbols.Length)];
                // Picks one of four colour bands, 0 to 3. The upper bounds of Next are exclusive,
                // so 256 yields at most 255 and each cast to byte stays in range.
                int colorType = rnd.Next(4);
                byte r, g, b;

                if (colorType == 0) { r = (byte)rnd.Next(120, 180); g = (byte)rnd.Next(30, 80); b = (byte)rnd.Next(200, 256); }
                else if (colorType == 1) { r = (byte)rnd.Next(0, 60); g = (byte)rnd.Next(200, 256); b = (byte)rnd.Next(200, 256); }
                else if (colorType == 2) { r = (byte)rnd.Next(200, 256); g = (byte)rnd.Next(0, 80); b = (byte)rnd.Next(200, 256); }
                else { r = (byte)rnd.Next(180, 256); g = (byte)rnd.Next(180, 256); b = (byte)rnd.Next(200, 256); }

                // The font family is a comma-separated fallback list, so glyphs missing from one
                // font can be drawn by the next. Initial opacity is between 0.5 and 1.0, and the
                // starting rotation is random.
                var text = new TextBlock
                {
                    Text = symbolText,
                    FontFamily = new FontFamily("Noto Sans Bamum, Segoe UI Historic, Segoe UI Symbol, Arial Unicode MS"),
                    FontSize = rnd.Next(10, 30),
                    Foreground = new SolidColorBrush(Color.FromRgb(r, g, b)),
                    Opacity = rnd.NextDouble() * 0.5 + 0.5,
                    RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                    RenderTransform = new RotateTransform(rnd.Next(0, 360))
                };

                // Canvas places by top-left corner. The same 12 pixel shift is applied to the
                // origin here and to both stored points, so the motion stays consistent with the
                // starting spot.
                Canvas.SetLeft(text, originX - 12);
                Canvas.SetTop(text, originY - 12);
                symbolsCanvas.Children.Add(text);

                // Direction outward from the centre. In the 310,210 example it is 100,0, with
                // length 100.
                double directionX = originX - 210;
                double directionY = originY - 210;
                double dirLen = Math.Sqrt(directionX * directionX + directionY * directionY);
                // A glyph born exactly at the centre has zero length. Clamping to 1 avoids a
                // divide by zero, and with a zero direction its target equals its origin, so it
                // does not move.
                if (dirLen < 1.0) dirLen = 1.0;
                
                // Flight distance is 350 to 600 pixels along the unit direction. In the example,
                // 400 gives a target of 710,210, stored as 698,198 after the shift.
                double flyDistance = 350 + rnd.NextDouble() * 250;
                double targetX = originX + (directionX / dirLen) * flyDistance;
                double targetY = originY + (directionY / dirLen) * flyDistance;

                // Captures per-glyph motion parameters once, so the shake and burst loops only
                // read them.
                symbolsList.Add(new SymbolData
                {
                    Element = text,
                    OriginX = originX - 12,
                    OriginY = originY - 12,
                    TargetX = targetX - 12,
                    TargetY = targetY - 12,
                    ShakeAngle = rnd.Next(-30, 31),
                    ShakeSpeed = 0.3 + rnd.NextDouble() * 0.4,
                    ShakeRepeats = rnd.Next(4, 9),
                    CrackleMin = text.Opacity,
                    ExplodeSpeed = 0.02 + rnd.NextDouble() * 0.02,
                    SpinRate = 15 + rnd.NextDouble() * 25,
                    CurrentAngle = (text.RenderTransform as RotateTransform)?.Angle ?? 0
                });
            }

            // Children added later draw on top in a Panel, so the order is aura, then logo, then
            // glyphs over both.
            animArea.Children.Add(logoAura);
            if (imageLoaded) animArea.Children.Add(logoImage);
            animArea.Children.Add(symbolsCanvas);

            // ТЕКСТОВЫЙ БЛОК С БЕЗОПАСНЫМ И ЯВНЫМ ДОСТУПОМ К _viewModel (ЗАЩИТА ОТ NULL)
            var successTitle = new TextBlock
            {
                Text = _viewModel?.T_QuantumSwapExecuted ?? "QUANTUM SWAP EXECUTED",
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, -20, 0, 4),
                Opacity = 0,
                Foreground = new LinearGradientBrush
                {
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.Parse("#00FFFF"), 0),
                        new GradientStop(Color.Parse("#BB88FF"), 0.5),
                        new GradientStop(Color.Parse("#00FFFF"), 1)
                    }
                }
            };

            var successSubtitle = new TextBlock
            {
                Text = _viewModel?.T_LedgerTransferComplete ?? "INSTANT LEDGER TRANSFER COMPLETE",
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = new SolidColorBrush(Color.Parse("#8A2BE2")),
                Opacity = 0
            };

            var line = new Border
            {
                Height = 2,
                CornerRadius = new CornerRadius(1),
                Margin = new Thickness(30, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Opacity = 0,
                Background = new LinearGradientBrush
                {
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Colors.Transparent, 0),
                        new GradientStop(Color.Parse("#8A2BE2"), 0.15),
                        new GradientStop(Color.Parse("#FF00FF"), 0.5),
                        new GradientStop(Color.Parse("#8A2BE2"), 0.85),
                        new GradientStop(Colors.Transparent, 1)
                    }
                }
            };

            var infoCard = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#15FFFFFF")),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 10, 0, 0),
                Opacity = 0
            };

            var statsGrid = new Grid
            {
                RowDefinitions = RowDefinitions.Parse("Auto,Auto,Auto"),
                ColumnDefinitions = ColumnDefinitions.Parse("*,*")
            };

            // With no view model, all three figures fall back to 0 and display as 0.000000 IXLAZA,
            // $0.0000 and $0.0000.
            double ixlazaAmt = _viewModel?.QuantumAmountReceived ?? 0;
            double ixlazaPrice = _viewModel?.QuantumPricePerIxlaza ?? 0;
            double totalUsdc = _viewModel?.QuantumTotalUSDC ?? 0;

            var txtR1Label = new TextBlock { Text = _viewModel?.T_IxlazaReceivedLabel ?? "IXLAZA RECEIVED:", FontSize = 13, Margin = new Thickness(0, 5), Foreground = new SolidColorBrush(Color.Parse("#64C8FF")) };
            Grid.SetRow(txtR1Label, 0); Grid.SetColumn(txtR1Label, 0);
            
            // F6 gives six decimals, so 12.5 shows as 12.500000. The price and total rows use F4,
            // so 0.042 shows as $0.0420.
            var txtR1Val = new TextBlock { Text = $"{ixlazaAmt:F6} IXLAZA", FontSize = 15, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 5), Foreground = new SolidColorBrush(Color.Parse("#00FF80")) };
            Grid.SetRow(txtR1Val, 0); Grid.SetColumn(txtR1Val, 1);

            var txtR2Label = new TextBlock { Text = _viewModel?.T_PricePerIxlazaLabel ?? "PRICE PER IXLAZA:", FontSize = 13, Margin = new Thickness(0, 5), Foreground = new SolidColorBrush(Color.Parse("#64C8FF")) };
            Grid.SetRow(txtR2Label, 1); Grid.SetColumn(txtR2Label, 0);
            
            var txtR2Val = new TextBlock { Text = $"${ixlazaPrice:F4}", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 5), Foreground = new SolidColorBrush(Color.Parse("#FFC800")) };
            Grid.SetRow(txtR2Val, 1); Grid.SetColumn(txtR2Val, 1);

            var txtR3Label = new TextBlock { Text = _viewModel?.T_TotalUsdcLabel ?? "TOTAL USDC:", FontSize = 13, Margin = new Thickness(0, 5), Foreground = new SolidColorBrush(Color.Parse("#64C8FF")) };
            Grid.SetRow(txtR3Label, 2); Grid.SetColumn(txtR3Label, 0);
            
            var txtR3Val = new TextBlock { Text = $"${totalUsdc:F4}", FontSize = 15, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 5), Foreground = new SolidColorBrush(Color.Parse("#FF64FF")) };
            Grid.SetRow(txtR3Val, 2); Grid.SetColumn(txtR3Val, 1);

            statsGrid.Children.Add(txtR1Label);
            statsGrid.Children.Add(txtR1Val);
            statsGrid.Children.Add(txtR2Label);
            statsGrid.Children.Add(txtR2Val);
            statsGrid.Children.Add(txtR3Label);
            statsGrid.Children.Add(txtR3Val);
            infoCard.Child = statsGrid;

            // Starts at opacity 0 like the other panels, so it cannot be seen until the final
            // fade-in stage reaches it.
            var okButton = new Button
            {
                Content = new TextBlock { Text = _viewModel?.T_ContinueToUniverse ?? "CONTINUE TO UNIVERSE", FontWeight = FontWeight.Bold, FontSize = 14 },
                Padding = new Thickness(25, 12),
                Margin = new Thickness(0, 15, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                CornerRadius = new CornerRadius(8),
                FontWeight = FontWeight.Bold,
                FontSize = 14,
                Foreground = Brushes.White,
                Cursor = new Cursor(StandardCursorType.Hand),
                Opacity = 0,
                Background = new LinearGradientBrush
                {
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.Parse("#0096FF"), 0),
                        new GradientStop(Color.Parse("#8A2BE2"), 0.5),
                        new GradientStop(Color.Parse("#FF00FF"), 1)
                    }
                }
            };

            // The card is hidden first, so it disappears even when the wallet refresh is slow. The
            // host is cleared only after the refresh finishes.
            okButton.Click += async (s, ev) =>
            {
                // Hiding the container does not remove it. It stays in the host until the Clear at
                // the end of the handler.
                container.IsVisible = false;
                if (_viewModel != null)
                {
                    _viewModel.ShowQuantumSwapNotification = false;
                    await _viewModel.RefreshWalletAsync();
                }
                host.Children.Clear();
            };

            // List order sets the order of the final sequential reveal, matching the top-to-bottom
            // layout.
            var panelsWithFadeIn = new List<Control> { successTitle, successSubtitle, line, infoCard, okButton };

            mainLayout.Children.Add(animArea);
            mainLayout.Children.Add(successTitle);
            mainLayout.Children.Add(successSubtitle);
            mainLayout.Children.Add(line);
            mainLayout.Children.Add(infoCard);
            mainLayout.Children.Add(okButton);
            container.Child = mainLayout;
            host.Children.Add(container);

            // The card starts transparent at 80% size. With a centre origin, it grows around its
            // middle rather than from a corner.
            container.Opacity = 0;
            container.RenderTransform = new ScaleTransform(0.8, 0.8);
            container.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
            
            int containerStepsCount = 12;
            // Thirteen frames about 16 ms apart. Opacity rises linearly while the scale follows
            // the eased curve from 0.8 toward 1.0.
            for (int i = 0; i <= containerStepsCount; i++)
            {
                double progress = (double)i / containerStepsCount;
                container.Opacity = progress;
                double scale = 0.8 + 0.2 * EaseOutCubic(progress);
                ((ScaleTransform)container.RenderTransform).ScaleX = scale;
                ((ScaleTransform)container.RenderTransform).ScaleY = scale;
                await Task.Delay(16);
            }
            // Pins the exact end state after the loop, so later stages start from full opacity and
            // scale 1 regardless of the curve's last value.
            container.Opacity = 1;
            ((ScaleTransform)container.RenderTransform).ScaleX = 1.0;
            ((ScaleTransform)container.RenderTransform).ScaleY = 1.0;

            // About 50 frames of in-place jitter before the burst. Glyphs rotate and flicker but
            // do not move.
            int shakeSteps = 50; 
            for (int step = 0; step < shakeSteps; step++)
            {
                foreach (var sym in symbolsList)
                {
                    // The rotation swings around the stored base angle by at most the glyph's
                    // ShakeAngle.
                    double angleOffset = Math.Sin(step * sym.ShakeSpeed * 2) * sym.ShakeAngle;
                    if (sym.Element.RenderTransform is RotateTransform rotate) rotate.Angle = sym.CurrentAngle + angleOffset;

                    // Opacity oscillates between CrackleMin and 1.0. For example, a glyph starting
                    // at 0.6 flickers in the range 0.6 to 1.0.
                    double currentOpacity = sym.CrackleMin + (1.0 - sym.CrackleMin) * (0.5 + 0.5 * Math.Sin(step * sym.ShakeSpeed * 5));
                    sym.Element.Opacity = currentOpacity;
                }
                await Task.Delay(16);
            }

            // Forty-five frames, steps 0 through 44 inclusive, so the last frame uses progress
            // exactly 1.
            int maxExplodeSteps = 44; 
            for (int step = 0; step <= maxExplodeSteps; step++)
            {
                double progress = (double)step / maxExplodeSteps;
                double easeT = EaseOutCubic(progress);

                foreach (var sym in symbolsList)
                {
                    // Each glyph moves from its origin toward its target by the eased fraction, so
                    // the motion is fast at first and slower near the end.
                    double moveX = sym.OriginX + (sym.TargetX - sym.OriginX) * easeT;
                    double moveY = sym.OriginY + (sym.TargetY - sym.OriginY) * easeT;
                    
                    Canvas.SetLeft(sym.Element, moveX);
                    Canvas.SetTop(sym.Element, moveY);

                    // Fades out faster than it travels. Opacity hits 0 at a progress of about
                    // 0.77, around step 34, and Max keeps it from going negative.
                    sym.Element.Opacity = Math.Max(0, 1.0 - progress * 1.3);

                    if (sym.Element.RenderTransform is RotateTransform rotate)
                    {
                        // Spin grows with the eased value. For example, SpinRate 20 at an eased
                        // value of 0.5 adds 300 degrees to the base angle.
                        rotate.Angle = sym.CurrentAngle + sym.SpinRate * 30 * easeT;
                    }
                }

                if (imageLoaded)
                {
                    // Progress is scaled by 1.2 and capped at 1, so the elastic pop completes by
                    // about step 37, before the glyphs stop.
                    double elProgress = EaseOutElastic(Math.Min(1.0, progress * 1.2));
                    // Maps the elastic output onto a scale from 0.3 up to an overshoot target of
                    // 1.15.
                    double imgScale = 0.3 + (1.15 - 0.3) * elProgress;
                    ((ScaleTransform)logoImage.RenderTransform).ScaleX = imgScale;
                    ((ScaleTransform)logoImage.RenderTransform).ScaleY = imgScale;
                    // The logo becomes fully opaque halfway through the burst, at progress 0.5.
                    logoImage.Opacity = Math.Min(1.0, progress * 2.0);
                }

                // The aura reaches its 0.9 cap at progress 0.6 and holds there for the rest of the
                // burst.
                logoAura.Opacity = Math.Min(0.9, progress * 1.5); 
                await Task.Delay(16);
            }

            // Snaps the logo back to its resting scale of 1 after the overshoot target of 1.15.
            if (imageLoaded)
            {
                ((ScaleTransform)logoImage.RenderTransform).ScaleX = 1.0;
                ((ScaleTransform)logoImage.RenderTransform).ScaleY = 1.0;
                logoImage.Opacity = 1.0;
            }

            // Three pulses, each with a 13-frame rise and a 13-frame fall about 14 ms apart. The
            // shadow is swapped between a brighter and a dimmer preset at each turn.
            for (int i = 0; i < 3; i++)
            {
                int halfSteps = 12;
                for (int step = 0; step <= halfSteps; step++)
                {
                    double pulseProgress = (double)step / halfSteps;
                    // The rise goes from 0.25 toward 0.6 along the eased curve, which is where the
                    // fall below begins.
                    logoAura.Opacity = 0.25 + 0.35 * EaseOutCubic(pulseProgress);
                    await Task.Delay(14);
                }
                logoAura.BoxShadow = BoxShadows.Parse("0 0 100 40 #55BB88FF");
                for (int step = 0; step <= halfSteps; step++)
                {
                    double pulseProgress = (double)step / halfSteps;
                    // The fall is linear, from 0.6 down to 0.3.
                    logoAura.Opacity = 0.6 - 0.3 * pulseProgress;
                    await Task.Delay(14);
                }
                logoAura.BoxShadow = BoxShadows.Parse("0 0 60 25 #338A2BE2");
            }

            // Settles the aura into a dimmer resting state that stays on screen while the text
            // appears.
            logoAura.Opacity = 0.4;
            logoAura.BoxShadow = BoxShadows.Parse("0 0 70 30 #448855FF");
            logoAura.Background = new RadialGradientBrush
            {
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.Parse("#25AA77FF"), 0),
                    new GradientStop(Color.Parse("#207744CC"), 0.4),
                    new GradientStop(Color.Parse("#1000CCFF"), 0.7),
                    new GradientStop(Colors.Transparent, 1)
                }
            };

            // Panels are revealed one at a time: each gets 25 short frames of eased fade, then a
            // 60 ms pause before the next one starts.
            foreach (var item in panelsWithFadeIn)
            {
                int fadeSteps = 24;
                for (int step = 0; step <= fadeSteps; step++)
                {
                    item.Opacity = EaseOutCubic((double)step / fadeSteps);
                    await Task.Delay(5);
                }
                // Pins full opacity in case the eased curve's last value falls short of 1.
                item.Opacity = 1.0;
                await Task.Delay(60);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[QUANTUM-SWAP-ANIM] Error: {ex.Message}");
        }
        finally
        {
            // Cleared on success, on the early return and on an exception alike, so a later call
            // can play the animation again.
            _swapAnimationRunning = false;
        }
    }
}
