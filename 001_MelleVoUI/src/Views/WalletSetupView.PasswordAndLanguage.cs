using MelleVo.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace MelleVo.UI.Views;

public partial class WalletSetupView : UserControl
{
  /// <summary>
  /// Password-reveal eye toggle: flips a field between masked and plain text and swaps
  /// the open/closed eye artwork and the tooltip to match state.
  /// </summary>
  private void TogglePasswordReveal(TextBox box, Avalonia.Controls.Canvas eyeOpen, Avalonia.Controls.Canvas eyeClosed, Button btn)
  {
    try
    {
      if (box == null) return;
      // A PasswordChar of '\0' means the text is shown in plain form, so this reads whether the
      // field is currently revealed.
      bool revealed = box.PasswordChar == '\0';
      box.PasswordChar = revealed ? '●' : '\0';

      bool nowHidden = !revealed;
      if (eyeOpen != null) eyeOpen.IsVisible = !nowHidden;
      if (eyeClosed != null) eyeClosed.IsVisible = nowHidden;
      if (btn != null)
        Avalonia.Controls.ToolTip.SetTip(btn, LanguageService.Instance.Get(nowHidden ? "pw_hide" : "pw_show"));

      // Keep typing uninterrupted — put focus back in the box after the toggle.
      box.Focus();
      // Focus can move the caret, so it is put back at the end of the text, or at 0 when the text
      // is null.
      box.CaretIndex = box.Text?.Length ?? 0;
    }
    catch (Exception ex)
    {
      System.Console.WriteLine($"[PW] reveal toggle failed: {ex.Message}");
    }
  }

  /// <summary>
  /// Caps Lock detection (#140 item 5). We can't read the real lock state cross-platform,
  /// but we can infer it reliably from each typed letter vs. the live Shift key:
  ///   Shift + 'A' =>  Shift is down, and an upper letter was produced => CapsLock OFF
  ///   'a'           =>  Shift is up,   and a lower letter was produced => CapsLock OFF
  ///   Shift + 'a' =>  Shift is down, and a LOWER letter was produced => CapsLock ON
  ///   'A'           =>  Shift is up,   and an UPPER letter was produced => CapsLock ON
  /// TextInput fires after KeyDown, so _lastShift reflects the state at typing time.
  /// </summary>
  private void PasswordTextInput(object sender, Avalonia.Input.TextInputEventArgs e)
  {
    try
    {
      var txt = e.Text;
      // Multi-character input such as pasted text or IME commits carries no single Shift/case
      // pair, so it is ignored.
      if (string.IsNullOrEmpty(txt) || txt.Length != 1) return;
      char c = txt[0];
      if (!char.IsLetter(c)) return; // only letters carry case info

      bool shift = _lastShift;
      // Caps Lock is on exactly when the letter's case disagrees with Shift: an upper letter
      // without Shift, or a lower letter with Shift, gives true.
      bool guess = char.IsUpper(c) ? !shift : shift;
      // Only a change of the inferred state refreshes the hint, so repeated letters in the same
      // state do no UI work.
      if (guess != _capsOn)
      {
        _capsOn = guess;
        UpdateCapsLockHint();
      }
    }
    catch { }
  }

