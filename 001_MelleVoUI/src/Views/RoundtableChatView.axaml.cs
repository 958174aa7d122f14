/*
 * Keeps a per-wallet, AES-encrypted on-disk cache of whisper messages and drives the chat view's
 * entry-gate, threshold and denial-overlay effects, plus two generated sound cues. The cache path
 * is read, decrypted, merged, trimmed and rewritten as a whole on each save, and the key comes
 * from the current wallet address at call time. Each animation is a DispatcherTimer whose tick
 * handler advances a shared counter field and maps the resulting 0..1 progress onto opacity, size
 * or colour. PlayThresholdAnimation's task finishes only after ThresholdTick's last step has
 * loaded and refreshed the view. FadeDenialAsync ends in DismissDenial, which, like the back
 * button, raises BackToVaultRequested. Sounds are synthesised as mono 16-bit WAV files in the temp
 * folder and played through a hidden PowerShell process on Windows only.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.ComponentModel; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Threading; using System.Threading.Tasks; using Avalonia; using Avalonia.Controls; using Avalonia.Interactivity; using Avalonia.Markup.Xaml; using Avalonia.Media; using Avalonia.Threading; using MelleVo.Core.Services; using MelleVo.Core.Models; // Added for WhisperMessage

namespace MelleVo.UI.Views { public partial class RoundtableChatView : UserControl {
        /// <summary>
        /// Merges new messages into the encrypted cache file for the current wallet and keeps only
        /// the newest 500; every exception is swallowed, so a failed save leaves the UI untouched.
        /// </summary>
        private void SaveWhisperCache(List<WhisperMessage> newMessages)
        {
            try
            {
                string path = GetCachePath();
                // Created before any read or write so the final WriteAllBytes has a folder to land
                // in; cacheDirectory must already hold a valid path.
                Directory.CreateDirectory(cacheDirectory);

                var list = new List<CachedMessage>();
                // A missing file simply starts an empty list; the inner catch does the same for
                // unreadable or undecryptable content, so such a file is overwritten with only the
                // new messages.
                if (File.Exists(path))
                {
                    try
                    {
                        var encryptedData = File.ReadAllBytes(path);
                        var data = DecryptCache(encryptedData);
                        // DecryptCache returns an empty array both for short input and for any
                        // decryption error, so an empty result is treated as "no prior cache"
                        // rather than parsed.
                        if (data.Length > 0)
                        {
                            var deserialized = JsonSerializer.Deserialize<List<CachedMessage>>(Encoding.UTF8.GetString(data));
                            if (deserialized != null) list = deserialized;
                        }
                    }
                    catch { }
                }

                // New messages are appended after the stored ones, keeping chronological order so
                // the trim below drops the oldest entries first.
                foreach (var message in newMessages)
                {
                    list.Add(new CachedMessage
                    {
                        MsgId = message.MsgId,
                        SenderAddress = message.SenderAddress,
                        Message = message.Message,
                        Timestamp = message.Timestamp,
                        SeatRank = message.SeatRank,
                    });
                }

                // Keeps the tail of the list: for example 480 stored plus 30 new gives 510, so
                // Skip(10) drops the ten oldest and leaves 500.
                if (list.Count > 500)
                    list = list.Skip(list.Count - 500).ToList();

                var json = JsonSerializer.Serialize(list);
                var newData = Encoding.UTF8.GetBytes(json);
                var encrypted = EncryptCache(newData);
                File.WriteAllBytes(path, encrypted);
            }
            catch { }
        }

        /// <summary>
        /// Builds a file name from the first 4 bytes of the SHA-256 of the wallet address, written
        /// as 8 lowercase hex characters, so each address gets its own cache file.
        /// </summary>
        private string GetCachePath()
        {
            // With no current address the name falls back to hashing "default", while the
            // encryption key falls back to an empty address; both are fixed, so saves and reads
            // still agree.
            var walletAddress = WalletService.Instance.CurrentAddress ?? "default";
            using var sha = SHA256.Create();
            var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(walletAddress)), 0, 4).Replace("-", "").ToLower();
            return Path.Combine(cacheDirectory, "whisper_" + hash + ".enc");
        }

        /// <summary>
        /// Encrypts with AES-256 using .NET's default CBC mode and PKCS7 padding; the output is the
        /// 16-byte random IV followed by the ciphertext, which is the layout DecryptCache expects.
        /// </summary>
        private byte[] EncryptCache(byte[] data)
        {
            using var aes = Aes.Create();
            aes.KeySize = 256;
            var walletAddress = WalletService.Instance.CurrentAddress ?? "";
            var keyMaterial = "CACHE_KEY_PREFIX_" + walletAddress + "_CACHE_KEY_SUFFIX";
            using var sha = SHA256.Create();
            // SHA-256 yields exactly 32 bytes, matching the 256-bit key size set above; the key
            // changes whenever the wallet address does, so a cache written under one address fails
            // to decrypt under another.
            aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(keyMaterial));
            // A fresh IV per save means identical content produces different file bytes; the IV is
            // not secret and is stored in clear at the front.
            aes.GenerateIV();

            using var ms = new MemoryStream();
            ms.Write(aes.IV, 0, aes.IV.Length);
            using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                cs.Write(data, 0, data.Length);
                // Flushing the final block writes the padding before the MemoryStream is read;
                // skipping it would leave the last block out of the output.
                cs.FlushFinalBlock();
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Reverses EncryptCache by splitting off the leading 16-byte IV and decrypting the rest
        /// with the key derived from the current address; any failure, such as a padding error from
        /// a different key, yields an empty array.
        /// </summary>
        private byte[] DecryptCache(byte[] encrypted)
        {
            try
            {
                // At least 17 bytes are required, the 16-byte IV plus some ciphertext; anything
                // shorter cannot be a cache written by EncryptCache.
                if (encrypted.Length < 17) return Array.Empty<byte>();
                using var aes = Aes.Create();
                aes.KeySize = 256;
                var walletAddress = WalletService.Instance.CurrentAddress ?? "";
                var keyMaterial = "CACHE_KEY_PREFIX_" + walletAddress + "_CACHE_KEY_SUFFIX";
                using var sha = SHA256.Create();
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(keyMaterial));

                var iv = new byte[16];
                Array.Copy(encrypted, 0, iv, 0, 16);
                aes.IV = iv;

                using var ms = new MemoryStream(encrypted, 16, encrypted.Length - 16);
                using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
                using var result = new MemoryStream();
                cs.CopyTo(result);
                return result.ToArray();
            }
            catch { return Array.Empty<byte>(); }
        }
        /// <summary>
        /// Stops every running effect and clears the embers before raising BackToVaultRequested, so
        /// no timer or sound keeps touching this view after the host swaps it out.
        /// </summary>
        private void BackButton_Click(object? sender, RoutedEventArgs e)
        {
            StopWhisperPolling();
            StopHeartbeatSound();
            emberTimer?.Stop();
            embers.Clear();
            emberCanvas?.Children.Clear();
            BackToVaultRequested?.Invoke(this, EventArgs.Empty);
        }
        private void EntryBurnButton_PointerEntered(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            followPointer = true;
            FlareEyes();
        }
        private void EntryBurnButton_PointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            followPointer = false;
        }
        /// <summary>
        /// Plays one eye-flare animation; the eyesFlared flag blocks re-entry, so repeated pointer
        /// entries do not restart it while that flag stays set.
        /// </summary>
        private void FlareEyes()
        {
            if (tigerEyesImage == null) return;
            if (eyesFlared) return;
            eyesFlared = true;
            eyeFlareProgress = 0;
            // The timer and its handler are created once and reused; adding the handler again on
            // each call would stack handlers and speed up the flare.
            if (eyeFlareTimer == null)
            {
                // At 25 ms per tick and 0.04 per tick, the flare runs 25 ticks, about 0.6 s of
                // wall time, before eyeFlareProgress reaches 1.0.
                eyeFlareTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
                eyeFlareTimer.Tick += (s, e) =>
                {
                    if (tigerEyesImage == null) return;
                    eyeFlareProgress += 0.04;
                    if (eyeFlareProgress >= 1.0)
                    {
                        tigerEyesImage.Opacity = 0;
                        eyeFlareTimer?.Stop();
                        return;
                    }
                    // Ramps opacity from 0 to 0.55 over progress 0 to 0.08 (two ticks), holds 0.55
                    // until 0.25, then fades linearly; at progress 0.625 it is 0.55 × (1 −
                    // 0.375/0.75) = 0.275.
                    var opacity = eyeFlareProgress < 0.08
                        ? eyeFlareProgress / 0.08 * 0.55
                        : eyeFlareProgress < 0.25
                            ? 0.55
                            : 0.55 * (1.0 - (eyeFlareProgress - 0.25) / 0.75);
                    tigerEyesImage.Opacity = Math.Clamp(opacity, 0, 0.55);
                };
            }
            else
            {
                eyeFlareTimer.Stop();
            }
            tigerEyesImage.Opacity = 0;
            eyeFlareTimer.Start();
        }
        /// <summary>
        /// Starts a text flicker on the status label that swaps fragments every 80 ms; the timer is
        /// reused for the same reason as in FlareEyes.
        /// </summary>
        private void StartGlitch()
        {
            if (entryStatusLabel == null) return;
            entryStatusLabel.IsVisible = true;
            entryStatusLabel.Foreground = new SolidColorBrush(Color.Parse("#FFA500"));
            flickerTick = 0;
            if (flickerTimer == null)
            {
                flickerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                flickerTimer.Tick += (s, e) =>
                {
                    if (entryStatusLabel == null) return;
                    flickerTick++;
                    var fragments = flickerFragments;
                    // flickerTick is incremented before indexing, so the first shown fragment is
                    // index 1 and the index wraps with the array length; the array must not be
                    // empty.
                    var fragment = fragments[flickerTick % fragments.Length];
                    entryStatusLabel.Text = fragment;
                    // Fragments containing either warning spelling are drawn red, all others
                    // orange.
                    var isWarning = fragment.Contains("irreversible", StringComparison.OrdinalIgnoreCase)
                              || fragment.Contains("1rr3v3rs", StringComparison.OrdinalIgnoreCase);
                    entryStatusLabel.Foreground = new SolidColorBrush(Color.Parse(isWarning ? "#FF2020" : "#FFA500"));
                    // Random opacity between 0.5 and 1.0 on each tick gives the flicker.
                    entryStatusLabel.Opacity = 0.5 + random.NextDouble() * 0.5;
                };
            }
            else
            {
                flickerTimer.Stop();
            }
            flickerTimer.Start();
        }
        /// <summary>
        /// Stops the flicker and leaves the label in a fixed, fully opaque orange state with the
        /// burn message.
        /// </summary>
        private void StopGlitch()
        {
            flickerTimer?.Stop();
            if (entryStatusLabel != null)
            {
                entryStatusLabel.Opacity = 1;
                entryStatusLabel.Text = "BURNING 0.1 IXLAZA...";
                entryStatusLabel.Foreground = new SolidColorBrush(Color.Parse("#FFA500"));
            }
        }
        /// <summary>
        /// Starts the access-granted sequence and returns a task that ThresholdTick completes once
        /// the gate is hidden and the view is refreshed.
        /// </summary>
        private Task PlayThresholdAnimation()
        {
            var completion = new TaskCompletionSource();
            accessTick = 0;
            if (entryStatusLabel != null)
            {
                entryStatusLabel.Text = "⚛ ACCESS GRANTED";
                entryStatusLabel.Foreground = new SolidColorBrush(Color.Parse("#FFD700"));
                entryStatusLabel.Opacity = 1;
                entryStatusLabel.IsVisible = true;
            }
            if (emberCanvas != null)
            {
                var width = emberCanvas.Bounds.Width;
                var height = emberCanvas.Bounds.Height;
                // Adds 25 embers, then speeds up and halves the decay of every ember in the list,
                // including any already on screen.
                for (int i = 0; i < 25; i++)
                {
                    SpawnEmber(width, height);
                }
                foreach (var ember in embers)
                {
                    ember.SpeedY = 2.0 + random.NextDouble() * 3.0;
                    ember.Decay = ember.Decay * 0.5;
                }
            }
            if (tigerEyesImage != null)
            {
                tigerEyesImage.Opacity = 0.85;
            }
            // A new timer is built on each run because the tick handler captures this call's
            // TaskCompletionSource; reusing the old timer would complete the previous,
            // already-finished source instead.
            if (thresholdTimer == null)
            {
                thresholdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
                thresholdTimer.Tick += (s, e) => ThresholdTick(completion);
            }
            else
            {
                thresholdTimer.Stop();
                thresholdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
                thresholdTimer.Tick += (s, e) => ThresholdTick(completion);
            }
            thresholdTimer.Start();
            return completion.Task;
        }
        /// <summary>
        /// Runs every 25 ms for 40 ticks, so the sequence lasts about one second; progress is
        /// accessTick / 40.
        /// </summary>
        private async void ThresholdTick(TaskCompletionSource completion)
        {
            accessTick++;
            double progress = accessTick / 40.0;
            if (progress >= 1.0)
            {
                // The timer is stopped before the await so further ticks cannot re-enter while
                // LoadTopFlameAsync runs; the task is completed only after the refresh and badge
                // update.
                thresholdTimer?.Stop();
                HideEntryGate();
                await LoadTopFlameAsync();
                RefreshBurnScore();
                UpdateBadge();
                completion.TrySetResult();
                return;
            }
            if (tigerEyesImage != null)
            {
                // Eye opacity holds at 0.85 until progress 0.15, then falls linearly to 0 at
                // progress 1.0.
                double opacity = progress < 0.15 ? 0.85 : 0.85 * (1.0 - (progress - 0.15) / 0.85);
                tigerEyesImage.Opacity = Math.Max(0, opacity);
            }
            // During the first half the gate background is repainted each tick with a random dark,
            // mostly blue colour at alpha 240 to produce a flicker.
            if (progress < 0.5 && entryGateBorder != null)
            {
                byte r = (byte)(random.Next(0, 15));
                byte g = (byte)(random.Next(0, 8));
                byte b = (byte)(random.Next(10, 35));
                entryGateBorder.Background = new SolidColorBrush(Color.FromArgb(240, r, g, b));
            }
            // From progress 0.6 the gate fades out; at 0.8 the fade is 0.5, alpha becomes 120 and
            // opacity 120/240 = 0.5.
            if (progress >= 0.6 && entryGateBorder != null)
            {
                double fade = (progress - 0.6) / 0.4;
                byte alpha = (byte)(240 * (1.0 - fade));
                entryGateBorder.Opacity = alpha / 240.0;
            }
        }
        /// <summary>
        /// Plays the rumble sound on Windows only, generating its WAV file in the temp folder on
        /// first use or when the file has gone; all errors are swallowed.
        /// </summary>
        private void PlayRumble()
        {
            try
            {
                if (!OperatingSystem.IsWindows()) return;
                if (rumbleWavPath == null || !File.Exists(rumbleWavPath))
                {
                    rumbleWavPath = Path.Combine(Path.GetTempPath(), "MelleVo", "burn_rumble.wav");
                    Directory.CreateDirectory(Path.GetDirectoryName(rumbleWavPath)!);
                    File.WriteAllBytes(rumbleWavPath, GenerateRumble());
                }
                // Single quotes are doubled so the path stays intact inside the PowerShell
                // single-quoted string.
                var filePath = rumbleWavPath.Replace("\\", "/").Replace("'", "''");
                var script = "Add-Type -AssemblyName presentationCore; $p = New-Object System.Windows.Media.MediaPlayer; $p.Open('" + filePath + "'); $p.Volume = 0.12; $p.Play(); Start-Sleep 3; $p.Close()";
                // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is
                // used.
                var encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                System.Diagnostics.ProcessStartInfo startInfo = new()
                {
                    FileName = "powershell",
                    Arguments = "-NoProfile -WindowStyle Hidden -EncodedCommand " + encodedScript,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                var process = System.Diagnostics.Process.Start(startInfo);
                if (process != null)
                {
                    // The script sleeps 3 s before closing; this kill after 5 s ends the process
                    // if it is still running.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(5000);
                        try { if (!process.HasExited) process.Kill(); } catch { }
                    });
                }
            }
            catch { }
        }
        /// <summary>
        /// Synthesises 55125 samples at 22050 Hz, which is 2.5 s of mono 16-bit PCM, and wraps them
        /// in a 44-byte WAV header.
        /// </summary>
        private byte[] GenerateRumble()
        {
            int sampleCount = 55125;
            var samples = new short[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                double t = i / 22050.0;
                // Attack rises over the first 0.15 s; release starts at 1.5 s and reaches 0 at 2.5
                // s, so at t = 2.0 the release factor is 0.5.
                double envelope = Math.Min(t / 0.15, 1.0);
                double release = Math.Max(0, 1.0 - (t - 1.5) / 1.0);
                envelope = Math.Clamp(envelope * release, 0, 1.0);
                double core = Math.Sin(2 * Math.PI * 35.0 * t) * 0.6
                                        + Math.Sin(2 * Math.PI * 50.0 * t) * 0.4;
                double noise = 0;
                // About 3 % of samples get a random crackle of up to ±0.4.
                if (random.NextDouble() < 0.03) noise = (random.NextDouble() * 2 - 1) * 0.4;
                double value = (core * 0.7 + noise * 0.3) * envelope;
                // The peak of |core × 0.7 + noise × 0.3| is about 0.82, so scaling by 8000 stays
                // near 6560, well inside the short range.
                samples[i] = (short)(value * 8000.0);
            }
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            int dataSize = sampleCount * 2;
            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
            // RIFF chunk size is the file size minus 8: the 36 header bytes after it plus the
            // sample data.
            bw.Write(36 + dataSize);
            bw.Write(Encoding.ASCII.GetBytes("WAVE"));
            bw.Write(Encoding.ASCII.GetBytes("fmt "));
            bw.Write(16);
            bw.Write((short)1);
            bw.Write((short)1);
            bw.Write(22050);
            // Byte rate is 22050 samples × 1 channel × 2 bytes = 44100, followed by block align 2
            // and 16 bits per sample; BinaryWriter writes little-endian as WAV requires.
            bw.Write(44100);
            bw.Write((short)2);
            bw.Write((short)16);
            bw.Write(Encoding.ASCII.GetBytes("data"));
            bw.Write(dataSize);
            foreach (var sample in samples) bw.Write(sample);
            return ms.ToArray();
        }
        /// <summary>
        /// Advances the denial intro over 120 frames; on the last one it sets every element to its
        /// final opacity, since the phase steps below may stop short of their end values.
        /// </summary>
        private void DenialIntroTick(TaskCompletionSource completion)
        {
            denialIntroFrame++;
            double progress = denialIntroFrame / 120.0;
            if (progress >= 1.0)
            {
                denialIntroTimer?.Stop();
                if (denialTextPanel != null) denialTextPanel.Opacity = 1.0;
                if (denialEmberGlowBorder != null) denialEmberGlowBorder.Opacity = 0.3;
                if (denialBackHintLabel != null) denialBackHintLabel.Opacity = 1.0;
                completion.TrySetResult();
                return;
            }
            // For frames up to 11 the overlay flashes a faint colour on every third frame and is
            // black otherwise; the band up to progress 0.13 then fixes it at black.
            if (progress < 0.1)
            {
                if (denialOverlayBorder != null)
                {
                    byte shade = (byte)(denialIntroFrame % 3 == 0 ? 15 : 0);
                    denialOverlayBorder.Background = new SolidColorBrush(Color.FromArgb(255, shade, shade, (byte)(shade / 2)));
                }
            }
            else if (progress < 0.13 && denialOverlayBorder != null)
            {
                denialOverlayBorder.Background = new SolidColorBrush(Colors.Black);
            }
            // Between progress 0.1 and 0.3 the glow grows from 6 to 36 units with opacity up to
            // 0.6, keeping the corner radius at half its size so it stays round.
            if (progress >= 0.1 && progress < 0.30 && denialEmberGlowBorder != null)
            {
                double t = (progress - 0.1) / 0.20;
                denialEmberGlowBorder.Opacity = t * 0.6;
                double size = 6.0 + (t * 30.0);
                denialEmberGlowBorder.Width = size;
                denialEmberGlowBorder.Height = size;
                denialEmberGlowBorder.CornerRadius = new CornerRadius(size / 2);
            }
            // Between 0.3 and 0.7 the text fades in while the glow dims; at frame 60 (progress
            // 0.5) the text is at 0.5 and the glow at 0.6 × 0.75 = 0.45.
            if (progress >= 0.3 && progress < 0.7 && denialTextPanel != null)
            {
                double fadeIn = (progress - 0.3) / 0.40;
                denialTextPanel.Opacity = fadeIn;
                if (denialEmberGlowBorder != null) denialEmberGlowBorder.Opacity = 0.6 * (1.0 - fadeIn * 0.5);
            }
            if (progress >= 0.7 && denialBackHintLabel != null)
            {
                double hint = (progress - 0.7) / 0.30;
                denialBackHintLabel.Opacity = hint;
            }
        }
        /// <summary>
        /// Replaces any running ambient timer with a new one, so only one ever drives pulseStep.
        /// </summary>
        private void StartDenialAmbient()
        {
            pulseStep = 0;
            denialAmbientTimer?.Stop();
            denialAmbientTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            denialAmbientTimer.Tick += (s, e) => DenialAmbientTick();
            denialAmbientTimer.Start();
        }
        private void StopDenialAmbient()
        {
            denialAmbientTimer?.Stop();
            denialAmbientTimer = null;
        }
        /// <summary>
        /// Runs every 25 ms; one pulse lasts 48 ticks (1.2 s) in fast mode or 80 ticks (2 s)
        /// otherwise, and phase is the position within that pulse.
        /// </summary>
        private void DenialAmbientTick()
        {
            pulseStep++;
            var cycle = isFastPulse ? 48.0 : 80.0;
            var phase = (pulseStep % (int)(cycle)) / cycle;
            double alpha;
            // Rises over the first 8 % of the pulse, holds to 15 %, fades by 40 %, then stays
            // dark; at pulseStep 100 in slow mode, 100 % 80 = 20 gives phase 0.25 and alpha 0.6.
            if (phase < 0.08)
                alpha = phase / 0.08;
            else if (phase < 0.15)
                alpha = 1.0;
            else if (phase < 0.40)
                alpha = 1.0 - (phase - 0.15) / 0.25;
            else
                alpha = 0.0;
            if (denialEmberGlowBorder != null)
            {
                // Opacity runs from 0.15 to 0.55 and size from TitleSize to TitleSize + 12; alpha
                // 0.6 gives opacity 0.39 and size TitleSize + 7.2.
                denialEmberGlowBorder.Opacity = 0.15 + alpha * 0.40;
                double size = TitleSize + alpha * 12.0;
                denialEmberGlowBorder.Width = size;
                denialEmberGlowBorder.Height = size;
                denialEmberGlowBorder.CornerRadius = new CornerRadius(size / 2);
                byte shadowAlpha = (byte)(30.0 + alpha * 60.0);
                denialEmberGlowBorder.BoxShadow = new BoxShadows(new BoxShadow
                {
                    Blur = 40,
                    Spread = 8 + (int)(alpha * 8),
                    Color = Color.FromArgb(shadowAlpha, 255, 106, 0)
                });
            }
            // A 400-tick breath (10 s) moves the label's opacity from 0.3 up to 0.95 over its
            // first half and back over the second.
            double breathCycle = 400.0;
            var breathPhase = (pulseStep % (int)breathCycle) / breathCycle;
            if (denialYetLabel != null)
            {
                double opacity = breathPhase < 0.5
                    ? 0.3 + (breathPhase / 0.5) * 0.65
                    : 0.95 - ((breathPhase - 0.5) / 0.5) * 0.65;
                denialYetLabel.Opacity = opacity;
            }
        }
        /// <summary>
        /// Fades the overlay from opacity 1.0 to 0 in 41 steps of 25 ms (about one second), then
        /// dismisses it; it does nothing if the denial is not active.
        /// </summary>
        private async Task FadeDenialAsync()
        {
            if (!isDenialActive) return;
            const int stepCount = 40;
            const int stepDelay = 25;
            for (int i = stepCount; i >= 0; i--)
            {
                double opacity = i / (double)stepCount;
                if (denialOverlayBorder != null) denialOverlayBorder.Opacity = opacity;
                await Task.Delay(stepDelay);
            }
            DismissDenial();
        }
        /// <summary>
        /// The active flag makes a second call a no-op, so the fade and any other dismiss path
        /// raise BackToVaultRequested only once.
        /// </summary>
        private void DismissDenial()
        {
            if (!isDenialActive) return;
            isDenialActive = false;
            StopDenialAmbient();
            denialIntroTimer?.Stop();
            if (denialOverlayBorder != null)
            {
                denialOverlayBorder.IsVisible = false;
                // Opacity is reset to 1 after hiding so the next time the overlay is shown it
                // starts visible rather than faded out.
                denialOverlayBorder.Opacity = 1;
            }
            BackToVaultRequested?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Same playback path as PlayRumble, with its own WAV file, a lower volume, a 4 s script
        /// sleep and a 6 s kill.
        /// </summary>
        private void PlayWhisper()
        {
            try
            {
                if (!OperatingSystem.IsWindows()) return;
                if (whisperWavPath == null || !File.Exists(whisperWavPath))
                {
                    whisperWavPath = Path.Combine(Path.GetTempPath(), "MelleVo", "denial_whisper.wav");
                    Directory.CreateDirectory(Path.GetDirectoryName(whisperWavPath)!);
                    File.WriteAllBytes(whisperWavPath, GenerateWhisper());
                }
                var filePath = whisperWavPath.Replace("\\", "/").Replace("'", "''");
                var script = "Add-Type -AssemblyName presentationCore; $p = New-Object System.Windows.Media.MediaPlayer; $p.Open('" + filePath + "'); $p.Volume = 0.08; $p.Play(); Start-Sleep 4; $p.Close()";
                var encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                System.Diagnostics.ProcessStartInfo startInfo = new()
                {
                    FileName = "powershell",
                    Arguments = "-NoProfile -WindowStyle Hidden -EncodedCommand " + encodedScript,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                var process = System.Diagnostics.Process.Start(startInfo);
                if (process != null)
                {
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(6000);
                        try { if (!process.HasExited) process.Kill(); } catch { }
                    });
                }
            }
            catch { }
        }
        /// <summary>
        /// Synthesises 66150 samples at 22050 Hz, which is 3.0 s; the fixed seed 42 makes every
        /// generation produce the same waveform.
        /// </summary>
        private byte[] GenerateWhisper()
        {
            int sampleCount = 66150;
            var samples = new short[sampleCount];
            var rng = new Random(42);
            for (int i = 0; i < sampleCount; i++)
            {
                double t = i / 22050.0;
                double gain;
                // Silent for 0.4 s, rises to full by 0.7 s, holds until 1.8 s, fades out by 2.5 s,
                // then stays silent for the remaining 0.5 s.
                if (t < 0.4) gain = 0.0;
                else if (t < 0.7) gain = (t - 0.4) / 0.3;
                else if (t < 1.8) gain = 1.0;
                else if (t < 2.5) gain = 1.0 - (t - 1.8) / 0.7;
                else gain = 0.0;
                double noise = rng.NextDouble() * 2 - 1;
                double formantLow = Math.Sin(2 * Math.PI * 300.0 * t) * 0.3;
                double formantMid = Math.Sin(2 * Math.PI * 800.0 * t) * 0.2;
                double formantHigh = Math.Sin(2 * Math.PI * 2200.0 * t) * 0.1;
                double bass = Math.Sin(2 * Math.PI * 55.0 * t) * 0.15;
                // Half-scale noise is mixed with sines at 300, 800 and 2200 Hz and a 55 Hz bass;
                // the sum peaks at 1.25 before gain.
                double value = (noise * 0.5 + formantLow + formantMid + formantHigh + bass) * gain;
                // About 0.5 % of samples between 0.5 s and 2.0 s get an extra click of up to ±0.6;
                // even then the peak of 1.85 × 4000 = 7400 stays within the short range.
                if (t > 0.5 && t < 2.0 && rng.NextDouble() < 0.005)
                    value += (rng.NextDouble() * 2 - 1) * 0.6;
                samples[i] = (short)(value * 4000.0);
            }
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            int dataSize = sampleCount * 2;
            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
            bw.Write(36 + dataSize);
            bw.Write(Encoding.ASCII.GetBytes("WAVE"));
            bw.Write(Encoding.ASCII.GetBytes("fmt "));
            bw.Write(16);
            bw.Write((short)1);
            bw.Write((short)1);
            bw.Write(22050);
            bw.Write(44100);
            bw.Write((short)2);
            bw.Write((short)16);
            bw.Write(Encoding.ASCII.GetBytes("data"));
            bw.Write(dataSize);
            foreach (var sample in samples) bw.Write(sample);
            return ms.ToArray();
        }
    }
}
