/*
 * Boots the Avalonia application. It first registers the executing assembly for language resources
 * and gives the sound service a loader that reads sounds from embedded assets. Once the framework
 * is ready, it builds the dependency-injection container and publishes it through both the static
 * Services property and the service locator. On a desktop lifetime it creates the main window
 * bound to the resolved main view model and picks a window icon from a fixed fallback chain. On
 * Linux it also installs a user icon and .desktop entry, then applies the saved theme and queues
 * background warm-ups. On a single-view lifetime it binds the same view model to a mobile shell
 * view and applies the saved theme; icon and desktop-entry failures are logged, not thrown, so
 * startup continues without them.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using MelleVo.UI.Services;
using MelleVo.UI.ViewModels;

namespace MelleVo.UI;

using System;
using MelleVo.Core.Services;
using MelleVo.Core.Helpers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MelleVo.UI.Views;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using MelleVo.UI.Services;
using MelleVo.UI.ViewModels;

/// <summary>
/// Main application class
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Assigned once in OnFrameworkInitializationCompleted; until then it holds null despite its
    /// non-nullable type, so anything reading it earlier, such as code run from Initialize, gets
    /// null.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Avalonia calls this before OnFrameworkInitializationCompleted; the resource assembly and the
    /// sound loader are set before the XAML is loaded, so both are in place while the markup is
    /// processed.
    /// </summary>
    public override void Initialize()
    {
        LanguageService.SetResourceAssembly(Assembly.GetExecutingAssembly());
        InitializeSoundService();
        AvaloniaXamlLoader.Load(this);
    }

    private void InitializeSoundService()
    {
        SoundService.Initialize(soundName =>
        {
            try
            {
                var uri = new Uri($"avares://MelleVo.UI/Assets/{soundName}");
                return Avalonia.Platform.AssetLoader.Open(uri);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SOUND] ⚠️ Could not load asset {soundName}: {ex.Message}");
                return null;
            }
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Initialize localization resources before any view or window is created.
        MelleVo.UI.Markup.LocalizationResources.Initialize();

        // Registrations added here come after those from ConfigureServices; the dialog and theme
        // entries resolve to their existing static instances, so injected callers and direct
        // Instance callers share one object.
        var services = ServiceLocator.ConfigureServices();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IDialogService>(_ => DialogService.Instance);
        services.AddSingleton<IThemeService>(_ => ThemeService.Instance);
        services.AddSingleton<IToastService, ToastService>();
        
        // The same provider is stored in Services and handed to the locator, so both lookups
        // resolve identical singletons.
        Services = services.BuildServiceProvider();
        ServiceLocator.Configure(Services);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // GetRequiredService throws if no MainWindowViewModel registration exists, which would
            // abort startup before any window is assigned.
            var mainWindowVm = Services.GetRequiredService<MainWindowViewModel>();
            var mainWindow = new MainWindow
            {
                DataContext = mainWindowVm
            };

            // Window icon for title bar / taskbar / alt-tab.
            //
            // Lookup order — first hit wins:
            //   1. MelleVoWallet.ico next to the assembly (Windows only)
            //   2. Avalonia avares://MelleVo.UI/Assets/Images/tiger_light.png
            //   3. Assets/Images/tiger_light.png under the base directory
            try
            {
                // The three sources are tried in order, and each later step runs only while
                // iconStream is still null, so the first one that yields a stream wins.
                Stream? iconStream = null;
                string? iconSource = null;

                // 1) Native .ico file path next to assembly.
                string icoPath = OperatingSystem.IsWindows()
                    ? Path.Combine(AppContext.BaseDirectory, "MelleVoWallet.ico")
                    : null!;
                // Off Windows icoPath is null, and this check skips step 1 instead of passing null
                // to File.Exists.
                if (icoPath != null && File.Exists(icoPath))
                {
                    iconStream = File.OpenRead(icoPath);
                    iconSource = "MelleVoWallet.ico (Windows .ico)";
                }

                // 2) Avalonia embedded asset path.
                if (iconStream == null)
                {
                    try
                    {
                        // Open throws when the asset is missing; catching it here keeps step 3
                        // reachable instead of jumping to the outer catch.
                        iconStream = Avalonia.Platform.AssetLoader.Open(
                            new Uri("avares://MelleVo.UI/Assets/Images/tiger_light.png"));
                        iconSource = "tiger_light.png (avares)";
                    }
                    catch (Exception exAvares)
                    {
                        LogService.Instance.LogError("STARTUP",
                            "AssetLoader.Open(avares://…tiger_light.png) failed", exAvares);
                    }
                }

                // 3) On-disk PNG fallback.
                if (iconStream == null)
                {
                    string pngPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "tiger_light.png");
                    if (File.Exists(pngPath))
                    {
                        iconStream = File.OpenRead(pngPath);
                        iconSource = "tiger_light.png (BaseDirectory)";
                    }
                }

                if (iconStream != null)
                {
                    // The stream is disposed as soon as the WindowIcon is constructed, whichever
                    // source it came from; an exception from opening the file or building the icon
                    // falls to the outer catch and leaves the window without an icon.
                    using (iconStream)
                    {
                        mainWindow.Icon = new Avalonia.Controls.WindowIcon(iconStream);
                    }
                    Console.WriteLine($"[STARTUP] ✅ Application icon set: {iconSource}");
                }
                else
                {
                    // No source produced a stream, so a synthetic exception is logged and the
                    // window keeps the platform default icon.
                    LogService.Instance.LogError("STARTUP",
                        "No window icon source found (avares + BaseDirectory both empty)",
                        new InvalidOperationException("icon source missing"));
                }
            }
            catch (Exception exIcon)
            {
                LogService.Instance.LogError("STARTUP", "Window icon load failed", exIcon);
            }

            // Linux: persist a PNG icon and install a user .desktop entry so the
            // dock and application menus can show the wallet with its icon.
            if (OperatingSystem.IsLinux())
            {
                try
                {
                    // 1. Persist a PNG copy of the tiger icon under the user data directory.
                    string userIconRoot = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                    // An unset or blank XDG_DATA_HOME falls back to <home>/.local/share, giving
                    // <home>/.local/share/mellevo-wallet for the icon directory.
                    if (string.IsNullOrWhiteSpace(userIconRoot))
                    {
                        userIconRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            ".local", "share");
                    }
                    string userAppDir = Path.Combine(userIconRoot, "mellevo-wallet");
                    Directory.CreateDirectory(userAppDir);

                    string persistedPng = Path.Combine(userAppDir, "icon.png");
                    // The PNG is written only when absent, so an existing icon.png is never
                    // refreshed from the embedded asset; a failure here is logged and the .desktop
                    // entry is still written.
                    if (!File.Exists(persistedPng))
                    {
                        try
                        {
                            using var avaresSrc = Avalonia.Platform.AssetLoader.Open(
                                new Uri("avares://MelleVo.UI/Assets/Images/tiger_light.png"));
                            using var fs = File.Create(persistedPng);
                            avaresSrc.CopyTo(fs);
                            Console.WriteLine($"[STARTUP] ✅ Persisted dock icon → {persistedPng}");
                        }
                        catch (Exception exPersist)
                        {
                            LogService.Instance.LogError("STARTUP", "Failed to persist Linux dock icon", exPersist);
                        }
                    }

                    // 2. Write the .desktop entry; an AppImage launches through its own path.
                    string appImagePath = Environment.GetEnvironmentVariable("APPIMAGE");
                    // Under an AppImage the entry launches the AppImage file itself; otherwise it
                    // uses the running process path, or the bare name "mellevo-wallet" when
                    // ProcessPath is null.
                    string execCmd = string.IsNullOrWhiteSpace(appImagePath)
                        ? (Environment.ProcessPath ?? "mellevo-wallet")
                        : appImagePath;
                    // Backslashes are replaced first so the backslashes added by the later
                    // replacements are not doubled again; each path is wrapped in double quotes,
                    // with % doubled so it is not read as a field code, e.g. /opt/a$b becomes
                    // "/opt/a\\$b".
                    string quotedExec = "\"" + execCmd
                        .Replace("\\", "\\\\\\\\")
                        .Replace("\"", "\\\\\"")
                        .Replace("`", "\\\\`")
                        .Replace("$", "\\\\$")
                        .Replace("%", "%%") + "\"";
                    string appsRoot = Path.Combine(userIconRoot, "applications");
                    Directory.CreateDirectory(appsRoot);

                    string desktopPath = Path.Combine(appsRoot, "mellevo-wallet.desktop");
                    // %U passes opened URLs to the wallet, which makes the ixlaza scheme handler
                    // work. Icon points at the absolute path of the PNG persisted above.
                    string desktopBody =
                        "[Desktop Entry]\n" +
                        "Type=Application\n" +
                        "Name=MelleVo Wallet\n" +
                        "GenericName=Cryptocurrency Wallet\n" +
                        "Comment=Quantum-resistant cryptocurrency wallet with SPHINCS+ signatures\n" +
                        $"Exec={quotedExec} %U\n" +
                        $"Icon={persistedPng}\n" +
                        "Terminal=false\n" +
                        "Categories=Finance;Network;\n" +
                        "Keywords=crypto;cryptocurrency;wallet;blockchain;quantum;mellevo;\n" +
                        "MimeType=x-scheme-handler/ixlaza;\n" +
                        "StartupNotify=true\n" +
                        "StartupWMClass=mellevo-wallet\n";
                    // The entry is rewritten when missing, unreadable, or different; because the
                    // body embeds the launch path, a moved executable or AppImage updates the
                    // entry on the next start, while identical content is left untouched.
                    bool shouldWriteDesktop = !File.Exists(desktopPath);
                    if (!shouldWriteDesktop)
                    {
                        try
                        {
                            string existing = File.ReadAllText(desktopPath);
                            shouldWriteDesktop = existing != desktopBody;
                        }
                        catch { shouldWriteDesktop = true; }
                    }
                    if (shouldWriteDesktop)
                    {
                        // A failing write is not caught locally and ends in the outer catch, which
                        // only logs.
                        File.WriteAllText(desktopPath, desktopBody);
                        Console.WriteLine($"[STARTUP] ✅ Installed user .desktop → {desktopPath}");
                    }
                }
                catch (Exception exLinuxDock)
                {
                    LogService.Instance.LogError("STARTUP", "Linux dock .desktop installer failed", exLinuxDock);
                }
            }

            // Assigned after the icon and Linux steps, so the icon is already set when the window
            // is handed to the lifetime.
            desktop.MainWindow = mainWindow;

            ThemeService.Instance.LoadFromSettings();
            // The app exits when the main window closes, even if other windows are still open.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // Low-priority post so the language prewarm runs after the first paint.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => LanguageService.Instance.BeginBackgroundPrewarm(),
                Avalonia.Threading.DispatcherPriority.Background);

            // Warm the glyph fallback cache at background priority.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => GlyphFallbackService.WarmCacheInBackground(),
                Avalonia.Threading.DispatcherPriority.Background);
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            var mainWindowVm = Services.GetRequiredService<MainWindowViewModel>();

            // The cast yields null when MainView is absent or of another type; in that case a new
            // shell replaces it.
            var mobileView = singleViewPlatform.MainView as Views.Mobile.MobileShellView;
            if (mobileView != null)
            {
                mobileView.DataContext = mainWindowVm;
            }
            else
            {
                // No shell view yet: create one with the view model attached.
                singleViewPlatform.MainView = new Views.Mobile.MobileShellView
                {
                    DataContext = mainWindowVm
                };
            }

            // Unlike the desktop path, this path sets no shutdown mode and posts no background
            // warm-ups.
            ThemeService.Instance.LoadFromSettings();
        }

        // Called last, after the window or view has been assigned and the theme loaded.
        base.OnFrameworkInitializationCompleted();
    }
}