  /// <summary>Track the live Shift state from key events.</summary>
  private void TrackShift(object sender, Avalonia.Input.KeyEventArgs e)
  {
    // This runs on key events, so by the time TextInput fires the flag holds the Shift state of
    // the keystroke that produced the letter.
    _lastShift = e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift);
  }

  /// <summary>Show the hint only when Caps Lock is on AND a password field is focused.</summary>
  private void UpdateCapsLockHint()
  {
    try
    {
      if (CapsLockHint == null) return;
      // The hint stays hidden while neither password box has focus, even when Caps Lock is
      // inferred on.
      bool focused = (PasswordBox?.IsFocused ?? false) || (ConfirmPasswordBox?.IsFocused ?? false);
      CapsLockHint.IsVisible = _capsOn && focused;
    }
    catch { }
  }

  // ---- Phase 2.1 #187 live password feedback (client-side, the password never leaves the device) ----

  /// <summary>
  /// Heuristic 0-4 strength meter. Rewards length and character-class variety.
  /// Deliberately simple + dependency-free; this is UX guidance, not a security gate.
  /// </summary>
  private static int ScorePassword(string pw)
  {
    if (string.IsNullOrEmpty(pw)) return 0;
    int classes = 0;
    bool lower = false, upper = false, digit = false, sym = false;
    foreach (char ch in pw)
    {
      if (char.IsLower(ch)) lower = true;
      else if (char.IsUpper(ch)) upper = true;
      else if (char.IsDigit(ch)) digit = true;
      else sym = true;
    }
    if (lower) classes++;
    if (upper) classes++;
    if (digit) classes++;
    if (sym) classes++;

    int score = 0;
    if (pw.Length >= 8) score++;
    if (pw.Length >= 12) score++;
    if (pw.Length >= 16) score++;
    // Worked scores: a 12-character lowercase password scores 2, and a 16-character one with
    // upper, lower and digit scores 4.
    if (classes >= 3) score++;
    // Anything shorter than 8 characters scores zero.
    if (pw.Length < 8) score = 0;
    // The four checks add at most 4, so this clamp only guards later changes to the scoring.
    return Math.Min(score, 4);
  }

  /// <summary>Paint the 4-segment bar, the strength label, and the match indicator.</summary>
  private void UpdatePasswordFeedback()
  {
    try
    {
      var lang = LanguageService.Instance;
      string pw = PasswordBox?.Text ?? "";
      int score = ScorePassword(pw);

      // Red → amber → cyan → violet as it gets stronger; only the first `score` segments are lit.
      var lit = new[] { "#FF5C7A", "#E0A34A", "#00D4FF", "#8B5CF6" };
      var segs = new[] { PwSeg0, PwSeg1, PwSeg2, PwSeg3 };
      for (int i = 0; i < segs.Length; i++)
      {
        if (segs[i] == null) continue;
        // Every lit segment takes the colour of the highest score. For example, a score of 2
        // paints segments 0 and 1 amber.
        bool on = i < score;
        segs[i].Background = new Avalonia.Media.SolidColorBrush(
          Avalonia.Media.Color.Parse(on ? lit[Math.Max(0, score - 1)] : "#1E2733"), 1.0);
      }

      if (PwStrengthText != null)
      {
        // Score 0 and score 1 share the weak label; only an empty password clears the label.
        string key = score <= 1 ? "pw_strength_weak" : score == 2 ? "pw_strength_fair"
                   : score == 3 ? "pw_strength_good" : "pw_strength_strong";
        PwStrengthText.Text = string.IsNullOrEmpty(pw) ? "" : lang.Get(key);
        PwStrengthText.Foreground = new Avalonia.Media.SolidColorBrush(
          Avalonia.Media.Color.Parse(score == 0 ? "#6B7A8D" : lit[Math.Max(0, score - 1)]), 1.0);
      }

      if (PwMatchText != null)
      {
        string confirm = ConfirmPasswordBox?.Text ?? "";
        // An empty confirm box shows no match text instead of a mismatch, so the hint does not
        // appear before the user starts typing the second password.
        if (string.IsNullOrEmpty(confirm))
        {
          PwMatchText.Text = "";
        }
        else
        {
          // Ordinal comparison, so a difference in case or culture-equivalent characters still
          // counts as a mismatch.
          bool match = string.Equals(pw, confirm, StringComparison.Ordinal);
          PwMatchText.Text = (match ? "✓  " : "✗  ") + lang.Get(match ? "pw_match_yes" : "pw_match_no");
          PwMatchText.Foreground = new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.Parse(match ? "#2EE59D" : "#FF5C7A"), 1.0);
        }
      }
    }
    catch (Exception ex)
    {
      System.Console.WriteLine("[PW] feedback failed: " + ex.Message);
    }
  }

  /// <summary>
  /// Populates the LanguageSelector ComboBox with the supported languages and selects
  /// the current one. The selection handler is detached while the items are rebuilt.
  /// </summary>
  private void PopulateLanguageSelector()
  {
    // Re-entry guard: changing the items or the SelectedIndex must not start a second rebuild.
    if (_langSyncing) return;
    try
    {
      _langSyncing = true;
      // The finally block still resets the flag when this returns early.
      if (LanguageSelector == null) return;
      string currentLang = LanguageService.Instance.CurrentLanguage;
      // The handler is detached so that clearing the items and setting SelectedIndex do not call
      // SetLanguage with a transient selection.
      LanguageSelector.SelectionChanged -= LanguageSelector_Changed;
      LanguageSelector.Items.Clear();

      // If the current language is not in the catalog, the first entry stays selected.
      int selectedIndex = 0;
      int i = 0;
      foreach (var (code, name, flag) in LanguageService.Catalog)
      {
        LanguageSelector.Items.Add(new Avalonia.Controls.ComboBoxItem
        {
          Content = flag + "  " + name,
          Tag = code
        });
        if (string.Equals(code, currentLang, System.StringComparison.OrdinalIgnoreCase)) selectedIndex = i;
        i++;
      }
      LanguageSelector.SelectedIndex = selectedIndex;
      LanguageSelector.SelectionChanged += LanguageSelector_Changed;
    }
    catch (Exception ex)
    {
      System.Console.WriteLine($"[LANG] PopulateLanguageSelector failed: {ex.Message}");
    }
    finally { _langSyncing = false; }
  }

  /// <summary>Selects the ComboBox item whose Tag matches <paramref name="code"/>. No-op if absent.</summary>
  private void SyncSelectorTo(string code)
  {
    if (LanguageSelector == null) return;
    try
    {
      // The flag makes LanguageSelector_Changed ignore the SelectedIndex change, so an external
      // language change is not fed back into SetLanguage.
      _langSyncing = true;
      for (int i = 0; i < LanguageSelector.Items.Count; i++)
      {
        if (LanguageSelector.Items[i] is Avalonia.Controls.ComboBoxItem cbi
            && string.Equals(cbi.Tag?.ToString(), code, System.StringComparison.OrdinalIgnoreCase))
        {
          // The index is set only when it differs, which avoids a SelectionChanged event that has
          // no effect.
          if (LanguageSelector.SelectedIndex != i) LanguageSelector.SelectedIndex = i;
          break;
        }
      }
    }
    catch (Exception ex)
    {
      System.Console.WriteLine($"[LANG] SyncSelectorTo failed: {ex.Message}");
    }
    finally { _langSyncing = false; }
  }

  /// <summary>Reacts to LanguageService.LanguageChanged (from anywhere) by updating UI.</summary>
  private void OnLanguageChangedExternally(string code)
  {
    try
    {
      Action refresh = () =>
      {
        SyncSelectorTo(code);
        UpdateTranslatedText(LanguageService.Instance);
        // The strength and match labels come from language keys, so they are rendered again in the
        // new language.
        UpdatePasswordFeedback();
      };
      // The LanguageChanged event can be raised off the UI thread, so control updates are
      // marshalled onto it. Posting runs them later instead of blocking the caller.
      if (Dispatcher.UIThread.CheckAccess())
        refresh();
      else
        Dispatcher.UIThread.Post(refresh);
    }
    catch (Exception ex)
    {
      System.Console.WriteLine($"[LANG] external language change failed: {ex.Message}");
    }
  }

  private void LanguageSelector_Changed(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
  {
    try
    {
      // Selection changes made by the view itself while it syncs are skipped here.
      if (_langSyncing) return;

      if (sender is Avalonia.Controls.ComboBox cb && cb.SelectedItem is Avalonia.Controls.ComboBoxItem item)
      {
        // An item without a Tag falls back to "en".
        string selectedLang = item.Tag?.ToString() ?? "en";
        System.Console.WriteLine($"[LANG] Language selector changed to: {selectedLang}");
        
        var langService = LanguageService.Instance;
        // The text is refreshed only when the service accepts the language.
        if (langService.SetLanguage(selectedLang))
        {
          // Apply the translated text right away.
          UpdateTranslatedText(langService);
        }
      }
    }
    catch (Exception ex)
    {
      System.Console.WriteLine($"[LANG] Error changing language: {ex.Message}");
    }
  }

  /// <summary>
  /// Updates all UI text elements with translated strings from LanguageService.
  /// Called when the language changes.
  /// </summary>
  private void UpdateTranslatedText(LanguageService langService)
  {
    try
    {
      if (CreateWalletTitle != null) CreateWalletTitle.Text = langService.Get("setup_create_wallet");
      if (WalletNameLabel != null) WalletNameLabel.Text = langService.Get("setup_wallet_name");
      if (PasswordLabel != null) PasswordLabel.Text = langService.Get("setup_set_password");
      if (ConfirmPasswordLabel != null) ConfirmPasswordLabel.Text = langService.Get("setup_confirm_password");
      if (PrivacyModeLabel != null) PrivacyModeLabel.Text = langService.Get("setup_privacy_mode");
      if (PrivacyModeSubtitle != null) PrivacyModeSubtitle.Text = langService.Get("setup_privacy_subtitle");
      if (TosAgreeText != null) TosAgreeText.Text = langService.Get("setup_tos_agree");
      if (TosLinkText != null) TosLinkText.Text = langService.Get("setup_tos_link");
      if (TosSubtitleText != null) TosSubtitleText.Text = langService.Get("setup_tos_subtitle");
      if (CreateWalletButtonText != null) CreateWalletButtonText.Text = langService.Get("setup_create_button");
      if (HintText != null) HintText.Text = langService.Get("setup_hint_accept_tos");
      System.Console.WriteLine($"[LANG] ✅ UI text updated successfully");
    }
    catch (Exception ex)
    {
      System.Console.WriteLine($"[LANG] Error updating UI text: {ex.Message}");
    }
  }

  /// <summary>
  /// Pointer press on the recovery QR code image.
  /// </summary>
  private async void SeedQRCode_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
  {
    // Right-click to save as PNG
    if (e.GetCurrentPoint(SeedQRCodeImage).Properties.IsRightButtonPressed && _seedQrCodeBytes != null)
    {
      await SaveSeedQRCodeAsync();
    }
  }

  /// <summary>
  /// Save recovery QR code as PNG file
  /// </summary>
  private async Task SaveSeedQRCodeAsync()
  {
    try
    {
      // This is checked again because the method can also be reached without the pointer handler's
      // check.
      if (_seedQrCodeBytes == null) return;

      var topLevel = TopLevel.GetTopLevel(this);
      if (topLevel == null) return;

      var storageProvider = topLevel.StorageProvider;
      var options = new Avalonia.Platform.Storage.FilePickerSaveOptions
      {
        Title = "Save Recovery QR Code",
        DefaultExtension = "png",
        SuggestedFileName = $"MelleVo_Recovery_QR_{DateTime.Now:yyyyMMdd_HHmmss}",
        FileTypeChoices = new[]
        {
          new Avalonia.Platform.Storage.FilePickerFileType("PNG Image")
          {
            Patterns = new[] { "*.png" }
          }
        }
      };

      var file = await storageProvider.SaveFilePickerAsync(options);
      if (file != null)
      {
        // The stream is disposed when the method exits, which flushes the PNG bytes to the file.
        await using var stream = await file.OpenWriteAsync();
        await stream.WriteAsync(_seedQrCodeBytes, 0, _seedQrCodeBytes.Length);
        Console.WriteLine($"[{DateTime.Now}] ✅ QR code saved to {file.Path}");
      }
    }
    catch (Exception ex)
    {
      Console.WriteLine($"[{DateTime.Now}] ❌ Failed to save QR code: {ex.Message}");
    }
  }

  /// <summary>
  /// Handles request to view Kyber key in dialog.
  /// </summary>
  private async void OnViewKyberKeyRequested(string kyberKeyHex)
  {
    // The work runs on the UI thread because the caller's thread is not known and the dialogs
    // create controls.
    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
    {
      try
      {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        // Without a desktop Window (mobile shell) the key dialog is shown as an overlay;
        // otherwise it opens in a 700 x 500 dialog window.
        if (topLevel is not Avalonia.Controls.Window && MelleVo.UI.Views.Mobile.MobileShellView.IsAvailable)
        {
          var keyDialog = new Views.Dialogs.KyberKeyDialog(kyberKeyHex);
          keyDialog.OverlayMode = true;
          keyDialog.OnCloseRequested += MelleVo.UI.Views.Mobile.MobileShellView.CloseOverlay;
          var overlayHost = new Avalonia.Controls.ScrollViewer { Content = keyDialog };
          MelleVo.UI.Views.Mobile.MobileShellView.ShowOverlay(overlayHost);
        }
        else
        {
          var keyDialogWindow = new Views.Dialogs.KyberKeyDialog(kyberKeyHex);
          var dialog = new Window
          {
            Width = 700,
            Height = 500,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SystemDecorations = SystemDecorations.BorderOnly,
            ExtendClientAreaToDecorationsHint = true,
            CanResize = false,
            Content = keyDialogWindow
          };

          keyDialogWindow.OnCloseRequested += () =>
          {
            dialog.Close();
          };
          // ShowDialog waits until the window closes; the close callback above is the only exit,
          // since the border-only window has no title bar buttons.
          await dialog.ShowDialog(topLevel as Window);
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[{DateTime.Now}] ❌ Failed to show Kyber key dialog: {ex.Message}");
      }
    });
  }
}
