/*
 * Lets the user burn an amount and chat in a ranked whisper room through a daemon's HTTP API.
 * BurnIxlazaAsync signs a transaction, sends it, and keeps a local pending record.
 * LoadTopFlameAsync takes the user's seat rank and score from the top-seven flame list, which
 * UpdateBadge and the bubble headers use. Whispers are sent with SendWhisperAsync and fetched
 * every three seconds by PollWhispersAsync. Both that poll and LoadCachedMessages share
 * seenMessageIds and the lastMessageId time cursor, so a message is drawn at most once across the
 * cache, the local echo and the server. RenderMessage builds each bubble and keeps the list no
 * longer than MaxPileSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.UI.Views;

public partial class RoundtableChatView : UserControl
{
    /// <summary>
    /// Returns true only when the daemon reports success. Every other path shows a message through
    /// ShowError and returns false, and any exception is caught and shown the same way. The SPHINCS
    /// key must exist before signing, and the wallet is registered before the send.
    /// </summary>
    private async Task<bool> BurnIxlazaAsync(decimal amount)
    {
        try
        {
            var wallet = WalletService.Instance;
            var daemon = DaemonHttpService.Instance;
            string fromAddress = wallet.CurrentAddress ?? "";
            if (string.IsNullOrEmpty(fromAddress))
            {
                ShowError("No wallet address. Open a wallet first.");
                return false;
            }
            await wallet.EnsureSphincsKeyAsync(fromAddress);
            // The same tick value goes into the signed payload and to SendTransactionAsync, so the
            // daemon can rebuild the exact signed text.
            long timestamp = DateTimeOffset.UtcNow.Ticks;
            // The invariant culture keeps the decimal point as '.', so 1.5 is signed as "1.5" and
            // not "1,5" on a comma locale, and the signed bytes stay the same on every machine.
            string payload = $"{fromAddress}:{BurnAddress}:{amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{timestamp}";
            byte[] payloadBytes = System.Text.Encoding.UTF8.GetBytes(payload);
            var (signature, runesSignature) = wallet.SignTxWithRunes(payloadBytes, fromAddress);
            // Both signatures are required; if either is empty, nothing is sent.
            if (string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(runesSignature))
            {
                ShowError("Transaction signing failed.");
                return false;
            }
            string sphincsPublicKey = wallet.GetSphincsPublicKey(fromAddress);
            await wallet.EnsureWalletRegisteredAsync(fromAddress);
            var result = await daemon.SendTransactionAsync(
                fromAddress, BurnAddress, amount, signature, false,
                timestamp, runesSignature, sphincsPublicKey ?? "", true);
            if (result == null)
            {
                ShowError("Daemon unreachable. Is it running?");
                return false;
            }
            if (!result.Success)
            {
                ShowError(result.Error ?? "Unknown daemon error");
                return false;
            }
            lastBurnTxHash = result.TxHash;
            // The daemon has already accepted the burn at this point, so a failure to store the
            // local record is ignored and the method still returns true.
            try
            {
                var transaction = new Transaction
                {
                    TxHash = result.TxHash ?? "",
                    FromAddress = fromAddress,
                    ToAddress = BurnAddress,
                    Amount = amount,
                    Fee = 0,
                    Type = TransactionType.Send,
                    Status = TransactionStatus.Pending,
                    Privacy = PrivacyMode.Public,
                    Timestamp = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                };
                await PersistentDataService.Instance.AddTransactionAsync(transaction);
            }
            catch { }
            return true;
        }
        catch (Exception ex)
        {
            ShowError($"Burn error: {ex.Message}");
            return false;
        }
    }
    /// <summary>
    /// Posts to the UI thread because callers may run after an await. If the status label is
    /// absent, the message is dropped.
    /// </summary>
    private void ShowError(string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (entryStatusLabel != null)
            {
                entryStatusLabel.Text = message;
                entryStatusLabel.Foreground = new SolidColorBrush(Color.Parse("#FF4444"));
                entryStatusLabel.IsVisible = true;
            }
        });
    }
    /// <summary>
    /// Asks for the top 7 entries. Rank and score are reset to -1 and 0 only when a non-empty list
    /// arrives; otherwise the previous values stay. The loading text is hidden whether or not the
    /// fetch worked.
    /// </summary>
    private async Task LoadTopFlameAsync()
    {
        try
        {
            currentAddress = WalletService.Instance.CurrentAddress ?? "";
            var response = await DaemonHttpService.Instance.GetTopFlameAsync(7, currentAddress);
            if (response?.TopFlame != null && response.TopFlame.Count > 0)
            {
                flameEntries = response.TopFlame;
                ownSeatRank = -1;
                ownFlameScore = 0;
                for (int i = 0; i < flameEntries.Count; i++)
                {
                    // Addresses are compared case-insensitively, and the first match ends the
                    // search. With no current address, nothing can match and the rank stays -1.
                    if (!string.IsNullOrEmpty(currentAddress) && flameEntries[i].Address.Equals(currentAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        ownSeatRank = flameEntries[i].Rank;
                        ownFlameScore = flameEntries[i].FlameScore;
                        break;
                    }
                }
            }
        }
        catch { }
        if (badgesLoadingText != null) badgesLoadingText.IsVisible = false;
    }
    /// <summary>
    /// Runs without being awaited by its caller. The label is set after the daemon returns the
    /// score.
    /// </summary>
    private async void RefreshBurnScore()
    {
        if (burnTotalText == null) return;
        ulong burned = await WalletService.Instance.GetDaemonFlameScoreAsync();
        burnTotalText.Text = $"{burned} IXLAZA burned";
    }
    /// <summary>
    /// The phase moves 0.014 per tick and wraps at 1.0, so one cycle takes about 72 ticks. Two
    /// Gaussian pulses, a sharp one at 0.12 and a wider one at 0.28 weighted 0.55, give a double
    /// flicker. At phase 0.12 the alpha is 42. At 0.28 the first pulse is about exp(-12.8), near
    /// zero, so the alpha is (byte)23.1 = 23. Near 0.5 it is 0.
    /// </summary>
    private void OnGlowTick(object sender, EventArgs e)
    {
        if (flameScoreBorder == null) return;
        glowPhase += 0.014;
        if (glowPhase >= 1.0) glowPhase -= 1.0;
        double phase = glowPhase;
        double primary = Math.Exp(-Math.Pow(phase - 0.12, 2.0) / 0.002);
        double secondary = Math.Exp(-Math.Pow(phase - 0.28, 2.0) / 0.004) * 0.55;
        byte alpha = (byte)(Math.Max(primary, secondary) * 42);
        var shadow = new BoxShadow
        {
            Blur = 14,
            Spread = 5,
            Color = Color.FromArgb(alpha, 255, 106, 0)
        };
        flameScoreBorder.BoxShadow = new BoxShadows(shadow);
    }
    private void UpdateBadge()
    {
        // The badge image is chosen by seat rank. If the asset for a rank cannot be opened, the
        // badge is hidden and no error is shown.
        if (badgeBorder == null || badgeImage == null) return;
        if (HasSeat())
        {
            try
            {
                var uri = new Uri($"avares://MelleVo.UI/Assets/Images/Badges/{ownSeatRank}.png");
                using var stream = Avalonia.Platform.AssetLoader.Open(uri);
                badgeImage.Source = new Avalonia.Media.Imaging.Bitmap(stream);
                badgeBorder.IsVisible = true;
            }
            catch
            {
                badgeBorder.IsVisible = false;
            }
        }
        else
        {
            badgeBorder.IsVisible = false;
        }
    }
    private void MessageInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter is marked handled before sending, so it does not travel on to other handlers.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            OnSendMessage(sender, e);
        }
    }
    private void SendButton_Click(object sender, RoutedEventArgs e)
    {
        OnSendMessage(sender, e);
    }
    /// <summary>
    /// Removes the oldest bubbles until there is room, then appends one, so the list stays at
    /// MaxPileSize. Styles alternate by render count: even counts get "msg-fog", odd counts
    /// "msg-inscription". A rank outside 1–7 falls back to gold and "UNKNOWN".
    /// </summary>
    private void RenderMessage(string text, bool isOwnMessage, string senderAddress = "", int seatRank = 0, DateTime? timestamp = null)
    {
        if (messageList == null) return;
        while (messageList.Children.Count >= MaxPileSize)
            messageList.Children.RemoveAt(0);
        bool useFog = (renderedBubbleCount % 2) == 0;
        renderedBubbleCount++;
        string rankColor = "#FFD700";
        string rankTitle = "UNKNOWN";
        if (seatRank >= 1 && seatRank <= 7)
        {
            rankColor = seatColors[seatRank - 1];
            rankTitle = rankTitles[seatRank - 1];
        }
        string shortAddress = "";
        // Only addresses longer than 10 characters are shortened to the first 6 and last 4. For
        // example, "abcdef123456" becomes "abcdef...3456". Shorter ones produce no address line.
        if (!string.IsNullOrEmpty(senderAddress) && senderAddress.Length > 10)
        {
            shortAddress = senderAddress[..6] + "..." + senderAddress[^4..];
        }
        var bubble = new Border
        {
            Background = new SolidColorBrush(Color.Parse(isOwnMessage ? "#0A1A0A" : "#1A0D00")),
            Opacity = 0.95,
            BorderBrush = new SolidColorBrush(Color.Parse(isOwnMessage ? 
                (seatRank >= 1 && seatRank <= 7 ? seatColors[seatRank - 1] : "#FFD700") : rankColor)),
            BorderThickness = new Thickness(isOwnMessage ? 2 : 1.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(isOwnMessage ? 40 : 0, 2, isOwnMessage ? 0 : 40, 2),
            HorizontalAlignment = isOwnMessage ? Avalonia.Layout.HorizontalAlignment.Right : Avalonia.Layout.HorizontalAlignment.Left,
            MaxWidth = 500,
            Classes = { useFog ? "msg-fog" : "msg-inscription" }
        };
        var content = new StackPanel { Spacing = 3 };
        var header = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        if (isOwnMessage)
        {
            string ownColor = seatRank >= 1 && seatRank <= 7 ? seatColors[seatRank - 1] : "#FFD700";
            string ownTitle = seatRank >= 1 && seatRank <= 7 ? rankTitles[seatRank - 1] : "YOU";
            // "#33" plus the color without its leading '#' gives a translucent version of the seat
            // color as the badge fill. This relies on each color string starting with '#'.
            var ownBadge = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#33" + ownColor[1..])),
                BorderBrush = new SolidColorBrush(Color.Parse(ownColor)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 1),
                Child = new TextBlock
                {
                    Text = seatRank == 1 ? "♚" : $"#{seatRank}",
                    FontSize = seatRank == 1 ? 11 : 9,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Color.Parse(ownColor)),
                    FontFamily = InscriptionFont
                }
            };
            header.Children.Add(ownBadge);
            header.Children.Add(new TextBlock
            {
                Text = ownTitle,
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse(ownColor)),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                FontFamily = InscriptionFont
            });
        }
        else
        {
            var rankBadge = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#33" + rankColor[1..])),
                BorderBrush = new SolidColorBrush(Color.Parse(rankColor)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 1),
                Child = new TextBlock
                {
                    Text = $"#{seatRank}",
                    FontSize = 9,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Color.Parse(rankColor)),
                    FontFamily = InscriptionFont
                }
            };
            header.Children.Add(rankBadge);
            header.Children.Add(new TextBlock
            {
                Text = rankTitle,
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse(rankColor)),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                FontFamily = InscriptionFont
            });
        }
        // When no timestamp is given, the current local time is shown, formatted as 24-hour HH:mm.
        string timeText = (timestamp ?? DateTime.Now).ToString("HH:mm");
        header.Children.Add(new TextBlock
        {
            Text = timeText,
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.Parse("#666666")),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontFamily = InscriptionFont
        });
        content.Children.Add(header);
        // Only other people's bubbles show the shortened sender address.
        if (!isOwnMessage && !string.IsNullOrEmpty(shortAddress))
        {
            content.Children.Add(new TextBlock
            {
                Text = shortAddress,
                FontSize = 8,
                Foreground = new SolidColorBrush(Color.Parse("#555555")),
                FontFamily = InscriptionFont
            });
        }
        content.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Colors.White),
            TextWrapping = TextWrapping.Wrap,
            FontFamily = InscriptionFont
        });
        bubble.Child = content;
        messageList.Children.Add(bubble);
        ScrollToEnd();
    }
    /// <summary>
    /// Scrolls three times: right away, again at Loaded priority after layout, and again after 200
    /// ms. A new bubble's height may not be in Extent until layout has run. Each call makes its own
    /// one-shot timer, which stops itself on its first tick.
    /// </summary>
    private void ScrollToEnd()
    {
        if (chatScrollViewer == null) return;
        autoScrollEnabled = true;
        chatScrollViewer.Offset = new Vector(0, chatScrollViewer.Extent.Height);
        Dispatcher.UIThread.Post(() =>
        {
            if (chatScrollViewer != null)
                chatScrollViewer.Offset = new Vector(0, chatScrollViewer.Extent.Height);
        }, DispatcherPriority.Loaded);
        var delayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        delayTimer.Tick += (sender, e) =>
        {
            delayTimer.Stop();
            if (chatScrollViewer != null)
                chatScrollViewer.Offset = new Vector(0, chatScrollViewer.Extent.Height);
        };
        delayTimer.Start();
    }
    private static string Sanitize(string raw)
    {
        string result = raw;
        string[] patterns = {
            @"https?://",
            @"www\.",
            @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b",
            @"\.(com|net|org|io|xyz|gg|me|co|tv|app|dev|ai)\b",
            @"(grabify|iplogger|bit\.ly|tinyurl|shorturl|t\.co)",
            @"<[^>]+>",
            @"(javascript:|data:|vbscript:)"
        };
        foreach (var pattern in patterns)
        {
            result = System.Text.RegularExpressions.Regex.Replace(
                result, pattern, BlockedMarker,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        return result;
    }
    private void OnCooldownTick(object sender, EventArgs e)
    {
        // Elapsed seconds are truncated. With a cooldown of 10 and 3.7 s elapsed, remaining is 10
        // - 3 = 7. At zero or below, the timer stops, sending is enabled again and the label is
        // hidden.
        var elapsed = DateTime.Now - lastWhisperSentAt;
        int remaining = SendCooldownSeconds - (int)elapsed.TotalSeconds;
        if (remaining <= 0)
        {
            cooldownTimer?.Stop();
            if (sendButton != null)
                sendButton.IsEnabled = true;
            if (cooldownLabel != null)
                cooldownLabel.IsVisible = false;
        }
        else
        {
            if (cooldownLabel != null)
            {
                cooldownLabel.Text = $"⏱ Think before you speak, your words have power ({remaining}s)";
                cooldownLabel.Foreground = new SolidColorBrush(Color.Parse("#FFA500"));
                cooldownLabel.IsVisible = true;
            }
        }
    }
    /// <summary>
    /// The key hint is the first 22 characters of the public key in lower case, or empty if the key
    /// is shorter. The daemon's reply is not checked, and any exception is swallowed.
    /// </summary>
    private async Task SendWhisperAsync(string message)
    {
        try
        {
            string senderAddress = WalletService.Instance.CurrentAddress ?? "";
            string publicKey = WalletService.Instance.GetSphincsPublicKey() ?? "";
            string keyHint = publicKey.Length >= 22 ? publicKey[..22].ToLowerInvariant() : "";
            var request = new
            {
                address = senderAddress,
                message = message,
                sphincs_pk = keyHint
            };
            await DaemonHttpService.Instance.PostRawJsonAsync("/sendwhispermessage", request);
            try
            {
                // The "local_" prefix is what PollWhispersAsync uses to tell this cached copy from
                // the server's echo of the same text.
                var whisper = new WhisperMessage
                {
                    MsgId = $"local_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{message.GetHashCode():x8}",
                    SenderAddress = senderAddress,
                    Message = message,
                    Timestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    SeatRank = ownSeatRank
                };
                // Marking the local id as seen and caching it lets the message reappear after a
                // reload without being drawn twice.
                seenMessageIds.Add(whisper.MsgId);
                SaveWhisperCache(new List<WhisperMessage> { whisper });
            }
            catch { }
        }
        catch { }
    }
    private void StartWhisperPolling()
    {
        // Calling this again while polling is running does nothing. The first poll runs right away
        // instead of waiting 3 seconds.
        if (pollTimer != null) return;
        pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        pollTimer.Tick += async (sender, e) =>
        {
            await PollWhispersAsync();
        };
        pollTimer.Start();
        _ = PollWhispersAsync();
    }
    private void StopWhisperPolling()
    {
        pollTimer?.Stop();
        // Clearing the field lets StartWhisperPolling create a new timer later.
        pollTimer = null;
    }
    private async Task PollWhispersAsync()
    {
        // The flag skips a tick while an earlier poll is still waiting, so polls never overlap.
        // The finally block clears it even on the early returns.
        if (isLoadingHistory) return;
        isLoadingHistory = true;
        try
        {
            string address = WalletService.Instance.CurrentAddress ?? "";
            string publicKey = WalletService.Instance.GetSphincsPublicKey() ?? "";
            string keyHint = publicKey.Length >= 22 ? publicKey[..22].ToLowerInvariant() : "";
            // Without both an address and a key hint, the daemon is not asked.
            if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(keyHint)) return;
            var response = await DaemonHttpService.Instance.GetWhisperMessagesAsync(address, keyHint, lastMessageId);
            if (response == null)
            {
                return;
            }
            if (response.Messages == null || response.Messages.Count == 0)
            {
                return;
            }
            // lastMessageId holds a time value, not a message id. It is set from the server time
            // and then raised to any newer message timestamp, and the next request passes it as
            // the starting point.
            if (response.ServerTime > 0)
                lastMessageId = response.ServerTime;
            var newMessages = new List<WhisperMessage>();
            foreach (var msg in response.Messages)
            {
                // Ids already seen, whether from the cache, a local send or an earlier poll, are
                // skipped.
                if (!seenMessageIds.Contains(msg.MsgId))
                {
                    seenMessageIds.Add(msg.MsgId);
                    if (msg.Timestamp > lastMessageId)
                        lastMessageId = msg.Timestamp;
                    newMessages.Add(msg);
                }
            }
            if (newMessages.Count == 0) return;
            int rendered = 0;
            // The bubbles are built inside the UI-thread invoke because RenderMessage changes
            // controls.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var item in newMessages)
                {
                    bool isOwn = item.SenderAddress.Equals(address, StringComparison.OrdinalIgnoreCase);
                    if (!isOwn || item.MsgId.StartsWith("local_"))
                    {
                        // Only seats 1 to 7 are drawn, but every new message is still cached
                        // below, whatever its rank, except the echo of our own (its local_ copy
                        // is cached already, and a second copy would be drawn after a reload).
                        if (item.SeatRank >= 1 && item.SeatRank <= 7)
                        {
                            var sentAt = DateTimeOffset.FromUnixTimeSeconds((long)item.Timestamp).LocalDateTime;
                            RenderMessage(item.Message, isOwn, item.SenderAddress, item.SeatRank, sentAt);
                            rendered++;
                        }
                    }
                }
            });
            if (rendered > 0)
                ScrollToEnd();
            // Every message from the current address is left out of the cache, because the
            // "local_" copy was stored when it was sent.
            SaveWhisperCache(newMessages.FindAll(m => !m.SenderAddress.Equals(address, StringComparison.OrdinalIgnoreCase)));
        }
        catch { }
        finally
        {
            isLoadingHistory = false;
        }
    }
    /// <summary>
    /// Reads the encrypted cache file, decrypts it, and parses it as JSON. An empty decrypt result
    /// counts as no cache, and any failure leaves the view empty.
    /// </summary>
    private void LoadCachedMessages()
    {
        try
        {
            string path = GetCachePath();
            if (!File.Exists(path)) return;
            byte[] encrypted = File.ReadAllBytes(path);
            byte[] decrypted = DecryptCache(encrypted);
            if (decrypted.Length == 0) return;
            string json = System.Text.Encoding.UTF8.GetString(decrypted);
            var cached = System.Text.Json.JsonSerializer.Deserialize<List<CachedMessage>>(json);
            if (cached == null) return;
            string address = WalletService.Instance.CurrentAddress ?? "";
            // Only the last 50 cached entries are used. All of them are marked seen and move the
            // cursor forward, even those not drawn because their rank is outside 1–7.
            foreach (var entry in cached.TakeLast(50).ToList())
            {
                seenMessageIds.Add(entry.MsgId);
                if (entry.Timestamp > lastMessageId)
                    lastMessageId = entry.Timestamp;
                if (entry.SeatRank >= 1 && entry.SeatRank <= 7)
                {
                    bool isOwn = entry.SenderAddress.Equals(address, StringComparison.OrdinalIgnoreCase);
                    var sentAt = DateTimeOffset.FromUnixTimeSeconds((long)entry.Timestamp).LocalDateTime;
                    RenderMessage(entry.Message, isOwn, entry.SenderAddress, entry.SeatRank, sentAt);
                }
            }
            ScrollToEnd();
        }
        catch { }
    }
}
