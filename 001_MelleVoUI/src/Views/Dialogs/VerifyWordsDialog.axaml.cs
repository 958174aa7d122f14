/*
 * Shows a 25-word seed phrase with words 3, 6 and 9 masked, then checks that the user can type
 * those three words back. The words constructor renders the phrase into three columns. The
 * parameterless constructor only wires up the Escape key. Verify compares the inputs with the
 * stored words, ignoring case and surrounding spaces. On a match it raises OnResult(true), either
 * directly in overlay mode or after a modal success window closes. On a mismatch it shows an error
 * and colours each input's border. Escape and Go Back raise OnResult(false).
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;

namespace MelleVo.UI.Views.Dialogs;

public partial class VerifyWordsDialog : UserControl
{
    private readonly string[] _words;
    /// <summary>
    /// On Linux and Android the status texts are built without their leading emoji, so these
    /// strings differ by platform.
    /// </summary>
    private static readonly bool _emojiTofus = OperatingSystem.IsLinux() || OperatingSystem.IsAndroid();
    public bool OverlayMode { get; set; } = false;

    /// <summary>
    /// Raised with true only after a correct verification, and with false from Escape or Go Back;
    /// the host decides what each outcome means.
    /// </summary>
    public event Action<bool>? OnResult;
    private void Finish(bool result)
    {
        OnResult?.Invoke(result);
    }

    public VerifyWordsDialog()
    {
        InitializeComponent();
        // Registered for both tunnel and bubble routes with handledEventsToo, so Escape still
        // reaches this handler when a focused input box has already marked the key as handled.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Finish(false);
            }
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        // Keeps _words non-null for the words constructor to replace; with an empty array the
        // columns stay empty and Verify reports an invalid word list.
        _words = Array.Empty<string>();
    }

    /// <summary>
    /// Chains to this() so the component tree and the Escape handler exist before
    /// PopulateWordColumns adds rows to Column1 to Column3.
    /// </summary>
    public VerifyWordsDialog(string[] words) : this()
    {
        _words = words;
        PopulateWordColumns();
    }

    private void PopulateWordColumns()
    {
        // Fewer than 25 words leaves all columns empty. Words after the 25th are never shown or
        // checked.
        if (_words.Length < 25) return;

        for (int i = 0; i < 25; i++)
        {
            var wordRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 4)
            };
            // The fixed width and right alignment keep labels such as "9." and "10." lined up in
            // each column.
            var numberText = new TextBlock
            {
                Text = $"{i + 1}.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                Width = 35,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Words 3, 6 and 9 are hidden (0-based indices 2, 5, 8)
            bool isHidden = i == 2 || i == 5 || i == 8;
            // Masked words appear as dots in bold gold, while visible words are normal green text,
            // so the three to be typed stand out.
            var wordText = new TextBlock
            {
                Text = isHidden ? "•••••••" : _words[i],
                FontSize = 13,
                Foreground = isHidden ? new SolidColorBrush(Color.FromRgb(255, 215, 0)) : new SolidColorBrush(Color.FromRgb(0, 255, 136)),
                FontWeight = isHidden ? FontWeight.Bold : FontWeight.Normal,
                VerticalAlignment = VerticalAlignment.Center
            };
            wordRow.Children.Add(numberText);
            wordRow.Children.Add(wordText);

            // Distribute into 3 columns (9, 8, 8)
            if (i < 9) Column1.Children.Add(wordRow);
            else if (i < 17) Column2.Children.Add(wordRow);
            else Column3.Children.Add(wordRow);
        }
    }

    /// <summary>
    /// As an async void event handler, any exception inside is caught below and shown in ErrorText
    /// rather than escaping.
    /// </summary>
    private async void VerifyButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_words.Length < 25)
            {
                ErrorText.Text = "Error: Invalid word list";
                return;
            }

            // A null Text becomes an empty string, and both sides are trimmed and lower-cased, so
            // typing " Apple " matches a stored "apple".
            string word3 = Word3Input.Text?.Trim().ToLower() ?? "";
            string word6 = Word6Input.Text?.Trim().ToLower() ?? "";
            string word9 = Word9Input.Text?.Trim().ToLower() ?? "";

            string origWord3 = _words[2].ToLower();
            string origWord6 = _words[5].ToLower();
            string origWord9 = _words[8].ToLower();

            // All three words must match; any single mismatch goes to the error branch.
            if (word3 == origWord3 && word6 == origWord6 && word9 == origWord9)
            {
                // In overlay mode the separate success window is skipped and the host is told at
                // once.
                if (OverlayMode)
                {
                    Finish(true);
                    return;
                }

                // Success! Show a success dialog
                var successDialog = new Window
                {
                    Width = 400,
                    Height = 200,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = new SolidColorBrush(Color.FromRgb(13, 13, 13)),
                    SystemDecorations = SystemDecorations.BorderOnly,
                    ExtendClientAreaToDecorationsHint = true
                };

                var successBorder = new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0, 255, 136)),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(30),
                    Background = new SolidColorBrush(Color.FromRgb(13, 13, 13))
                };

                var successContent = new StackPanel
                {
                    Spacing = 20
                };

                successContent.Children.Add(new TextBlock
                {
                    Text = _emojiTofus ? "VERIFICATION SUCCESSFUL!" : "✅ VERIFICATION SUCCESSFUL!",
                    FontSize = 18,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 136)),
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                successContent.Children.Add(new TextBlock
                {
                    Text = "You have verified your seed phrase correctly.\nYour wallet is ready to use!",
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                });

                var okButton = new Button
                {
                    Content = "OK",
                    Width = 120,
                    Height = 40,
                    Background = new SolidColorBrush(Color.FromRgb(0, 255, 136)),
                    Foreground = new SolidColorBrush(Color.FromRgb(10, 10, 10)),
                    FontWeight = FontWeight.Bold,
                    FontSize = 14,
                    CornerRadius = new CornerRadius(6),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                okButton.Click += (s, ev) => successDialog.Close();

                successContent.Children.Add(okButton);
                successBorder.Child = successContent;
                successDialog.Content = successBorder;

                // The success window opens modally only when this control is hosted in a Window;
                // otherwise Finish(true) runs straight away.
                if (TopLevel.GetTopLevel(this) is Window mainWindow)
                {
                    // Awaiting the modal window means OnResult fires only after the user closes
                    // the success message.
                    await successDialog.ShowDialog(mainWindow);
                }

                Finish(true);
            }
            else
            {
                // The border colours below mark each of the three fields separately: red for a
                // mismatch and green for a match, so the user can see which word to retype.
                ErrorText.Text = _emojiTofus ? "Incorrect! One or more words don't match. Please try again." : "❌ Incorrect! One or more words don't match. Please try again.";

                // Highlight incorrect inputs
                if (word3 != origWord3)
                    Word3Input.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 68, 68));
                else
                    Word3Input.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 255, 136));

                if (word6 != origWord6)
                    Word6Input.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 68, 68));
                else
                    Word6Input.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 255, 136));

                if (word9 != origWord9)
                    Word9Input.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 68, 68));
                else
                    Word9Input.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 255, 136));
            }
        }
        catch (Exception ex)
        {
            // Any failure during checking or while showing the window is reported in the same text
            // area as mismatch messages.
            ErrorText.Text = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Going back reports false, exactly like pressing Escape.
    /// </summary>
    private void GoBackButton_Click(object? sender, RoutedEventArgs e)
    {
        Finish(false);
    }
}
