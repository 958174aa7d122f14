/*
 * Reacts to platform safe-area changes for a mobile shell view: the change event posts Apply to
 * the UI thread, which clears outer margins and setup-overlay padding, stores the top and bottom
 * insets in static members and notifies listeners, then pads the unlock, reset-warning and overlay
 * hosts by all four insets.
 */
using System;

using Avalonia;

using Avalonia.Controls.Platform;

using Avalonia.Threading;


namespace MelleVo.UI.Views.Mobile;

public partial class MobileShellView
{
    /// <summary>
    /// Applies the device safe area to the owning view. OwnerView and insets must both be assigned
    /// before Apply runs.
    /// </summary>
    private sealed class SafeAreaHandler
    {
        public MobileShellView OwnerView = null!;

        public IInsetsManager insets = null!;

        internal void Apply()
        {
            var sa = insets.SafeAreaPadding;
            Console.WriteLine($"[MOBILE] safe-area L{sa.Left} T{sa.Top} R{sa.Right} B{sa.Bottom}");
            OwnerView.SafeAreaRoot.Margin = new Thickness(0);
            OwnerView.MainLayout.Margin = new Thickness(0);
            OwnerView.ApplyHeaderSpacing();

            OwnerView.SetupOverlay.Padding = new Thickness(0);

            // These are stored before SafeAreaChangedStatic is raised so that subscribers read the
            // new values.
            SafeAreaTop = sa.Top;
            SafeAreaBottom = sa.Bottom;
            SafeAreaChangedStatic?.Invoke();

            OwnerView.UnlockOverlay.Padding = new Thickness(sa.Left, sa.Top, sa.Right, sa.Bottom);
            OwnerView.ResetWarnOverlay.Padding = new Thickness(sa.Left, sa.Top, sa.Right, sa.Bottom);
            OwnerView.OverlayHost.Padding = new Thickness(sa.Left, sa.Top, sa.Right, sa.Bottom);
        }

        internal void OnSafeAreaChanged(object sender, SafeAreaChangedArgs e)
        {
            // Apply changes control properties, which Avalonia allows only on the UI thread, so it
            // is posted there instead of run inline.
            Dispatcher.UIThread.Post(Apply);
        }
    }
}
