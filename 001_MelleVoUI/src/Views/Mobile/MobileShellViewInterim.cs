using System;
using Avalonia.Controls;

namespace MelleVo.UI.Views.Mobile;

/// <summary>
/// Interim: desktop views and controls call these statics of the mobile shell, but
/// MobileShellView.axaml.cs, which holds them, needs MainWindowViewModel and every page, so it comes in
/// last (the mobile issue). Without a shell there is no overlay host and no safe area, which is what these
/// answer. The mobile issue brings MobileShellView.axaml.cs in and deletes this file.
/// </summary>
public partial class MobileShellView : UserControl
{
    public static double SafeAreaTop => 0;
    public static double SafeAreaBottom => 0;
    public static event Action? SafeAreaChangedStatic { add { } remove { } }
    public static bool IsAvailable => false;
    public static void ShowOverlay(Control content) { }
    public static void CloseOverlay() { }
}
