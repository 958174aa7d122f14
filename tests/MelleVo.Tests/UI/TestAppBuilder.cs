using System.Reflection;
using Avalonia;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Threading;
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
    // Each test starts a new app on a reset UI dispatcher, and the headless platform binds its run loop only
    // after Skia is set up. A background task of an earlier test that read Dispatcher.UIThread in between made
    // it a dispatcher with no run loop (the test then failed in PushFrame). So each app's dispatcher is made
    // first, on a run loop of the session's thread, a new one for each app.
    private static ManagedDispatcherImpl s_loop = null!;

    public static AppBuilder BuildAvaloniaApp()
    {
        s_loop = new(null);
        var builder = AppBuilder.Configure<App>()
            .With<IDispatcherImpl>(() => s_loop)
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .AfterSetup(_ => s_loop = new(null));
        var runtime = builder.RuntimePlatformServicesInitializer!;
        return builder.UseRuntimePlatformSubsystem(() =>
        {
            runtime();
            // A read in the instant before the loop was bound still made one without: drop it.
            if (!Dispatcher.UIThread.SupportsRunLoops)
                typeof(Dispatcher).GetMethod("ResetBeforeUnitTests", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            _ = Dispatcher.UIThread;
        }, builder.RuntimePlatformServicesName!);
    }
}
