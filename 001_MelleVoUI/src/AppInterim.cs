using Avalonia;
using Avalonia.Markup.Xaml;

namespace MelleVo.UI;

/// <summary>
/// Interim: stands in for App.axaml.cs, which needs MainWindowViewModel and every page, until the
/// start issue brings App.axaml.cs in and deletes this file. It loads App.axaml (styles, resources,
/// converters), so headless tests and pages built before the start see the real resources.
/// </summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);
}
