using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using MelleVo.Core.Models;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Views.Dialogs;

namespace MelleVo.UI.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// There is no HistoryView.axaml: BuildLayout builds the layout it would hold. A double tap on
    /// a row opens its details.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout(new ViewBuilderServices(this), this);
        this.FindControl<ItemsControl>("TransactionList")!.DoubleTapped += (_, e) =>
        {
            if ((e.Source as Control)?.DataContext is TransactionDisplayItem item)
                ShowTransactionDetails(item.Transaction);
        };
    }

    /// <summary>Opens TransactionDetailsDialog on the transaction, over the main window.</summary>
    private void ShowTransactionDetails(Transaction transaction)
    {
        var dialog = new TransactionDetailsDialog();
        dialog.SetTransaction(transaction);
        var window = new Window
        {
            Content = dialog,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            SystemDecorations = SystemDecorations.None,
            Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.CloseRequested += (_, _) => window.Close();
        if (TopLevel.GetTopLevel(this) is Window owner)
            _ = window.ShowDialog(owner);
        else
            window.Show();
    }
}
