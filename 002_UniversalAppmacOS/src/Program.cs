using System;
using App;
using App.Services;
using Avalonia;
using Avalonia.Logging;

namespace UniversalApp.macOS;

class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Arguments and the wake-lock locator are set before Avalonia starts so the app can read
        // them from its first use.
        StartupArguments.Apply(args);
        ScreenWakeLockLocator.Instance = new MacScreenWakeLock();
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
