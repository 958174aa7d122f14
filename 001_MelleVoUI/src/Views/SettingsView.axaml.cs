using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;

namespace MelleVo.UI.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Being async void, nothing awaits this, so every failure, including one after the await, is
    /// caught and logged below rather than escaping.
    /// </summary>
    protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        try
        {
            base.OnAttachedToVisualTree(e);

            // Basic initialization
            SubscribeToEvents();
            OnParticleConfigChanged();

            // Without a SettingsViewModel as DataContext, data loading is skipped.
            if (DataContext is SettingsViewModel viewModel)
            {
                // Data initialization
                await viewModel.InitializeAsync();
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("VIEW", "SettingsView.OnAttachedToVisualTree failed", ex);
        }
    }
}
