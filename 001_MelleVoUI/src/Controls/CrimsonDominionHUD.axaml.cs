namespace MelleVo.UI.Controls;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

/// <summary>
/// Crimson Dominion HUD overlay.
/// Decorative circuit traces along the top and left edges, with a hexagon cluster at the bottom left.
/// </summary>
public partial class CrimsonDominionHUD : UserControl
{
    /// <summary>
    /// Loads the paired markup, whose root grid lets clicks pass through.
    /// </summary>
    public CrimsonDominionHUD() => AvaloniaXamlLoader.Load(this);
}
