using Avalonia.Controls;
using Avalonia.Interactivity;
using MelleVo.Core.Services;

namespace MelleVo.UI.Views.Dialogs;

/// <summary>
/// Settings of the AI chat window: its size and whether a dictated sentence is sent on its own.
/// ShowDialog&lt;bool&gt; returns true when they were saved.
/// </summary>
public partial class ChatSettingsDialog : Window
{
    public ChatSettingsDialog()
    {
        InitializeComponent();
        var s = SettingsService.Instance.Settings;
        WidthInput.Value = (decimal)Math.Max(800, s.ChatWindowWidth);
        HeightInput.Value = (decimal)Math.Max(600, s.ChatWindowHeight);
        AutoSendCheckBox.IsChecked = s.AutoSendTranscription;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        var s = SettingsService.Instance.Settings;
        s.ChatWindowWidth = (double)(WidthInput.Value ?? 800);
        s.ChatWindowHeight = (double)(HeightInput.Value ?? 600);
        s.AutoSendTranscription = AutoSendCheckBox.IsChecked == true;
        SettingsService.Instance.SaveSettings();
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
}
