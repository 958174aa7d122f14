/*
 * Shows a consent dialog with localized title, agreement text and button labels beside a fixed
 * English explanation, and reports the user's choice once through the Decided event. Agree reports
 * true, while Cancel and Escape report false. A one-shot flag makes any later click or key press
 * do nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MelleVo.Core.Services;
using System;

namespace MelleVo.UI.Views.Dialogs;

public partial class HydraConsentDialog : UserControl
{
    /// <summary>
    /// Raised at most once per dialog instance; the argument is true only when Agree was clicked.
    /// </summary>
    public event EventHandler<bool>? Decided;
    private bool _decided;

    public HydraConsentDialog()
    {
        InitializeComponent();
        var lang = LanguageService.Instance;
        TitleText.Text = lang.Get("hydra_consent_title");
        BodyText.Text =
            "Starting mining runs two workloads together.\n\n" +
            "• Argon2d proof-of-work mining uses your CPU and about 2 GiB of memory per hash.\n" +
            "• Hydra downloads signed platform files and model assets, then uses assigned CPU/GPU resources to draft candidate tokens. Drafts travel through the MelleVo daemon to the authoritative workstation verifier.\n" +
            "• This supports the post-quantum MelleVo network and tests whether volunteer compute can reduce the drafting work that would otherwise stay in centralized AI data centers.\n" +
            "• Mining starts only after Hydra is healthy. Stopping, declining, or losing Hydra stops both workloads.\n" +
            "• Downloads may be several GB and electricity use may increase. Mining rewards still come only from winning blocks.\n\n" +
            "Canceling saves no consent, downloads nothing, and starts neither workload.";
        AgreementText.Text = lang.Get("hydra_consent_agreement");
        AgreeButton.Content = lang.Get("hydra_consent_agree");
        CancelButton.Content = lang.Get("hydra_consent_cancel");
        AgreeButton.Click += (_, _) => Complete(true);
        CancelButton.Click += (_, _) => Complete(false);
        // Tunnel routing lets the dialog see Escape before the focused child control handles it.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Initial focus on Cancel means activating the focused button from the keyboard declines
        // rather than agrees.
        AttachedToVisualTree += (_, _) => CancelButton.Focus();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Marking the event handled stops Escape from routing on to child controls.
        e.Handled = true;
        Complete(false);
    }

    private void Complete(bool accepted)
    {
        // Once a choice is recorded, later Agree or Cancel clicks and repeated Escape presses are
        // ignored.
        if (_decided) return;
        _decided = true;
        Decided?.Invoke(this, accepted);
    }
}
