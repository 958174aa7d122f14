/*
 * Avalonia user control whose constructor loads its XAML layout, then binds it to a new
 * WalletSetupViewModel.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Markup;

namespace MelleVo.UI.Views;

public partial class GenerateSeedView : UserControl
{
    public GenerateSeedView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, so the XAML-built controls exist; each view instance
        // gets its own view model.
        this.DataContext = new WalletSetupViewModel();
    }
}
