using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Services;
using MelleVo.UI.Views.Dialogs;

namespace MelleVo.UI.Views;

public partial class SettingsView : UserControl
{
    /// <summary>The particle mode the theme listeners last heard of (null before the first page opens).</summary>
    private static bool? _appliedParticleMode;

    private SettingsViewModel? _subscribedTo;

    public SettingsView()
    {
        InitializeComponent();
        DataContext = new SettingsViewModel();
    }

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

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        UnsubscribeFromEvents();
    }

    /// <summary>
    /// Hooks the page to its view model (dialog requests, the particle switch) and to the outside
    /// request for the recovery-phrase export, while the page is on screen.
    /// </summary>
    private void SubscribeToEvents()
    {
        UnsubscribeFromEvents();
        if (DataContext is SettingsViewModel viewModel)
        {
            viewModel.OnDialogRequested += OpenDialog;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _subscribedTo = viewModel;
        }
        SettingsViewModel.OnExportMnemonicRequested += OnExportMnemonicRequested;
    }

    private void UnsubscribeFromEvents()
    {
        if (_subscribedTo != null)
        {
            _subscribedTo.OnDialogRequested -= OpenDialog;
            _subscribedTo.PropertyChanged -= OnViewModelPropertyChanged;
            _subscribedTo = null;
        }
        SettingsViewModel.OnExportMnemonicRequested -= OnExportMnemonicRequested;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.IsQuantumParticleEnabled))
            OnParticleConfigChanged();
    }

    /// <summary>
    /// Applies QuantumParticleMode: the theme listeners (the main window's particle layer among
    /// them) read it again with the theme flags.
    /// </summary>
    private void OnParticleConfigChanged()
    {
        bool mode = SettingsService.Instance.QuantumParticleMode;
        if (_appliedParticleMode == mode) return;
        _appliedParticleMode = mode;
        ThemeService.Instance.LoadFromSettings();
    }

    private void OnExportMnemonicRequested() => OpenDialog("ExportMnemonic");

    /// <summary>Opens a security dialog over the page; the USB export is a window of its own.</summary>
    private void OpenDialog(string name)
    {
        switch (name)
        {
            case "ChangePassword":
                var changePassword = new ChangePasswordDialog();
                changePassword.OnCloseRequested += CloseDialog;
                ShowDialog(changePassword);
                break;
            case "ExportKeys":
                var exportKeys = new ExportKeysDialog();
                exportKeys.OnCloseRequested += CloseDialog;
                ShowDialog(exportKeys);
                break;
            case "ExportMnemonic":
                var exportMnemonic = new ExportMnemonicDialog();
                exportMnemonic.OnCloseRequested += CloseDialog;
                ShowDialog(exportMnemonic);
                break;
            case "PrivacySettings":
                var privacy = new PrivacySettingsDialog();
                privacy.OnCloseRequested += CloseDialog;
                ShowDialog(privacy);
                break;
            case "RestoreWallet":
                var restore = new RestoreWalletDialog();
                restore.OnCloseRequested += CloseDialog;
                ShowDialog(restore);
                break;
            case "ExportToUSB":
                _ = ShowUsbExportAsync();
                break;
        }
    }

    private void ShowDialog(Control dialog)
    {
        DialogHost.Children.Clear();
        DialogHost.Children.Add(dialog);
        DialogHost.IsVisible = true;
    }

    private void CloseDialog()
    {
        DialogHost.Children.Clear();
        DialogHost.IsVisible = false;
    }

    /// <summary>Modal to the window the page is in; on its own where there is none (the mobile shell).</summary>
    private async Task ShowUsbExportAsync()
    {
        try
        {
            var dialog = new ExportToUSBDialog();
            if (TopLevel.GetTopLevel(this) is Window owner)
                await dialog.ShowDialog<bool>(owner);
            else
                dialog.Show();
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("VIEW", "USB export dialog failed", ex);
        }
    }
}
