/*
 * Runs the welcome and recovery-word screens of the wallet setup view. A per-tick routine animates
 * three rows of twelve bars, sixteen drifting orbs, thunder flashes, a scan line and several glows
 * on a fixed canvas layout, using phase and timer fields that carry over between ticks. Other
 * handlers open the USB import and terms dialogs, copy the mnemonic or Kyber key through
 * ClipboardGuard, and fill twenty-five word blocks and a QR image when a mnemonic arrives. The
 * welcome buttons fade in once, with a delayed watchdog that forces them visible, while a separate
 * timer pulses the logo until it is stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QRCoder;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Security;
using MelleVo.UI.Views.Dialogs;
using MelleVo.UI.Controls;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Layout;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Rendering;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Numerics;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;

namespace MelleVo.UI.Views
{
    public partial class WalletSetupView : UserControl
    {
        // ═══════════════════════════════════════════
        // DIVINE TIGER TIMER + THUNDER FLASH
        // ═══════════════════════════════════════════

        private void DivineTigerTick(object? sender, EventArgs e)
        {
            // Each tick advances three clocks: the frame counter throttles new bar targets, the
            // glow phase feeds every sine-based pulse, and the thunder timer adds 0.033 per tick
            // toward the next lightning strike.
            _tigerFrame++;
            _glowPhase += 0.05;
            _thunderTimer += 0.033;

            var thunderColors = new[]
            {
                "#CC00FF","#DD22FF","#FF00CC","#FF44AA","#FF00FF","#FF69B4","#AA00FF","#EE00DD",
            };

            // New targets are drawn only on every sixth frame, and between draws the heights chase
            // them. A 30% chance per draw turns on the spike boost, which multiplies the height
            // term by 2.2.
            if (_tigerFrame % 6 == 0)
            {
                bool bigSpike = _uiRandom.NextDouble() < 0.3;

                for (int i = 0; i < 12; i++)
                {
                    // Lower indices get taller bars: i=0 gives heightMult 1 and distMult 0, so
                    // baseMax without a spike is 8+55+r*30, between 63 and 93. Targets snap down
                    // to multiples of 4, e.g. 6+0.5*70 = 41 becomes floor(10.25)*4 = 40.
                    double heightMult = (12 - i) / 12.0;
                    double distMult = i / 12.0;
                    double baseMax = 8 + heightMult * 55 * (bigSpike ? 2.2 : 1) + distMult * 20 + _uiRandom.NextDouble() * 30;
                    _barTargetsL[i] = Math.Floor((6 + _uiRandom.NextDouble() * baseMax) / 4.0) * 4.0;
                    _barTargetsR[i] = Math.Floor((6 + _uiRandom.NextDouble() * baseMax) / 4.0) * 4.0;
                    _barTargetsB[i] = Math.Floor((6 + _uiRandom.NextDouble() * baseMax) / 4.0) * 4.0;
                }
            }

            var leftBars = GetLeftBars();
            var rightBars = GetRightBars();
            var bottomBars = GetBottomBars();

            for (int i = 0; i < 12; i++)
            {
                // Heights move at most 4 units per tick toward their targets. For example, height
                // 12 with target 40 becomes 16, while a gap of 3 is closed in one step.
                double diffL = _barTargetsL[i] - _barHeightsL[i];
                double diffR = _barTargetsR[i] - _barHeightsR[i];
                double diffB = _barTargetsB[i] - _barHeightsB[i];
                _barHeightsL[i] += Math.Abs(diffL) > 4 ? Math.Sign(diffL) * 4 : diffL;
                _barHeightsR[i] += Math.Abs(diffR) > 4 ? Math.Sign(diffR) * 4 : diffR;
                _barHeightsB[i] += Math.Abs(diffB) > 4 ? Math.Sign(diffB) * 4 : diffB;

                // Each bar has an 8% chance per tick of a flash that sets opacity to 0 (30% of
                // flashes) or 1. Otherwise opacity follows the left bar's height for all three
                // rows, e.g. height 35 gives 0.5+0.25 = 0.75.
                var isProtectionFlash = _uiRandom.NextDouble() < 0.08;
                var barFlashIntensity = isProtectionFlash
                    ? (_uiRandom.NextDouble() < 0.3 ? 0 : 1.0)
                    : (0.5 + _barHeightsL[i] / 70 * 0.5);

                // The fill is replaced only on a flash or a 3% colour change, so a bar keeps its
                // previous brush on most ticks. A colour change picks white and a plain flash
                // picks a random palette entry.
                bool colorChange = _uiRandom.NextDouble() < 0.03;
                var barBrush = colorChange
                    ? new SolidColorBrush(Color.Parse("#FFFFFF"))
                    : new SolidColorBrush(Color.Parse(thunderColors[_uiRandom.Next(thunderColors.Length)]));

                if (leftBars[i] != null)
                {
                    leftBars[i].Width = Math.Max(4, _barHeightsL[i]);
                    leftBars[i].Opacity = barFlashIntensity;
                    if (isProtectionFlash || colorChange)
                        leftBars[i].Fill = barBrush;
                    // Left bars lie along a slanted line from (20,330) at i=0 to (200,30) at i=11.
                    // Subtracting the height and 6 from x makes each bar grow leftward from that
                    // edge.
                    double t = i / 11.0;
                    double bx = 20 + t * 180;
                    double by = 330 - t * 300;
                    Canvas.SetLeft(leftBars[i], bx - _barHeightsL[i] - 6);
                    Canvas.SetTop(leftBars[i], by - 5);
                }
                if (rightBars[i] != null)
                {
                    rightBars[i].Width = Math.Max(4, _barHeightsR[i]);
                    rightBars[i].Opacity = barFlashIntensity;
                    if (isProtectionFlash || colorChange)
                        rightBars[i].Fill = barBrush;
                    // Right bars mirror the left row, with x running from 380 to 200, and start 6
                    // units outside the edge so they grow rightward.
                    double t = i / 11.0;
                    double rx = 380 - t * 180;
                    double ry = 330 - t * 300;
                    Canvas.SetLeft(rightBars[i], rx + 6);
                    Canvas.SetTop(rightBars[i], ry - 5);
                }
                if (bottomBars[i] != null)
                {
                    bottomBars[i].Height = Math.Max(4, _barHeightsB[i]);
                    bottomBars[i].Opacity = barFlashIntensity;
                    if (isProtectionFlash || colorChange)
                        bottomBars[i].Fill = barBrush;
                    // Bottom bars are spaced 30 units apart from x=30 at a fixed y of 332. Their
                    // height animates instead of their width.
                    double bx = 30 + i * 30;
                    Canvas.SetLeft(bottomBars[i], bx);
                    Canvas.SetTop(bottomBars[i], 332);
                }
            }

            var orbs = GetOrbs();
            // Each orb moves by its own velocity plus a sideways sine wobble. It fades in at 0.02
            // per tick, so it reaches full opacity after 50 ticks.
            for (int i = 0; i < 16; i++)
            {
                _orbPhase[i] += 0.04 + i * 0.003;
                _orbX[i] += _orbVX[i] + Math.Sin(_orbPhase[i]) * 0.6;
                _orbY[i] += _orbVY[i];
                _orbOpacity[i] += 0.02;
                if (_orbOpacity[i] > 1) _orbOpacity[i] = 1;

                // An orb that leaves the box from -30 to 430 across and -30 to 400 down respawns
                // on one of three edges: the left slope, the right slope, or the bottom at y=330.
                // Edge 0 with edgePick 0.5 gives (110,180).
                if (_orbY[i] < -30 || _orbX[i] < -30 || _orbX[i] > 430 || _orbY[i] > 400)
                {
                    double edgePick = _uiRandom.NextDouble();
                    int edge = _uiRandom.Next(3);
                    switch (edge)
                    {
                        case 0: _orbX[i] = 200 + (-180 * edgePick); _orbY[i] = 30 + 300 * edgePick; break;
                        case 1: _orbX[i] = 200 + (180 * edgePick); _orbY[i] = 30 + 300 * edgePick; break;
                        case 2: _orbX[i] = 20 + 360 * edgePick; _orbY[i] = 330.0; break;
                    }
                    // The new velocity points away from (200,230) and gets an extra upward push of
                    // 0.3, and the 0.01 avoids dividing by zero. Spawning at (110,180) at speed 1
                    // gives the vector (-90,-50), dist ≈102.97, vx ≈ -0.874 and vy ≈ -0.486-0.3 =
                    // -0.786.
                    double toCenterX = _orbX[i] - 200;
                    double toCenterY = _orbY[i] - 230;
                    double dist = Math.Sqrt(toCenterX * toCenterX + toCenterY * toCenterY) + 0.01;
                    double speed = 0.5 + _uiRandom.NextDouble() * 1.5;
                    _orbVX[i] = (toCenterX / dist) * speed;
                    _orbVY[i] = (toCenterY / dist) * speed - 0.3;
                    _orbOpacity[i] = 0.0;
                    _orbPhase[i] = _uiRandom.NextDouble() * Math.PI * 2;
                }

                // Motion state is updated for all sixteen orbs, but only existing controls within
                // the array's length are drawn. Displayed opacity is the fade-in value times a
                // pulse at twice the orb's phase.
                if (i < orbs.Length && orbs[i] != null)
                {
                    Canvas.SetLeft(orbs[i], _orbX[i]);
                    Canvas.SetTop(orbs[i], _orbY[i]);
                    orbs[i].Opacity = _orbOpacity[i] * (0.5 + 0.5 * Math.Sin(_orbPhase[i] * 2));
                }
            }

            // A strike starts only after the previous flash has fully decayed and the timer passes
            // a threshold between 2 and 4, re-drawn every tick. At 0.033 per tick, the minimum 2.0
            // takes about 61 ticks. An edge of 0–2 lights one path and 3 lights all three.
            if (_thunderFlashOpacity <= 0 && _thunderTimer > (2.0 + _uiRandom.NextDouble() * 2.0))
            {
                _thunderTimer = 0;
                _thunderFlashOpacity = 1.0;
                _thunderEdge = _uiRandom.Next(4);
            }

            if (_thunderFlashOpacity > 0)
            {
                // While the flash is above 0.3, each tick has a 30% chance of showing it at 30%
                // strength, which makes it flicker. The flash loses 0.06 per tick, so a full
                // strike fades in about 17 ticks.
                var effectiveOpacity = _uiRandom.NextDouble() < 0.3 && _thunderFlashOpacity > 0.3
                    ? _thunderFlashOpacity * 0.3
                    : _thunderFlashOpacity;

                var allPaths = GetThunderFlashes();
                var allGlows = GetThunderGlows();
                for (int j = 0; j < 3; j++)
                {
                    bool visible = _thunderEdge == 3 || _thunderEdge == j;
                    if (allPaths[j] != null)
                        allPaths[j].Opacity = visible ? effectiveOpacity * 0.9 : 0;
                    if (allGlows[j] != null)
                        allGlows[j].Opacity = visible ? effectiveOpacity * 0.4 : 0;
                }

                // The border uses the undimmed flash value. At flash 1 the thickness is 5 and the
                // opacity is 1, easing back toward 2 and 0.7 as the flash decays.
                if (TriangleBorder != null)
                {
                    TriangleBorder.StrokeThickness = 2.0 + _thunderFlashOpacity * 3.0;
                    TriangleBorder.Opacity = 0.7 + _thunderFlashOpacity * 0.3;
                }

                _thunderFlashOpacity -= 0.06;
                if (_thunderFlashOpacity < 0) _thunderFlashOpacity = 0;
            }
            else
            {
                // With no flash the border breathes on its own, with thickness between 0.7 and 2.3
                // and opacity between 0.3 and 0.9.
                if (TriangleBorder != null)
                {
                    TriangleBorder.StrokeThickness = 1.5 + Math.Sin(_glowPhase * 1.2) * 0.8;
                    TriangleBorder.Opacity = 0.6 + 0.3 * Math.Sin(_glowPhase * 0.9);
                }
            }

            if (ScanLine != null)
            {
                // The scan line bounces at about 2.5 units per tick, turning after it passes 320
                // or drops below 40. Its ends follow the triangle's sides, inset by 10: at y=180,
                // scanPercent is 0.5 and the line runs from x=120 to x=280.
                _scanLineY += _scanDir * 2.5;
                if (_scanLineY > 320) _scanDir = -1;
                if (_scanLineY < 40) _scanDir = 1;
                var scanPercent = (_scanLineY - 30) / 300.0;
                var lx = 200 - scanPercent * 180;
                var rx2 = 200 + scanPercent * 180;
                ScanLine.StartPoint = new Point(lx + 10, _scanLineY);
                ScanLine.EndPoint = new Point(rx2 - 10, _scanLineY);
                ScanLine.Opacity = 0.3 + 0.2 * Math.Sin(_glowPhase * 3);
            }

            if (CenterBurst != null)
            {
                // The two sines give a base opacity between -0.2 and 0.5, raised by up to 0.4
                // during a flash and clamped to 0..1. The size ranges from 30 to 90, plus up to 40
                // during a flash, and stays centred on (200,180).
                _burstOpacity = 0.15 + 0.25 * Math.Sin(_glowPhase * 1.5) + 0.1 * Math.Sin(_glowPhase * 3.7);
                if (_thunderFlashOpacity > 0) _burstOpacity += _thunderFlashOpacity * 0.4;
                CenterBurst.Opacity = Math.Max(0, Math.Min(1, _burstOpacity));
                double burstSize = 60 + 30 * Math.Sin(_glowPhase * 2);
                if (_thunderFlashOpacity > 0) burstSize += _thunderFlashOpacity * 40;
                CenterBurst.Width = burstSize;
                CenterBurst.Height = burstSize;
                Canvas.SetLeft(CenterBurst, 200 - burstSize / 2);
                Canvas.SetTop(CenterBurst, 180 - burstSize / 2);
            }

            if (TigerGlowRing != null)
            {
                // The ring's opacity is floored at 0 because the base sine can dip to -0.05. Its
                // size ranges from 320 to 360 around (200,180).
                double innerGlow = 0.1 + 0.15 * Math.Sin(_glowPhase * 0.8);
                if (_thunderFlashOpacity > 0) innerGlow += _thunderFlashOpacity * 0.3;
                TigerGlowRing.Opacity = Math.Max(0, innerGlow);
                double glowSize = 340 + 20 * Math.Sin(_glowPhase * 0.6);
                TigerGlowRing.Width = glowSize;
                TigerGlowRing.Height = glowSize;
                Canvas.SetLeft(TigerGlowRing, 200 - glowSize / 2);
                Canvas.SetTop(TigerGlowRing, 180 - glowSize / 2);
            }

            if (TriangleInnerGlow != null)
            {
                // The base ranges from 0 to 0.6, so only the upper bound needs clamping once the
                // flash boost is added.
                double triangleInnerOpacity = 0.3 + 0.3 * Math.Sin(_glowPhase * 1.5 + 1.0);
                if (_thunderFlashOpacity > 0) triangleInnerOpacity += _thunderFlashOpacity * 0.4;
                TriangleInnerGlow.Opacity = Math.Min(1, triangleInnerOpacity);
            }

            // The trinity glow restarts every 2.0 accumulated, about 61 ticks, independent of
            // thunder. At 0.018 per tick it fades out after about 56 ticks, just before the next
            // restart.
            _trinityGlowTimer += 0.033;
            if (_trinityGlowTimer >= 2.0)
            {
                _trinityGlowTimer = 0;
                _trinityGlowOpacity = 1.0;
            }

            if (_trinityGlowOpacity > 0)
            {
                _trinityGlowOpacity -= 0.018;
                if (_trinityGlowOpacity < 0) _trinityGlowOpacity = 0;

                double flickerMult = 1.0;
                // Flicker is limited to the start of each fade, while the glow is above 0.85.
                if (_trinityGlowOpacity > 0.85)
                {
                    flickerMult = _uiRandom.NextDouble() < 0.3 ? 0.4 : 1.0;
                }

                var effectiveGlow = _trinityGlowOpacity * flickerMult;
                // At an effective glow of 1 the colour is alpha 255 with channels 255,255,255. At
                // 0 it falls to alpha 40 with channels 180,220,255. Bar opacity follows the same
                // value, from 0.15 to 1.
                byte intensity = (byte)(180 + 75 * effectiveGlow);
                byte turquoiseVal = (byte)(220 + 35 * effectiveGlow);
                var glowColor = Color.FromArgb((byte)(40 + 215 * effectiveGlow), intensity, turquoiseVal, 255);
                var glowBrush = new SolidColorBrush(glowColor);

                // The three trinity bar collections are read directly every tick, so they must not
                // be null while the timer runs. Empty collections are simply skipped.
                foreach (var bar in _trinityBarsLeft)
                {
                    bar.Fill = glowBrush;
                    bar.Opacity = 0.15 + 0.85 * effectiveGlow;
                }
                foreach (var bar in _trinityBarsRight)
                {
                    bar.Fill = glowBrush;
                    bar.Opacity = 0.15 + 0.85 * effectiveGlow;
                }
                foreach (var bar in _trinityBarsBottom)
                {
                    bar.Fill = glowBrush;
                    bar.Opacity = 0.15 + 0.85 * effectiveGlow;
                }
            }
        }

        /// <summary>
        /// The dialog opens only when the view is hosted in a Window. On a true result, the
        /// imported file's fields are loaded if present, and the view model switches to recovery
        /// and manual control-file import either way. Errors are logged instead of thrown, because
        /// an async void method has no caller to receive them.
        /// </summary>
        private async void OnImportUSBRequested()
        {
            try
            {
                var parentWindow = TopLevel.GetTopLevel(this) as Window;
                if (parentWindow != null)
                {
                    var dialog = new MelleVo.UI.Views.Dialogs.ImportFromUSBDialog();
                    var result = await dialog.ShowDialog<bool>(parentWindow);
                    if (result && _viewModel != null)
                    {
                        if (dialog.ImportedWallet is { } file)
                            _viewModel.LoadControlFile(file.WalletName, file.Address, file.PrivateKeyHex, file.SeedPhrase);
                        _viewModel.IsRecovery = true;
                        _viewModel.CurrentMode = MelleVo.Core.ViewModels.SetupMode.ImportControlFileManual;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[USB IMPORT] Error opening dialog: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════
        // COPY MNEMONIC / KYBER KEY HANDLERS
        // ═══════════════════════════════════════════

        private async void OnCopyMnemonicRequested(string mnemonic)
        {
            // Nothing is copied when there is no top level, no clipboard or an empty mnemonic. Any
            // exception is discarded silently.
            try
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null && !string.IsNullOrEmpty(mnemonic))
                {
                    await ClipboardGuard.SetAndGuardAsync(clipboard, mnemonic);
                }
            }
            catch { }
        }

        private async void OnCopyKyberKeyRequested(string kyberKey)
        {
            try
            {
                // Follows the same path as the mnemonic copy, but logs failures.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null && !string.IsNullOrEmpty(kyberKey))
                {
                    await ClipboardGuard.SetAndGuardAsync(clipboard, kyberKey);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{DateTime.Now}] ❌ Failed to copy Kyber key: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════
        // SEED PHRASE & KYBER KEY HANDLERS
        // ═══════════════════════════════════════════

        private void OnMnemonicGenerated(string[] words, string kyberKeyHex)
        {
            // The work is posted to the UI thread so the controls are only touched there. As a
            // result, this method returns before the words appear.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    Console.WriteLine($"[{DateTime.Now}] OnMnemonicGenerated event received! Words count: {words?.Length ?? 0}");

                    // Fewer than twenty-five words are rejected before any control changes. Words
                    // past the twenty-fifth are not shown but still go into the joined mnemonic
                    // and the QR code.
                    if (words == null || words.Length < 25)
                    {
                        Console.WriteLine($"[{DateTime.Now}] ERROR: words is null or less than 25");
                        return;
                    }

                    // The joined phrase is kept in a field so later handlers and the QR code use
                    // the same single-spaced string.
                    _currentMnemonic = string.Join(" ", words);

                    // Set each word's text directly on the TextBlock controls
                    WordText1.Text = words[0];
                    WordText2.Text = words[1];
                    WordText3.Text = words[2];
                    WordText4.Text = words[3];
                    WordText5.Text = words[4];
                    WordText6.Text = words[5];
                    WordText7.Text = words[6];
                    WordText8.Text = words[7];
                    WordText9.Text = words[8];
                    WordText10.Text = words[9];
                    WordText11.Text = words[10];
                    WordText12.Text = words[11];
                    WordText13.Text = words[12];
                    WordText14.Text = words[13];
                    WordText15.Text = words[14];
                    WordText16.Text = words[15];
                    WordText17.Text = words[16];
                    WordText18.Text = words[17];
                    WordText19.Text = words[18];
                    WordText20.Text = words[19];
                    WordText21.Text = words[20];
                    WordText22.Text = words[21];
                    WordText23.Text = words[22];
                    WordText24.Text = words[23];
                    WordText25.Text = words[24];

                    // Generate QR code for the seed phrase
                    GenerateSeedQRCode(_currentMnemonic);

                    // Handle Kyber key
                    if (!string.IsNullOrEmpty(kyberKeyHex))
                    {
                        // The Kyber panel is shown only for a non-empty key. Otherwise its earlier
                        // text and visibility stay as they were.
                        KyberKeyTextBox.Text = kyberKeyHex;
                        KyberKeyTextBox.Foreground = new SolidColorBrush(Color.FromRgb(0, 212, 255));
                        KyberKeyBorder.IsVisible = true;
                        Console.WriteLine($"[{DateTime.Now}] Kyber768 key set");
                    }

                    Console.WriteLine($"[{DateTime.Now}] All 25 words set on TextBlocks");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[{DateTime.Now}] ERROR in OnMnemonicGenerated: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Errors are caught and logged, so a failed encode leaves the previous QR image and bytes
        /// in place.
        /// </summary>
        private void GenerateSeedQRCode(string mnemonic)
        {
            try
            {
                // Guard: Don't generate QR if mnemonic is empty
                if (string.IsNullOrEmpty(mnemonic))
                {
                    Console.WriteLine($"[{DateTime.Now}] QR code generation skipped — no mnemonic available");
                    return;
                }

                // Generate QR code matrix using QRCoder
                using (var gen = new QRCodeGenerator())
                using (var data = gen.CreateQrCode(mnemonic, QRCodeGenerator.ECCLevel.M))
                using (var pngGen = new PngByteQRCode(data))
                {
                    // QRCoder encodes at error-correction level M with 10 pixels per module and
                    // draws the quiet zone. The two byte arrays give the dark and light colours.
                    // The PNG bytes are kept in a field and then decoded into an Avalonia Bitmap
                    // for the image control.
                    _seedQrCodeBytes = pngGen.GetGraphic(10, new byte[] { 0, 255, 255 }, new byte[] { 10, 10, 10 }, true);

                    using (var ms = new MemoryStream(_seedQrCodeBytes))
                    {
                        var bitmap = new Bitmap(ms);
                        SeedQRCodeImage.Source = bitmap;
                        Console.WriteLine($"[{DateTime.Now}] Recovery words QR code generated successfully");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{DateTime.Now}] ERROR generating QR code: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════
        // TOS LINK + GLOW
        // ═══════════════════════════════════════════

        private async void TosLink_Click(object? sender, PointerPressedEventArgs e)
        {
            try
            {
                var topLevel = TopLevel.GetTopLevel(this);
                // On a top level that is not a Window, such as a mobile shell, the terms are shown
                // as an overlay instead of a window. Accepting sets TosAccepted and closing just
                // dismisses the overlay.
                if (topLevel is not Window && Views.Mobile.MobileShellView.IsAvailable)
                {
                    var tosView = new MelleVo.UI.Views.Dialogs.TosDialog();
                    tosView.OnAccepted += () =>
                    {
                        if (_viewModel != null) _viewModel.TosAccepted = true;
                        Views.Mobile.MobileShellView.CloseOverlay();
                    };
                    tosView.OnClosed += () => Views.Mobile.MobileShellView.CloseOverlay();
                    Views.Mobile.MobileShellView.ShowOverlay(tosView);
                    return;
                }
                var parentWindow = topLevel as Window;
                if (parentWindow != null)
                {
                    // On desktop the terms appear in a fixed-size, borderless, transparent modal
                    // window centred on its owner. Both the accept and close events close that
                    // window.
                    var tosWindow = new Window
                    {
                        Width = 770,
                        Height = 580,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        CanResize = false,
                        SystemDecorations = SystemDecorations.None,
                        Background = Brushes.Transparent,
                        TransparencyLevelHint = new WindowTransparencyLevel[] { WindowTransparencyLevel.Transparent }
                    };
                    var tosView = new MelleVo.UI.Views.Dialogs.TosDialog();
                    tosView.OnAccepted += () => { if (_viewModel != null) _viewModel.TosAccepted = true; tosWindow.Close(); };
                    tosView.OnClosed += () => tosWindow.Close();
                    tosWindow.Content = tosView;
                    await tosWindow.ShowDialog(parentWindow);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[TOS] Error showing dialog: " + ex.Message);
            }
        }

        /// <summary>
        /// The method returns silently if the glow border is absent. Otherwise accepted terms get a
        /// two-layer shadow and anything else gets a zero-size transparent one.
        /// </summary>
        private void UpdateCreateWalletGlow(bool tosAccepted)
        {
            if (CreateWalletGlowBorder == null) return;

            if (tosAccepted)
            {
                // Apply turquoise/cyan glow - subtle but visible
                CreateWalletGlowBorder.BoxShadow = BoxShadows.Parse("0 0 20 0 #5500D4FF, 0 0 40 0 #2A8B5CF6");
            }
            else
            {
                CreateWalletGlowBorder.BoxShadow = BoxShadows.Parse("0 0 0 0 Transparent");
            }
        }

        // Safety net: the intro entrance animation can leave the welcome
        // buttons stuck at Opacity=0. Shortly after the view shows, this
        // snaps them back to their visible state.
        private void ArmWelcomeVisibilityWatchdog()
        {
            // The delay runs inside the posted callback, so the snap happens about 1.6 seconds
            // after the UI thread picks it up. Failures go to LogService rather than being raised.
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await Task.Delay(1600);
                    SnapWelcomeButtonsVisible();
                }
                catch (Exception ex)
                {
                    MelleVo.Core.Services.LogService.Instance.LogError("SETUP",
                        "Welcome visibility watchdog failed", ex);
                }
            });
        }

        private void SnapWelcomeButtonsVisible()
        {
            // Only buttons still below full opacity or still offset are changed, so running this
            // after a finished entrance has no effect.
            foreach (var btn in new[] { WelcomeBtn1, WelcomeBtn2, WelcomeBtn3, WelcomeBtn4 })
            {
                if (btn == null) continue;
                if (btn.Opacity < 0.99)
                    btn.Opacity = 1.0;
                var t = btn.RenderTransform as TranslateTransform;
                if (t != null && t.Y != 0)
                    t.Y = 0;
            }
        }

        /// <summary>
        /// The logo pulse starts on every call, since StartLogoPulse ignores repeats. The entrance
        /// plays only once per view instance because of the flag.
        /// </summary>
        private async void StartWelcomeAnimations()
        {
            StartLogoPulse();

            if (_welcomeEntrancePlayed) return;
            _welcomeEntrancePlayed = true;

            var buttons = new[] { WelcomeBtn1, WelcomeBtn2, WelcomeBtn3, WelcomeBtn4 };
            // The button animations are started without being awaited, so they overlap. After the
            // 100 ms pause, button 4 starts at about 900 ms and runs for 350 ms plus the time its
            // frame delays add.
            int[] delays = { 200, 450, 650, 800 };
            int[] durations = { 400, 350, 350, 350 };

            // Set initial offset
            foreach (var btn in buttons)
            {
                if (btn != null)
                {
                    btn.Opacity = 0;
                    if (btn.RenderTransform is TranslateTransform tt) tt.Y = 20;
                }
            }

            // Small initial delay
            await Task.Delay(100);

            // Animate each button entrance with staggered delays
            for (int i = 0; i < buttons.Length; i++)
            {
                var btn = buttons[i];
                if (btn != null)
                {
                    int delay = delays[i];
                    int duration = durations[i];
                    AnimateButtonEntrance(btn, delay, duration);
                }
            }
        }
        private async Task AnimateButtonEntrance(Border border, int delayMs, int durationMs)
        {
            await Task.Delay(delayMs);

            // Integer division sets the frame count: 400 ms gives 25 steps and 350 ms gives 21.
            // The loop runs steps+1 frames so that t reaches exactly 1.
            int steps = durationMs / 16; // ~60fps

            for (int step = 0; step <= steps; step++)
            {
                // With ease-out cubic motion, t=0.5 gives eased 0.875, so opacity is 0.875 and the
                // offset is 20*0.125 = 2.5.
                double t = (double)step / steps;
                // Ease-out cubic interpolation
                double eased = 1 - Math.Pow(1 - t, 3);

                border.Opacity = eased;

                var translate = border.RenderTransform as TranslateTransform;
                if (translate != null)
                    translate.Y = 20 * (1 - eased);

                await Task.Delay(16);
            }

            // Ensure final state
            border.Opacity = 1;
            var finalTranslate = border.RenderTransform as TranslateTransform;
            if (finalTranslate != null)
                finalTranslate.Y = 0;
        }

        /// <summary>
        /// Repeat calls are ignored while a timer exists. The timer ticks every 50 ms.
        /// </summary>
        private void StartLogoPulse()
        {
            if (_logoPulseTimer != null) return;
            _logoPulseTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _logoPulseTimer.Tick += LogoPulse_Tick;
            _logoPulseTimer.Start();
        }

        /// <summary>
        /// Clearing the field lets a later StartLogoPulse create and subscribe a fresh timer.
        /// </summary>
        private void StopLogoPulse()
        {
            _logoPulseTimer?.Stop();
            _logoPulseTimer = null;
        }

        private void LogoPulse_Tick(object? sender, EventArgs e)
        {
            if (WelcomeLogoBorder == null) return;

            // The phase wraps by 2π so it stays within one cycle while the sine output is
            // unchanged.
            _logoPulsePhase += 0.0015707963267948969;
            if (_logoPulsePhase > Math.PI * 2) _logoPulsePhase -= Math.PI * 2;

            // Pulse the scale transform between 1.0 and 1.06
            double pulseAmount = Math.Sin(_logoPulsePhase);
            double scale = 1.0 + 0.06 * (0.5 + 0.5 * pulseAmount); // Range: 1.0 → 1.06
            if (WelcomeLogoBorder.RenderTransform is ScaleTransform scaleTransform)
            {
                scaleTransform.ScaleX = scale;
                scaleTransform.ScaleY = scale;
            }

            // Pulse glow brightness
            int alpha = (int)(51 + 17 * (0.5 + 0.5 * pulseAmount)); // 0.20 → 0.27
            int alpha2 = (int)(26 + 16 * (0.5 + 0.5 * pulseAmount)); // 0.10 → 0.16
            // Each alpha is formatted as two hex digits in front of the shadow colour. With
            // pulseAmount 0, alpha is 59 (3B) and alpha2 is 34 (22).
            WelcomeLogoBorder.BoxShadow = BoxShadows.Parse($"0 0 24 6 #{alpha:X2}00D4FF, 0 0 50 10 #{alpha2:X2}8B5CF6");
        }
    }
}
