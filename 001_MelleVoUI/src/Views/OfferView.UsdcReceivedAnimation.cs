/*
 * Part of the offer view that applies fixed dark-theme brushes to its panels and dialog cards, and
 * plays a timed pop-in animation on the children of QuantumAnimationHost while the view model
 * reports a deposit is waiting. The theme method null-checks each control field, so any control
 * that was not resolved is skipped. The animation repeats five phases (wait, grow, settle, hold,
 * shrink), timed by wall-clock time and 30 ms delays. It checks IsDepositWaiting at every step, so
 * it stops early once the wait ends, and it clears the host's children when it finishes. A static
 * table pairs each overlay name with its dialog border name and a show-method key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using MelleVo.Core;
using MelleVo.Core.Services;
using Avalonia.Threading;
using MelleVo.UI.Services;
using MelleVo.UI.Converters;
using QRCoder;
using MelleVo.UI.ViewModels;

namespace MelleVo.UI.Views;

public partial class OfferView : UserControl
{
    #region Overlay Registry

    /// <summary>
    /// Modal overlays of the view.
    /// Each tuple is (OverlayName, DialogName, ShowMethodKey).
    /// </summary>
    private static readonly (string OverlayName, string DialogName, string ShowMethodKey)[] _overlays =
    {
        ("CreateOfferOverlay",   "CreateOfferDialogBorder",   "ShowCreateOfferDialog"),
        ("BuyDialogOverlay",     "BuyDialogBorder",           "ShowBuyDialog"),
        ("DepositDialogOverlay", "DepositDialogBorder",       "ShowDepositDialog"),
        ("WithdrawDialogOverlay","WithdrawDialogBorder",      "ShowWithdrawDialog")
    };

    #endregion

    #region Theme Setup

    /// <summary>
    /// Sets default dark theme colors for controls with hardcoded backgrounds.
    /// </summary>
    private void ApplyDefaultTheme()
    {
        // Dark theme colors
        var surfaceColor = new SolidColorBrush(Color.Parse("#14141F"));
        // One brush instance is assigned to several controls below; the panels share the surface
        // and border brushes.
        var borderColor = new SolidColorBrush(Color.Parse("#2A2A3A"));
        var explorerBg = new SolidColorBrush(Color.Parse("#0A0A0F"));
        var primaryColor = new SolidColorBrush(Color.Parse("#00D4FF"));
        var successColor = new SolidColorBrush(Color.Parse("#00FF88"));

        // Root level - ensure visible background
        if (_rootGrid != null)
            _rootGrid.Background = Brushes.Transparent; // Let window background show through

        // Header
        if (_headerBorder != null)
        {
            // Panels get a 1-pixel outline, while the dialog cards below get a 2-pixel outline in
            // an accent brush.
            _headerBorder.Background = surfaceColor;
            _headerBorder.BorderBrush = borderColor;
            _headerBorder.BorderThickness = new Thickness(1);
        }

        if (_titleText != null)
            _titleText.Foreground = Brushes.White;

        // Filter Bar
        if (_filterBarBorder != null)
        {
            _filterBarBorder.Background = surfaceColor;
            _filterBarBorder.BorderBrush = borderColor;
            _filterBarBorder.BorderThickness = new Thickness(1);
        }

        if (_searchBox != null)
        {
            _searchBox.Background = explorerBg;
            _searchBox.BorderBrush = new SolidColorBrush(Color.Parse("#333333"));
            _searchBox.Foreground = Brushes.White;
        }

        // Offers List
        if (_offersListBorder != null)
        {
            _offersListBorder.Background = surfaceColor;
            _offersListBorder.BorderBrush = borderColor;
            _offersListBorder.BorderThickness = new Thickness(1);
        }

        // Status Bar
        if (_statusBarBorder != null)
        {
            _statusBarBorder.Background = surfaceColor;
            _statusBarBorder.BorderBrush = borderColor;
            _statusBarBorder.BorderThickness = new Thickness(1);
        }

        // Modal Cards
        if (_createOfferDialogBorder != null)
        {
            // Each dialog card gets its own new background brush. The buy dialog uses the success
            // brush, and the create and deposit dialogs use the primary brush.
            _createOfferDialogBorder.Background = new SolidColorBrush(Color.Parse("#1A1A2E"));
            _createOfferDialogBorder.BorderBrush = primaryColor;
            _createOfferDialogBorder.BorderThickness = new Thickness(2);
        }

        if (_buyDialogBorder != null)
        {
            _buyDialogBorder.Background = new SolidColorBrush(Color.Parse("#1A1A2E"));
            _buyDialogBorder.BorderBrush = successColor;
            _buyDialogBorder.BorderThickness = new Thickness(2);
        }

        if (_depositDialogBorder != null)
        {
            _depositDialogBorder.Background = new SolidColorBrush(Color.Parse("#1A1A2E"));
            _depositDialogBorder.BorderBrush = primaryColor;
            _depositDialogBorder.BorderThickness = new Thickness(2);
        }
    }

    #endregion

    #region USDC Received Animation

    /// <summary>
    /// Being async void, this cannot be awaited by callers, which is why the catch below swallows
    /// every exception instead of letting it escape.
    /// </summary>
    private async void RunQuantumDepositAnimation()
    {
        // With no host there is nothing to animate, and the finally block is skipped because this
        // return comes before the try.
        if (QuantumAnimationHost == null) return;

        try
        {
            var start = DateTime.UtcNow;

            // The elapsed time is only tested between cycles. One cycle lasts about
            // 0.5+0.4+0.3+1.2+0.4 = 2.8 s, so a second cycle starts at about 2.8 s and the loop
            // ends at about 5.6 s unless waiting stops first.
            while ((DateTime.UtcNow - start).TotalSeconds < 3.5 && _viewModel.IsDepositWaiting)
            {
                var segmentStart = DateTime.UtcNow;

                // Phase 0: wait 0.5s
                while ((DateTime.UtcNow - segmentStart).TotalSeconds < 0.5 && _viewModel.IsDepositWaiting)
                {
                    await Task.Delay(30);
                }

                // Phase 1: scale 0 -> 1.2 (ease-out cubic, 0.4s)
                segmentStart = DateTime.UtcNow;
                // When IsDepositWaiting turns false, this loop exits, and every later phase
                // condition fails at once, so control falls through to the finally block.
                while ((DateTime.UtcNow - segmentStart).TotalSeconds < 0.4 && _viewModel.IsDepositWaiting)
                {
                    var elapsed = (DateTime.UtcNow - segmentStart).TotalSeconds;
                    // t rarely reaches exactly 1, because the loop exits as soon as 0.4 s has
                    // passed. For example, elapsed 0.38 gives t 0.95 and EaseOutCubic about
                    // 0.99987, so scale is about 1.2.
                    var t = elapsed / 0.4;
                    var scale = EaseOutCubic(t) * 1.2;
                    var opacity = t;

                    foreach (var p in QuantumAnimationHost.Children)
                    {
                        // Only Border children that wrap a Path are affected. Scale goes on the
                        // path and opacity on the border.
                        if (p is Avalonia.Controls.Border border && border.Child is Avalonia.Controls.Shapes.Path path)
                        {
                            var transform = new Avalonia.Media.ScaleTransform(scale, scale);
                            path.RenderTransform = transform;
                            border.Opacity = opacity;
                        }
                    }

                    await Task.Delay(30);
                }

                // Phase 2: scale 1.2 -> 1.0 (ease-out elastic, 0.3s)
                segmentStart = DateTime.UtcNow;
                while ((DateTime.UtcNow - segmentStart).TotalSeconds < 0.3 && _viewModel.IsDepositWaiting)
                {
                    var elapsed = (DateTime.UtcNow - segmentStart).TotalSeconds;
                    var t = elapsed / 0.3;
                    // This interpolates from 1.2 towards 1.0. At t = 0.5 the elastic value is
                    // exactly 1 (the sine of 2π is 0), giving scale 1.0. Values above 1 push the
                    // scale briefly below 1.0. Opacity is left at its last phase-1 value.
                    var scale = 1.2 + (1.0 - 1.2) * EaseOutElastic(t);

                    foreach (var p in QuantumAnimationHost.Children)
                    {
                        if (p is Avalonia.Controls.Border border && border.Child is Avalonia.Controls.Shapes.Path path)
                        {
                            var transform = new Avalonia.Media.ScaleTransform(scale, scale);
                            path.RenderTransform = transform;
                        }
                    }

                    await Task.Delay(30);
                }

                // Phase 3: hold 1.2s
                segmentStart = DateTime.UtcNow;
                while ((DateTime.UtcNow - segmentStart).TotalSeconds < 1.2 && _viewModel.IsDepositWaiting)
                {
                    await Task.Delay(30);
                }

                // Phase 4: shrink and fade 0.4s
                segmentStart = DateTime.UtcNow;
                while ((DateTime.UtcNow - segmentStart).TotalSeconds < 0.4 && _viewModel.IsDepositWaiting)
                {
                    var elapsed = (DateTime.UtcNow - segmentStart).TotalSeconds;
                    var t = elapsed / 0.4;
                    // Scale and opacity fall linearly together: t = 0.5 gives 0.5 for both. The
                    // last frame may stop just above 0, and those values persist through the next
                    // cycle's wait.
                    var scale = 1.0 + (0.0 - 1.0) * t;
                    var opacity = 1.0 + (0.0 - 1.0) * t;

                    foreach (var p in QuantumAnimationHost.Children)
                    {
                        if (p is Avalonia.Controls.Border border && border.Child is Avalonia.Controls.Shapes.Path path)
                        {
                            var transform = new Avalonia.Media.ScaleTransform(scale, scale);
                            path.RenderTransform = transform;
                            border.Opacity = opacity;
                        }
                    }

                    await Task.Delay(30);
                }
            }
        }
        catch
        {
            // Animation failure should never break the deposit flow
        }
        finally
        {
            // Runs on normal end, early stop or failure, so the animated elements are always
            // removed from the host.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                QuantumAnimationHost?.Children.Clear();
            });
        }
    }

    private static double EaseOutCubic(double t)
    {
        // For example, t = 0.5 gives 1 - 0.125 = 0.875, a fast start that slows towards 1.
        return 1.0 - Math.Pow(1.0 - t, 3);
    }

    private static double EaseOutElastic(double t)
    {
        // Clamping the ends makes the curve return exactly 0 and 1 outside the open interval, so
        // the settle phase can finish on scale 1.0.
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        // p is the oscillation period in units of t. The 2^(-10t) factor damps the swing so it
        // decays towards 1.
        var p = 0.4;
        return Math.Pow(2, -10 * t) * Math.Sin((t - p / 4) * (2 * Math.PI) / p) + 1;
    }

    #endregion
}
