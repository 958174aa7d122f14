/*
 * Avalonia user control whose constructor only calls InitializeComponent to build its
 * markup-declared layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace MelleVo.UI.Views.Mobile;

public partial class MobileHomeView : UserControl
{
    public MobileHomeView() { InitializeComponent(); }
}
