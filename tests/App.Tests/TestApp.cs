using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(App.Tests.TestApp))]
// One app for the run, as the program has one: its start-up login page signs in once, not before every test.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace App.Tests;

/// <summary>The app as Program.cs builds it, on Avalonia's headless platform.</summary>
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<global::App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
