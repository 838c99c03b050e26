using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(App.Tests.TestApp))]

namespace App.Tests;

/// <summary>The app as Program.cs builds it, on Avalonia's headless platform.</summary>
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<global::App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
