using Avalonia.Controls;

namespace MelleVo.UI.Views;

public partial class DashboardView : UserControl
{
    private Button? _sendButton;
    private Button? _receiveButton;
    private Button? _vaultButton;
    private Button? _historyButton;

    /// <summary>There is no DashboardView.axaml: PopulateFromXaml builds the layout it would hold.</summary>
    private void InitializeComponent() => PopulateFromXaml(new ViewBuilderServices(this), this);
}
