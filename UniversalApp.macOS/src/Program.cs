using System;
using App;
using App.Services;
using Avalonia;
using Avalonia.Logging;
using Microsoft.Identity.Client.Extensions.Msal;

namespace UniversalApp.macOS;

class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Arguments, the wake-lock locator and the token cache hook are set before Avalonia starts
        // so the app can read them from its first use.
        StartupArguments.Apply(args);
        ScreenWakeLockLocator.Instance = new MacScreenWakeLock();
        // MSAL's token cache lives in the macOS keychain, on Linux in a plain file in the app's data
        // folder, so a sign-in survives a restart.
        AuthService.TokenCachePersistenceHook = async msal =>
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UniversalApp");
            var storage = new StorageCreationPropertiesBuilder("msal-token-cache.bin", dir)
                .WithMacKeyChain("UniversalApp", "MSALCache").WithLinuxUnprotectedFile().Build();
            (await MsalCacheHelper.CreateAsync(storage)).RegisterCache(msal.UserTokenCache);
        };
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App.App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
