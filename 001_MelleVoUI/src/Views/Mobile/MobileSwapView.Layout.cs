using Avalonia.Controls;
using Avalonia.Controls.Templates;
using MelleVo.Core.ViewModels;

namespace MelleVo.UI.Views.Mobile;

public partial class MobileSwapView : UserControl, IMobileOverlayPage
{
    /// <summary>The offers list's item template: the offer card XamlBuildClosure builds (it reads no services).</summary>
    public static readonly IDataTemplate OfferCardTemplate =
        new FuncDataTemplate<OfferRow>((_, _) => (Control)XamlBuildClosure.BuildVisualTree(null!));
}
