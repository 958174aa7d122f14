/*
 * Restyles the vault page under one of three color schemes and switches the page between its vault
 * scroll view and a roundtable chat panel. Each Apply method writes the same set of properties:
 * the page background, a white title, and the background, border brush and border thickness of the
 * three balance cards and three section borders. Because every scheme writes the full set,
 * whichever ran last fully decides the look, and no state is kept between calls.
 * ThroneRoomButton_Click hides the scroll viewer, shows the chat and hooks BackToVaultRequested to
 * OnBackToVault, which flips the visibility back.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Linq;

namespace MelleVo.UI.Views
{
    public partial class StakeVaultView : UserControl
    {
        /// <summary>
        /// Cards get a background slightly lighter than the page and 2-pixel borders. The total
        /// card and the three section borders share brandPrimary, while the locked and unlocked
        /// cards get their own fixed border colors so the three balance cards stay distinct.
        /// </summary>
        private void ApplyQuantumBlueTheme()
        {
            // Color.Parse throws a FormatException on a malformed string, so editing these
            // literals can make the whole method fail before any property is set.
            var brandPrimary = Color.Parse("#00D4FF");    // Bright Cyan
            var bgMain = Color.Parse("#0A1520");          // Dark Navy
            var bgCard = Color.Parse("#0F1A25");          // Lighter Navy

            // Every call allocates new brushes rather than reusing earlier ones.
            this.Background = new SolidColorBrush(bgMain);

            // Each panel is null-checked on its own, so a missing control is skipped and keeps
            // whatever styling it had, while the rest are still restyled.
            if (_pageTitle != null)
                _pageTitle.Foreground = new SolidColorBrush(Colors.White);

            if (_totalIxlazaCard != null)
            {
                _totalIxlazaCard.Background = new SolidColorBrush(bgCard);
                _totalIxlazaCard.BorderBrush = new SolidColorBrush(brandPrimary);
                _totalIxlazaCard.BorderThickness = new Avalonia.Thickness(2);
            }

            if (_lockedIxlazaCard != null)
            {
                _lockedIxlazaCard.Background = new SolidColorBrush(bgCard);
                _lockedIxlazaCard.BorderBrush = new SolidColorBrush(Color.Parse("#00FF88"));
                _lockedIxlazaCard.BorderThickness = new Avalonia.Thickness(2);
            }

            if (_unlockedIxlazaCard != null)
            {
                _unlockedIxlazaCard.Background = new SolidColorBrush(bgCard);
                _unlockedIxlazaCard.BorderBrush = new SolidColorBrush(Color.Parse("#FFC850"));
                _unlockedIxlazaCard.BorderThickness = new Avalonia.Thickness(2);
            }

            if (_stakingControlsBorder != null)
            {
                _stakingControlsBorder.Background = new SolidColorBrush(bgCard);
                _stakingControlsBorder.BorderBrush = new SolidColorBrush(brandPrimary);
                _stakingControlsBorder.BorderThickness = new Avalonia.Thickness(2);
            }

            if (_activeLocksBorder != null)
            {
                _activeLocksBorder.Background = new SolidColorBrush(bgCard);
                _activeLocksBorder.BorderBrush = new SolidColorBrush(brandPrimary);
                _activeLocksBorder.BorderThickness = new Avalonia.Thickness(2);
            }

            if (_vaultStatsBorder != null)
            {
                _vaultStatsBorder.Background = new SolidColorBrush(bgCard);
                _vaultStatsBorder.BorderBrush = new SolidColorBrush(brandPrimary);
                _vaultStatsBorder.BorderThickness = new Avalonia.Thickness(2);
            }
        }

        /// <summary>
        /// Same structure as ApplyQuantumBlueTheme, with only the color values different. A panel
        /// added to one theme must be added to all three, or switching themes leaves that panel
        /// styled by whichever theme ran before.
        /// </summary>
        private void ApplyCrimsonDominionTheme()
        {
            var brandPrimary = Color.Parse("#FF3366");    // Neon Rose
            var bgMain = Color.Parse("#1A0A0F");          // Dark Burgundy
            var bgCard = Color.Parse("#1F0F15");          // Lighter Burgundy

            this.Background = new SolidColorBrush(bgMain);

            if (_pageTitle != null)
                _pageTitle.Foreground = new SolidColorBrush(Colors.White);

            if (_totalIxlazaCard != null)
            {
                _totalIxlazaCard.Background = new SolidColorBrush(bgCard);
                _totalIxlazaCard.BorderBrush = new SolidColorBrush(brandPrimary);
                _totalIxlazaCard.BorderThickness = new Avalonia.Thickness(2);
            }

            if (_lockedIxlazaCard != null)
            {
                _lockedIxlazaCard.Background = new SolidColorBrush(bgCard);
                _lockedIxlazaCard.BorderBrush = new SolidColorBrush(Color.Parse("#FF6688"));
                _lockedIxlazaCard.BorderThickness = new Avalonia.Thickness(2);
            }

            if (_unlockedIxlazaCard != null)
            {
                _unlockedIxlazaCard.Background = new SolidColorBrush(bgCard);
                _unlockedIxlazaCard.BorderBrush = new SolidColorBrush(Color.Parse("#FFAA44"));
                _unlockedIxlazaCard.BorderThickness = new Avalonia.Thickness(2);
            }

            if (_stakingControlsBorder != null)
            {
                _stakingControlsBorder.Background = new SolidColorBrush(bgCard);
                _stakingControlsBorder.BorderBrush = new SolidColorBrush(brandPrimary);
                _stakingControlsBorder.BorderThickness = new Avalonia.Thickness(2);
            }

            if (_activeLocksBorder != null)
            {
                _activeLocksBorder.Background = new SolidColorBrush(bgCard);
                _activeLocksBorder.BorderBrush = new SolidColorBrush(brandPrimary);
                _activeLocksBorder.BorderThickness = new Avalonia.Thickness(2);
            }

            if (_vaultStatsBorder != null)
            {
                _vaultStatsBorder.Background = new SolidColorBrush(bgCard);
                _vaultStatsBorder.BorderBrush = new SolidColorBrush(brandPrimary);
                _vaultStatsBorder.BorderThickness = new Avalonia.Thickness(2);
            }
        }

        /// <summary>
        /// Borders drop to 1 pixel and the three section borders take a neutral color. The three
        /// balance cards keep the same border colors as the quantum blue theme.
        /// </summary>
        private void ApplyDefaultTheme()
        {
            var borderColor = Color.Parse("#333333");
            var cardBg = Color.Parse("#1A1A1A");
            var innerBg = Color.Parse("#0D0D0D");

            // innerBg is the darkest of the three values and sits behind the whole page, with
            // cardBg on the panels above it.
            this.Background = new SolidColorBrush(innerBg);

            if (_pageTitle != null)
                _pageTitle.Foreground = new SolidColorBrush(Colors.White);

            if (_totalIxlazaCard != null)
            {
                _totalIxlazaCard.Background = new SolidColorBrush(cardBg);
                _totalIxlazaCard.BorderBrush = new SolidColorBrush(Color.Parse("#00D4FF"));
                _totalIxlazaCard.BorderThickness = new Avalonia.Thickness(1);
            }

            if (_lockedIxlazaCard != null)
            {
                _lockedIxlazaCard.Background = new SolidColorBrush(cardBg);
                _lockedIxlazaCard.BorderBrush = new SolidColorBrush(Color.Parse("#00FF88"));
                _lockedIxlazaCard.BorderThickness = new Avalonia.Thickness(1);
            }

            if (_unlockedIxlazaCard != null)
            {
                _unlockedIxlazaCard.Background = new SolidColorBrush(cardBg);
                _unlockedIxlazaCard.BorderBrush = new SolidColorBrush(Color.Parse("#FFC850"));
                _unlockedIxlazaCard.BorderThickness = new Avalonia.Thickness(1);
            }

            if (_stakingControlsBorder != null)
            {
                _stakingControlsBorder.Background = new SolidColorBrush(cardBg);
                _stakingControlsBorder.BorderBrush = new SolidColorBrush(borderColor);
                _stakingControlsBorder.BorderThickness = new Avalonia.Thickness(1);
            }

            if (_activeLocksBorder != null)
            {
                _activeLocksBorder.Background = new SolidColorBrush(cardBg);
                _activeLocksBorder.BorderBrush = new SolidColorBrush(borderColor);
                _activeLocksBorder.BorderThickness = new Avalonia.Thickness(1);
            }

            if (_vaultStatsBorder != null)
            {
                _vaultStatsBorder.Background = new SolidColorBrush(cardBg);
                _vaultStatsBorder.BorderBrush = new SolidColorBrush(borderColor);
                _vaultStatsBorder.BorderThickness = new Avalonia.Thickness(1);
            }
        }

        /// <summary>
        /// Swaps the vault content for the chat inside this same view instead of navigating away.
        /// </summary>
        private void ThroneRoomButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // FindControl looks controls up by name and returns null if the name is not found.
                // In that case neither control changes visibility and no handler is attached.
                var vaultScrollViewer = this.FindControl<ScrollViewer>("VaultScrollViewer");
                var roundtableChat = this.FindControl<RoundtableChatView>("RoundtableChat");
                
                if (vaultScrollViewer != null && roundtableChat != null)
                {
                    // Visibility changes only when both controls exist, so a missing chat panel
                    // can't leave the vault hidden with nothing shown in its place.
                    vaultScrollViewer.IsVisible = false;
                    roundtableChat.IsVisible = true;
                    // Subscribe to BackToVault event
                    roundtableChat.BackToVaultRequested -= OnBackToVault; // Prevent duplicate subscriptions
                    // After the unsubscribe above, repeated clicks still leave exactly one handler
                    // attached, so each back request runs OnBackToVault once.
                    roundtableChat.BackToVaultRequested += OnBackToVault;
                }
                
                // This is logged even when a control was missing and nothing was swapped.
                Console.WriteLine("[VAULT] Seraphim Roundtable opened");
            }
            catch (Exception ex)
            {
                // Any exception is only written to the console, and the view stays in whatever
                // visibility state it had reached.
                Console.WriteLine($"[VAULT] Failed to open Roundtable: {ex.Message}");
            }
        }

        /// <summary>
        /// Reverses ThroneRoomButton_Click, but unlike it, each control is checked and toggled on
        /// its own, so whichever one is found is still updated. The handler stays subscribed after
        /// it runs.
        /// </summary>
        private void OnBackToVault(object? sender, EventArgs e)
        {
            var vaultScrollViewer = this.FindControl<ScrollViewer>("VaultScrollViewer");
            var roundtableChat = this.FindControl<RoundtableChatView>("RoundtableChat");
            
            if (vaultScrollViewer != null)
                vaultScrollViewer.IsVisible = true;
            if (roundtableChat != null)
                roundtableChat.IsVisible = false;
                
            // There is no try/catch here, unlike the click handler, so an exception from the
            // lookups reaches the event's raiser.
            Console.WriteLine("[VAULT] Returned from Roundtable");
        }
    }
}
