/*
 * A password prompt whose input text is handed to PasswordEntered when confirmed by button or the
 * Return key, while the cancel handler raises Cancelled. A toggle switches the input between
 * masked and plain display, and Clear empties it for reuse.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;

namespace MelleVo.UI.Views.Dialogs;

/// <summary>
/// 密码输入对话框
/// </summary>
public partial class PasswordDialog : UserControl
{
    public event EventHandler<string>? PasswordEntered;
    public event EventHandler? Cancelled;

    /// <summary>
    /// Starts false, so the input begins masked.
    /// </summary>
    private bool _showPassword = false;

    public string Title
    {
        get => TitleText.Text ?? "";
        set => TitleText.Text = value;
    }

    public string Subtitle
    {
        get => SubtitleText.Text ?? "";
        set => SubtitleText.Text = value;
    }

    public string Password => PasswordInput.Text ?? "";

    public PasswordDialog()
    {
        InitializeComponent();

        // 回车确认
        PasswordInput.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Return)
            {
                // Both arguments are null because OnConfirm reads neither.
                OnConfirm(null, null);
            }
        };
    }

    private void OnTogglePassword(object? sender, RoutedEventArgs e)
    {
        _showPassword = !_showPassword;
        // A '\0' PasswordChar shows plain text, and '●' masks each character.
        PasswordInput.PasswordChar = _showPassword ? '\0' : '●';
    }

    private void OnConfirm(object? sender, RoutedEventArgs? e)
    {
        // Empty input raises nothing, so confirming a blank field is silently ignored.
        if (!string.IsNullOrEmpty(Password))
        {
            PasswordEntered?.Invoke(this, Password);
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 清空密码
    /// </summary>
    public void Clear()
    {
        PasswordInput.Text = "";
    }
}
