/*
 * Shows a full-screen loading overlay over the wallet setup view while the wallet is saved, so the
 * view does not look frozen. The overlay's title and subtitle are looked up by key from the
 * language service.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelleVo.UI.ViewModels;
using MelleVo.UI.Controls;
using System;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia;
using Avalonia.Media.Transformation;
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using MelleVo.UI.Services;

namespace MelleVo.UI.Views
{
    public partial class WalletSetupView : UserControl
    {
        private static readonly Random _uiRandom = new Random();

        /// <summary>
        /// The routed-event signature lets this be attached directly to a control event; it reads
        /// neither sender nor e.
        /// </summary>
        void ShowSavingWalletOverlay(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                // Full-screen themed wait panel so saving the wallet doesn't look frozen.
                var lang = MelleVo.Core.Services.LanguageService.Instance;
                MelleVo.UI.Controls.QuantumLoadingOverlay.Show(this,
                    lang.Get("setup_saving_wallet"), lang.Get("setup_saving_wallet_sub"));
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so a failure to show the overlay never
                // escapes the event handler.
                MelleVo.Core.Services.LogService.Instance.LogError("SETUP", "Could not show the saving-wallet overlay", ex);
            }
        }
    }
}
