/*
 * Each time the dashboard joins the visual tree, it prepares its controls and theme, then
 * initializes the wallet service and view model, logging any failure.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MelleVo.Core.Models;
using MelleVo.Core.Security;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Core.Interfaces;


namespace MelleVo.UI.Views;

public partial class DashboardView : UserControl
{
    protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // An async void override returns nothing a caller can await, so errors are caught and
        // logged here.
        try
        {
            base.OnAttachedToVisualTree(e);

            FindNamedControls();
            CaptureDefaultColours();
            ApplyCurrentTheme();

            // Ensure services are ready
            await WalletService.Instance.InitializeAsync(null);

            // Skipped when DataContext is null or another type.
            if (DataContext is DashboardViewModel vm)
                await vm.InitializeAsync();
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("VIEW",
                "DashboardView.OnAttachedToVisualTree failed", ex);
        }
    }
}
