/*
 * Shows the swap screen with its own new SwapViewModel, and starts that model's asynchronous setup
 * each time the control enters the visual tree, logging any failure.
 */
using Avalonia.Controls;
using MelleVo.Core.ViewModels;
using MelleVo.Core.Services;
using System;

namespace MelleVo.UI.Views;

public partial class SwapView : UserControl
{
    public SwapView()
    {
        InitializeComponent();
        DataContext = new SwapViewModel();
    }

    /// <summary>
    /// Being async void, an exception escaping here would go unobserved by callers, so the body
    /// catches and logs it.
    /// </summary>
    protected override async void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        try
        {
            base.OnAttachedToVisualTree(e);
            if (DataContext is SwapViewModel vm)
            {
                // Runs on every attach, so re-adding the view calls InitializeAsync again.
                await vm.InitializeAsync();
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("VIEW", "SwapView.OnAttachedToVisualTree failed", ex);
        }
    }
}
