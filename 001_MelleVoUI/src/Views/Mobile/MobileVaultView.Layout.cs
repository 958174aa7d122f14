using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using MelleVo.Core.ViewModels;

namespace MelleVo.UI.Views.Mobile;

public partial class MobileVaultView : UserControl, IMobileOverlayPage
{
    /// <summary>
    /// The active locks' item template: the vault card XamlClosure builds (it reads no services) and
    /// its unlock button, which opens the page's unlock confirmation for that lock.
    /// </summary>
    public static readonly IDataTemplate StakeCardTemplate = new FuncDataTemplate<StakeCardItem>((_, _) =>
    {
        var unlock = new Button { Content = MelleVo.Core.Services.LanguageService.Instance.Get("unlock"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 0, 0, 10) };
        unlock.Classes.Add("Chip");
        unlock.Bind(Button.CommandProperty, new Binding("DataContext.RequestUnlockCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MobileVaultView) }
        });
        unlock.Bind(Button.CommandParameterProperty, new Binding());
        return new StackPanel { Children = { (Control)XamlClosure.BuildVaultView(null!), unlock } };
    });
}
