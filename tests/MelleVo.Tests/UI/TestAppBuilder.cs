using Avalonia;
using Avalonia.Headless;
using MelleVo.UI;

[assembly: AvaloniaTestApplication(typeof(MelleVo.Tests.UI.TestAppBuilder))]

namespace MelleVo.Tests.UI;

/// <summary>
/// The headless Avalonia app every [AvaloniaFact] runs in: the real App, so App.axaml's resources,
/// converters and styles (Styles/*.axaml) are loaded; Skia draws, so a test can render a window
/// (window.CaptureRenderedFrame()).
/// </summary>
public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
