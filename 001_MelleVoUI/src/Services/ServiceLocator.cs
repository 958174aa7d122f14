/*
 * Holds one process-wide service provider and resolves services from it for code that has no
 * constructor injection. ConfigureServices describes the registrations. Configure stores the built
 * provider, and it must run before any lookup, or Services throws InvalidOperationException.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using MelleVo.Core.Services;

namespace MelleVo.UI.Services;

public static class ServiceLocator
{
    /// <summary>
    /// Stays null until Configure runs, and each later call replaces it.
    /// </summary>
    private static IServiceProvider? _serviceProvider;

    public static IServiceProvider Services => _serviceProvider ?? throw new InvalidOperationException("ServiceLocator has not been configured.");

    public static void Configure(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public static T GetService<T>() where T : class
    {
        // Throws if T has no registration.
        return Services.GetRequiredService<T>();
    }

    public static T? GetOptionalService<T>() where T : class
    {
        // Returns null for an unregistered T instead of throwing.
        return Services.GetService<T>();
    }
    
    public static IServiceCollection ConfigureServices()
    {
        var services = new ServiceCollection();

        // Register Services
        services.AddSingleton(_ => WalletService.Instance);
        // The factory hands back the existing static instance, so the container and direct
        // Instance callers share one object.
        services.AddSingleton(_ => DaemonHttpService.Instance);
        services.AddSingleton(_ => SettingsService.Instance);
        services.AddSingleton(_ => PersistentDataService.Instance);
        services.AddSingleton(_ => NotificationService.Instance);
        services.AddSingleton(_ => PrivacyModeService.Instance);
        services.AddSingleton(_ => LanguageService.Instance);
        services.AddSingleton(_ => UpdateService.Instance);
        services.AddSingleton(_ => SwapEscrowService.Instance);
        
        // Register ViewModels
        services.AddTransient<MelleVo.Core.ViewModels.DashboardViewModel>();
        // Transient, so each resolve builds a new view model.
        services.AddTransient<MelleVo.Core.ViewModels.SendViewModel>();
        services.AddTransient<MelleVo.Core.ViewModels.ReceiveViewModel>();
        services.AddTransient<MelleVo.Core.ViewModels.StakeVaultViewModel>();
        services.AddTransient<MelleVo.Core.ViewModels.MiningViewModel>();
        services.AddTransient<MelleVo.Core.ViewModels.SwapViewModel>();
        services.AddTransient<MelleVo.Core.ViewModels.HistoryViewModel>();
        services.AddTransient<MelleVo.Core.ViewModels.SettingsViewModel>();
        
        // Specialized sub-windows
        services.AddTransient<MelleVo.Core.ViewModels.WalletSetupViewModel>();
        
        services.AddTransient<MelleVo.UI.ViewModels.MainWindowViewModel>();
        
        // The collection is returned unbuilt; the built provider must then go to Configure.
        return services;
    }
}
