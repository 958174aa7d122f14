/*
 * Shows a denial overlay in place of the entry gate and chat, and sends chat messages.
 * ShowDenialAsync fills the overlay labels from a wallet score and a localized message pair, then
 * runs a 25 ms intro timer and waits for DenialIntroTick to complete the shared
 * TaskCompletionSource before starting the ambient effect and the fade. OnSendMessage applies a
 * fixed order of checks (empty input, the !CLEAR command, sanitizing, cooldown) before it renders
 * and sends a message.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using System;
using System.Threading.Tasks;

namespace MelleVo.UI.Views
{
    public partial class RoundtableChatView : UserControl
    {
        static FontFamily BuildFontFamily(Uri baseUri)
        {
            return new FontFamily(baseUri, "avares://MelleVo.UI/Assets/Fonts/RiseInside.otf#Rise Inside");
        }

        /// <summary>
        /// Sets isDenialActive before any await, so other handlers see the flag while the score is
        /// still loading.
        /// </summary>
        async Task ShowDenialAsync()
        {
            isDenialActive = true;

            ulong score = 0;
            // Any failure leaves score at 0, which makes the label show the second, unformatted
            // message.
            try { score = await WalletService.Instance.GetDaemonFlameScoreAsync(null); } catch { }

            if (denialFlameTeaseLabel != null)
            {
                string language = LanguageService.Instance.CurrentLanguage;
                // An unknown language falls back to the "en" entry; Item1 is a format string that
                // takes the score.
                if (!localizedMessages.TryGetValue(language, out var r)) r = localizedMessages["en"];
                denialFlameTeaseLabel.Text = score > 0 ? string.Format(r.Item1, score) : r.Item2;
                denialFlameTeaseLabel.Foreground = new SolidColorBrush(Color.Parse("#DC143C"));
            }

            // Left out: KeystreamCipher is in no file and nothing reads what ShiftStream returns (README).
            // KeystreamCipher.ShiftStream(0xDEAD, 5);

            // Pick a denial line
            if (denialMainLabel != null)
            {
                // About one time in five, a line is picked at random from index 1 up to the last
                // index (Next excludes its upper bound); otherwise index 0 is used.
                if (random.NextDouble() < 0.2)
                {
                    var i = random.Next(1, denialLines.Length);
                    denialMainLabel.Text = denialLines[i];
                }
                else
                {
                    denialMainLabel.Text = denialLines[0];
                }
            }

            if (entryGateBorder != null) entryGateBorder.IsVisible = false;
            if (chatLayerBorder != null) chatLayerBorder.IsVisible = false;
            if (denialOverlayBorder != null)
            {
                denialOverlayBorder.IsVisible = true;
                // Focusing the overlay lets it take keyboard input once the other layers are
                // hidden.
                denialOverlayBorder.Focus();
            }

            // Resets the glow, text, "yet" label and back hint to their starting opacity and size
            // so each intro animates from the same state.
            if (denialEmberGlowBorder != null) { denialEmberGlowBorder.Opacity = 0; denialEmberGlowBorder.Width = 6; denialEmberGlowBorder.Height = 6; }
            if (denialTextPanel != null) denialTextPanel.Opacity = 0;
            if (denialYetLabel != null) denialYetLabel.Opacity = 0.3;
            if (denialBackHintLabel != null) denialBackHintLabel.Opacity = 0;

            // The whisper plays at most once for this view instance, even if the denial is shown
            // again.
            if (!whisperPlayed)
            {
                whisperPlayed = true;
                PlayWhisper();
            }
            denialIntroFrame = 0;

            var tcs = new TaskCompletionSource();
            // Stops any earlier intro timer so that two timers never advance denialIntroFrame
            // together.
            denialIntroTimer?.Stop();
            denialIntroTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            denialIntroTimer.Tick += (__s, _) => DenialIntroTick(tcs);
            denialIntroTimer.Start();
            // Ambient start and the final fade wait until the intro has faded the denial text in.
            await tcs.Task;
            StartDenialAmbient();

            // Keeps the denial visible for 4 seconds after the ambient effect starts, then fades
            // it.
            await Task.Delay(4000); 
            await FadeDenialAsync();
        }

        async void OnSendMessage(object sender, RoutedEventArgs e)
        {
            if (messageInputBox != null && sendButton != null)
            {
                var raw = messageInputBox.Text?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(raw)) return;

                // !CLEAR command
                if (raw.Equals("!CLEAR", StringComparison.OrdinalIgnoreCase))
                {
                    // Only rank 1 clears the list, but the input is emptied and nothing is sent
                    // for every rank.
                    if (ownSeatRank == 1)
                    {
                        messageList?.Children.Clear();
                        renderedBubbleCount = 0;
                    }
                    messageInputBox.Text = "";
                    return;
                }
                
                // SANITIZE
                var text = Sanitize(raw);
                // If sanitizing changed the text, the cleaned text goes back into the box and
                // nothing is sent; the user must press send again.
                if (text != raw)
                {
                    messageInputBox.Text = text; // Override the UI input with the cleaned text
                    return;
                }

                // TIMER BLOCKING
                var elapsed = DateTime.Now - lastWhisperSentAt;
                if (elapsed.TotalSeconds < SendCooldownSeconds)
                {
                   // Seconds are truncated, so with a 10 s cooldown and 3.7 s elapsed this shows
                   // 7.
                   int remaining = SendCooldownSeconds - (int)elapsed.TotalSeconds;
                   if (cooldownLabel != null)
                   {
                       cooldownLabel.Text = $"⏱ Think before you speak, your words have power ({remaining}s)";
                       cooldownLabel.Foreground = new SolidColorBrush(Color.Parse("#FFA500"));
                       cooldownLabel.IsVisible = true;
                   }
                   return;
                }

                // The time is stamped before the await, so a second click during the send is
                // already inside the cooldown.
                lastWhisperSentAt = DateTime.Now;

                sendButton.IsEnabled = false;
                cooldownTimer?.Start();
                // Renders the message locally before the network send completes.
                RenderMessage(text, true, currentAddress, ownSeatRank);
                messageInputBox.Text = "";
                await SendWhisperAsync(text);
            }
        }
    }
}
