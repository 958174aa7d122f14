using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using MelleVo.Core.Helpers;
using MelleVo.UI;

// What an Android or iOS head does for the mobile shell: the process runs as mobile, App is set up
// with a single-view lifetime (App puts its MobileShellView there), and that view is shown, here in
// a phone-sized window.
IxlazaPlatform.IsMobile = true;
var lifetime = DispatchProxy.Create<ISingleViewApplicationLifetime, SingleView>();
AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().SetupWithLifetime(lifetime);

var window = new Window { Title = "MelleVo mobile", Width = 390, Height = 844, CanResize = false, Content = lifetime.MainView };
window.Show();
Application.Current!.Run(window);

/// <summary>
/// The single-view lifetime: it holds the view the app shows. Avalonia lets only its own platforms
/// implement the interface, so it is made at run time.
/// </summary>
public class SingleView : DispatchProxy
{
    private Control? _mainView;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method?.Name == "set_MainView") _mainView = (Control?)args![0];
        return _mainView;
    }
}
