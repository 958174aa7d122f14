/*
 * Builds a localized hardware warning that shows detected RAM and VRAM next to fixed recommended
 * figures, and reports the user's choice through Decided: false from the accept button, true from
 * the proceed button.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MelleVo.Core.Services;
namespace MelleVo.UI.Views.Dialogs;

public partial class HardwareWarningDialog : UserControl
{
    public event EventHandler<bool>? Decided;   // true = user chose Proceed Anyway

    /// <summary>
    /// Passing nulls makes both detected values show as "?".
    /// </summary>
    public HardwareWarningDialog() : this(null, null) { }

    public HardwareWarningDialog(double? ramGb, double? vramGb)
    {
        InitializeComponent();
        var lang = LanguageService.Instance;
        TitleText.Text   = lang.Get("hw_warn_title");
        BodyText.Text    = lang.Get("hw_warn_body");
        AcceptButton.Content   = lang.Get("hw_warn_accept");
        ProceedButton.Content  = lang.Get("hw_warn_proceed");

        // With "0.#" in the invariant culture, at most one decimal is kept and a dot is always
        // used, so 7.96 becomes "8" and 15.5 stays "15.5".
        var ramStr  = ramGb.HasValue  ? ramGb.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)  : "?";
        var vramStr = vramGb.HasValue ? vramGb.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "?";
        DetectedText.Text    = string.Format(lang.Get("hw_warn_detected"),    ramStr, vramStr);
        // The 8 and 4 fill the template's first and second slots, the same order as RAM and VRAM
        // in the detected line.
        RecommendedText.Text = string.Format(lang.Get("hw_warn_recommended"), 8.ToString("0", System.Globalization.CultureInfo.InvariantCulture), 4.ToString("0", System.Globalization.CultureInfo.InvariantCulture));

        // The caller listens to Decided.
        AcceptButton.Click  += (_, _) => Decided?.Invoke(this, false);
        // Each click raises Decided again, because nothing here closes the dialog or unhooks the
        // handlers.
        ProceedButton.Click += (_, _) => Decided?.Invoke(this, true);
    }
}
