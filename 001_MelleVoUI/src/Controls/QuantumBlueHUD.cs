/*
 * Avalonia user control whose content comes from its paired markup file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Styling;

namespace MelleVo.UI.Controls;

public partial class QuantumBlueHUD : UserControl
{
    public QuantumBlueHUD()
    {
        // Loads the layout defined in markup.
        InitializeComponent();
    }
}
