/*
 * Runs a chat window: on load it fetches a flame ranking to find the current wallet's rank, then
 * lets the user send messages through the Enter key or the send button. Each message goes through
 * SubmitMessage, which applies a rank-gated clear command, a regex filter, a six-second cooldown
 * shared with a one-second timer, local display, and then an HTTP post to the daemon. The timer,
 * the last-send time and the send button's enabled state together form the cooldown state.
 * Messages are rendered as bordered panels that alternate between two style classes, and the panel
 * holds at most 200 of them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using MelleVo.Core.Services;
using MelleVo.Core.Models;

namespace MelleVo.UI.Views
{
    public partial class ThroneRoomWindow : Window
    {
        /// <summary>
        /// Used both to block a send and to compute the countdown shown by the timer tick.
        /// </summary>
        private const int MESSAGE_COOLDOWN_SECONDS = 6;
        private const int MAX_MESSAGES = 200;
        /// <summary>
        /// Every regex match in SanitizeMessage is replaced with this text.
        /// </summary>
        private const string SANITIZE_TOKEN = "[BLOCKED]";

        private TextBlock? _badgesLoading;

        private static readonly FontFamily RiseInsideFont =
            new FontFamily("avares://MelleVo.UI/Assets/Fonts/RiseInside.otf#Rise Inside");

        private StackPanel? _messagesPanel;
        private ScrollViewer? _chatScrollViewer;
        private TextBox? _messageInput;
        private Button? _sendButton;
        private TextBlock? _cooldownText;

        /// <summary>
        /// MinValue makes the first elapsed time huge, so the first send is never held back by the
        /// cooldown.
        /// </summary>
        private DateTime _lastMessageTime = DateTime.MinValue;
        private DispatcherTimer? _cooldownTimer;
        /// <summary>
        /// Its parity picks the style class of the next message; resetting it to 0 makes the next
        /// message use the fog style.
        /// </summary>
        private int _messageCounter;

        private List<FlameEntry> _flameEntries = new();
        /// <summary>
        /// Stays -1 when the wallet is not in the fetched list, so the clear command only works
        /// after a rank of 1 has been matched.
        /// </summary>
        private int _currentUserRank = -1;
        private string _currentAddress = "";

        public ThroneRoomWindow()
        {
            InitializeComponent();

            // Capture controls
            _badgesLoading = this.FindControl<TextBlock>("BadgesLoading");
            _messagesPanel = this.FindControl<StackPanel>("MessagesPanel");
            _chatScrollViewer = this.FindControl<ScrollViewer>("ChatScrollViewer");
            _messageInput = this.FindControl<TextBox>("MessageInput");
            _sendButton = this.FindControl<Button>("SendButton");
            _cooldownText = this.FindControl<TextBlock>("CooldownText");

            // Started on each accepted send and stopped by its own tick once the cooldown has run
            // out.
            _cooldownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _cooldownTimer.Tick += CooldownTimer_Tick;

            Loaded += OnLoaded;
            // Stopping and nulling the timer on close keeps ticks from touching the window
            // afterwards; later null-conditional calls become no-ops.
            Closing += (_, _) => { _cooldownTimer?.Stop(); _cooldownTimer = null; };
        }

        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            await LoadFlameDataAsync();
        }

        // Proof-of-Flame — populate local lists once on window load.
        private async Task LoadFlameDataAsync()
        {
            try
            {
                _currentAddress = WalletService.Instance.CurrentAddress ?? "";
                // The address is passed along with the count 7; on a failed call the catch below
                // only logs, so the rank keeps its old value.
                var topFlameResponse = await DaemonHttpService.Instance.GetTopFlameAsync(7, _currentAddress);
                if (topFlameResponse?.TopFlame != null && topFlameResponse.TopFlame.Count > 0)
                {
                    _flameEntries = topFlameResponse.TopFlame;

                    // Match by wallet address
                    _currentUserRank = -1;
                    // Takes the rank from the first entry whose address matches, ignoring case; an
                    // empty address never matches.
                    for (int i = 0; i < _flameEntries.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(_currentAddress) &&
                            _flameEntries[i].Address.Equals(_currentAddress, StringComparison.OrdinalIgnoreCase))
                        {
                            _currentUserRank = _flameEntries[i].Rank;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ROUNDTABLE] Flame load error: {ex.Message}");
            }

            // The loading text is hidden on success and on failure alike.
            if (_badgesLoading != null)
                _badgesLoading.IsVisible = false;
        }

        private void MessageInput_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the key handled keeps the Enter from reaching the TextBox as input.
                e.Handled = true;
                SubmitMessage();
            }
        }

        private void SendButton_Click(object? sender, RoutedEventArgs e)
        {
            SubmitMessage();
        }

        /// <summary>
        /// Each check that rejects the text returns early, so a message is only shown and sent when
        /// it clears the command, filter and cooldown steps in that order.
        /// </summary>
        private async void SubmitMessage()
        {
            if (_messageInput == null || _sendButton == null) return;

            var text = _messageInput.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(text)) return;

            // !CLEAR empties the chat, for Rank #1 only.
            if (text.Equals("!CLEAR", StringComparison.OrdinalIgnoreCase))
            {
                // Other ranks still have the command text erased, but the chat is left as it is.
                if (_currentUserRank == 1)
                {
                    _messagesPanel?.Children.Clear();
                    _messageCounter = 0;
                }
                _messageInput.Text = "";
                return;
            }

            // Client-side URL scan runs first.
            var sanitized = SanitizeMessage(text);
            // When anything was replaced, the filtered text is put back in the box and nothing is
            // sent; the user must edit it and submit again.
            if (sanitized != text)
            {
                _messageInput.Text = sanitized;
                return;
            }

            // Cooldown check using local DateTime
            var elapsed = DateTime.Now - _lastMessageTime;
            // Enter still reaches this method while the button is disabled, so this check is what
            // actually blocks resends. Example: 2.7 s elapsed gives (int)2.7 = 2, so 4 s remaining
            // is shown.
            if (elapsed.TotalSeconds < MESSAGE_COOLDOWN_SECONDS)
            {
                var remaining = MESSAGE_COOLDOWN_SECONDS - (int)elapsed.TotalSeconds;
                if (_cooldownText != null)
                {
                    _cooldownText.Text = $"⏱ Cooldown: {remaining}s remaining (prevents spam)";
                    _cooldownText.IsVisible = true;
                }
                return;
            }

            // The send time is recorded before the await, so the cooldown counts from the local
            // display and not from the network result.
            _lastMessageTime = DateTime.Now;
            _sendButton.IsEnabled = false;
            _cooldownTimer?.Start();

            // Display locally
            AddChatMessage(text, true);
            _messageInput.Text = "";

            // Transmit async
            await TransmitAsync(text);
        }

        private void AddChatMessage(string text, bool isOwnMessage)
        {
            if (_messagesPanel == null) return;

            // The oldest messages are removed until there is room, so the panel never holds more
            // than MAX_MESSAGES after the add.
            while (_messagesPanel.Children.Count >= MAX_MESSAGES)
                _messagesPanel.Children.RemoveAt(0);
            // Even counter values give the fog class with no transform; odd values give the
            // inscription class with a zero translate transform.
            bool isFog = (_messageCounter % 2 == 0);
            _messageCounter++;

            var border = new Border
            {
                Background = new SolidColorBrush(Color.Parse(isOwnMessage ? "#001100" : "#110800"), 1),
                Opacity = 0.9,
                BorderBrush = new SolidColorBrush(Color.Parse("#FFD700"), 1),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8),
                Margin = new Thickness(0, 2),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                MaxWidth = 260,
                RenderTransform = isFog ? null : new TranslateTransform(0, 0),
                Classes = { isFog ? "msg-fog" : "msg-inscription" }
            };

            var innerPanel = new StackPanel { Spacing = 4 };

            var headerPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            headerPanel.Children.Add(new TextBlock
            {
                Text = "X",
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse("#FFD700"), 1),
                FontFamily = RiseInsideFont,
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = DateTime.Now.ToString("HH:mm:ss"),
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.Parse("#AAAAAA"), 1),
                FontFamily = RiseInsideFont,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });

            innerPanel.Children.Add(headerPanel);
            innerPanel.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Colors.White, 1),
                FontFamily = RiseInsideFont,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });

            border.Child = innerPanel;
            _messagesPanel.Children.Add(border);

            // Auto-scroll to bottom
            Dispatcher.UIThread.Post(() => _chatScrollViewer?.ScrollToEnd(), DispatcherPriority.Background);
        }

        // Replace URL patterns and HTML-like content with [BLOCKED].
        private static string SanitizeMessage(string raw)
        {
            string result = raw;
            // Match: http/https/www, bare IPs, common TLDs, shortener domains, HTML tags
            var patterns = new[]
            {
                @"https?://",
                @"www\.",
                @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b",
                @"\.(com|net|org|io|xyz|gg|me|co|tv|app|dev|ai)\b",
                @"(grabify|iplogger|bit\.ly|tinyurl|shorturl|t\.co)",
                @"<[^>]+>",         // Any HTML tag
                @"(javascript:|data:|vbscript:)"  // Dangerous protocol handlers
            };

            foreach (var pattern in patterns)
            {
                result = Regex.Replace(result, pattern, SANITIZE_TOKEN,
                    RegexOptions.IgnoreCase);
            }
            return result;
        }

        private void CooldownTimer_Tick(object? sender, EventArgs e)
        {
            var elapsed = DateTime.Now - _lastMessageTime;
            // This uses the same truncation as SubmitMessage. At 6.0 s or more, remaining is 0 or
            // less, which ends the cooldown.
            int remaining = MESSAGE_COOLDOWN_SECONDS - (int)elapsed.TotalSeconds;

            if (remaining <= 0)
            {
                _cooldownTimer?.Stop();
                if (_sendButton != null) _sendButton.IsEnabled = true;
                if (_cooldownText != null) _cooldownText.IsVisible = false;
            }
            else if (_cooldownText != null)
            {
                _cooldownText.Text = $"⏱ Cooldown: {remaining}s remaining (prevents spam)";
                _cooldownText.IsVisible = true;
            }
        }

        private async Task TransmitAsync(string plaintext)
        {
            try
            {
                var addr = WalletService.Instance.CurrentAddress ?? "";
                var fullPubkey = WalletService.Instance.GetSphincsPublicKey() ?? "";
                // Only the first 22 characters of the key are sent; a key that is shorter than
                // that gives an empty prefix.
                var pubkeyPrefix = fullPubkey.Length >= 22 ? fullPubkey[..22] : "";

                // The anonymous object's property names become the JSON field names posted to the
                // endpoint.
                var messageData = new
                {
                    address = addr,
                    message = plaintext,
                    pubkey = pubkeyPrefix
                };

                await DaemonHttpService.Instance.PostRawJsonAsync(
                    "/sendwhispermessage", messageData);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ROUNDTABLE] Transmit error: {ex.Message}");
            }
        }

        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts a window drag, so other buttons on the title bar do
            // nothing here.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
    }
}
