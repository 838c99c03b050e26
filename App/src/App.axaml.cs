using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Platform;
using System.IO;
using System.Linq;
using System.Reflection;
using App.Themes;
using App.Views;
using App.ViewModels;
using App.Services;

namespace App;

public partial class App : Application
{
    private static bool _flushedOnClose;

    public static MainViewModel? MainVm { get; private set; }

    // Theme id passed via --theme=<id>.
    public static string? RequestedThemeId { get; set; }

    // Canonical language code passed in at startup.
    public static string? RequestedLanguage { get; set; }

    public override void RegisterServices()
    {
        base.RegisterServices();

        // Only initialize the WebView on Windows and Linux. iOS, macOS and
        // the browser are skipped.
        //
        // The WebView package is not referenced at compile time, so
        // AvaloniaWebViewBuilder.Initialize is resolved at runtime via
        // reflection.
        if (OperatingSystem.IsIOS() || OperatingSystem.IsMacOS() || OperatingSystem.IsBrowser())
        {
            return;
        }

        try
        {
            // With throwOnError false, a missing assembly or type gives null, and WebView setup is
            // skipped without a log line.
            var builder = Type.GetType("AvaloniaWebView.AvaloniaWebViewBuilder, Avalonia.WebView", throwOnError: false);
            if (builder == null) return;

            // Only the first public static Initialize with exactly one parameter is used.
            // Overloads of other arity are ignored.
            var init = builder.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "Initialize" && m.GetParameters().Length == 1);
            if (init == null) return;

            // The single argument is passed as null.
            init.Invoke(null, new object?[] { null });
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps the TargetInvocationException that MethodInfo.Invoke puts
            // around errors thrown inside Initialize.
            System.Console.WriteLine("[App] WebView initialization failed: " + ex.GetBaseException().Message);
        }
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // Theme selection happens before any control pulls a brush:
        // the explicit --theme arg, the embedded "Theme" metadata,
        // theme.txt next to the binary and the embedded "Brand"
        // metadata are handed to ThemeSelection.Resolve.
        var embeddedTheme = ReadEmbeddedMetadata("Theme");
        var embeddedFirstRun = ReadEmbeddedMetadata("Brand");
        var canonicalThemeId = ThemeSelection.Resolve(
            RequestedThemeId,
            embeddedTheme,
            ReadThemeFile(),
            embeddedFirstRun);
        var selectedTheme = ThemeManager.Instance.GetRequiredTheme(canonicalThemeId);
        // The variant follows the chosen theme's IsDark flag, so Fluent resources match the
        // palette.
        RequestedThemeVariant = selectedTheme.IsDark
            ? ThemeVariant.Dark
            : ThemeVariant.Light;
        ThemeManager.Instance.ApplyTheme(selectedTheme);

        // Language: the explicit request and the cached choice are
        // handed to LanguageSelection.Resolve.
        var cachedLanguage = ReadCachedLanguage();
        var canonicalLanguage = Localization.LanguageSelection.Resolve(
            RequestedLanguage, cachedLanguage);
        Localization.Localizer.Instance.SetLanguage(canonicalLanguage);

        // Single boot-time trace line listing each input separately
        // (requested / cached / os) so a mis-resolution can be traced.
        var log = AppLog.Instance;
        var resolvedLang = canonicalLanguage;
        // Used only in the log line. The OS locale is not one of the inputs passed to Resolve.
        var osLocale = Localization.SupportedLanguages.FromOperatingSystem() ?? "(unsupported)";
        log.Info("Language",
            $"resolved '{resolvedLang}' from " +
            $"--language={RequestedLanguage ?? "(none)"}, " +
            $"saved={cachedLanguage ?? "(none)"}, " +
            $"os={osLocale}");
    }

    private static string? ReadCachedLanguage()
    {
        // Any preferences failure becomes null, so Resolve sees no saved language.
        try { return PreferencesService.Instance.GetString("language"); }
        catch { return null; }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Integrity check before anything else touches the UI.
        BrandIntegrity.Verify();

        if (!AuthService.IsBrowser && AuthService.TokenCachePersistenceHook == null)
        {
            AppLog.Instance.Error("Auth",
                "No persistent token cache is registered for this platform — sign-in will NOT survive a restart and every API call will 401 until an interactive sign-in completes. The platform entry point should set AuthService.TokenCachePersistenceHook before the first token-cache access (see Platforms/Windows/Program.cs).");
        }

        // When no locator instance exists, auto-start is not enabled.
        AutoStartServiceLocator.Instance?.Enable();

        // Install the notification-tap dispatcher before any push can land.
        NotificationSessionService.Instance.Install();

        var kiosk = KioskStateService.Load();
        var nav = NavigationService.Instance;
        if (kiosk is not null)
        {
            var kioskVm = new KioskViewModel(
                kiosk.OrganizationId, kiosk.DeviceId, kiosk.DeviceName, kiosk.ResolvedBaseUrl);
            nav.NavigateToRoot(kioskVm, "");
            // Reconcile starts only after the kiosk page is already the navigation root.
            kioskVm.BeginProductReconcile();
        }
        else
        {
            nav.NavigateToRoot(new LoginViewModel(), "");
        }

        MainVm = new MainViewModel();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var theme = ThemeManager.Instance.CurrentTheme;
            var window = new MainWindow
            {
                DataContext = MainVm,
                Title = theme.WindowTitle,
            };

            // Window icon from the selected theme's asset.
            try
            {
                // A relative or malformed path makes the Uri constructor throw. The catch below
                // handles it the same way as a missing asset.
                using var iconStream = AssetLoader.Open(new Uri(theme.IconAssetPath));
                window.Icon = new WindowIcon(iconStream);
            }
            catch { /* Missing icon for the selected theme — leave window without. */ }

            desktop.MainWindow = window;

            desktop.Exit += (_, _) => AuthService.OnAppShutdown();

            // If the current page auto-saves, cancel the first close,
            // flush the page and then close the window.
            window.Closing += (sender, e) =>
            {
                // The flag is static and never reset, so only the first close of the process is
                // held back for a flush. The later window.Close() passes straight through here.
                if (_flushedOnClose) { return; }
                if (NavigationService.Instance.CurrentPage is not IAutoSaveHost) { return; }

                // Closing cannot await, so the close is cancelled, the flush runs on the UI
                // thread, and the window is closed again afterwards.
                e.Cancel = true;
                // Set before the flush starts so the re-issued Close() does not cancel and flush a
                // second time.
                _flushedOnClose = true;
                _ = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await NavigationService.Instance.FlushCurrentPageAsync();
                    window.Close();
                });
            };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            // Single-view lifetimes get no Closing hook, so open work is not flushed on close
            // here.
            singleView.MainView = new MainView { DataContext = MainVm };
        }

        base.OnFrameworkInitializationCompleted();

        WearableLog.Instance.MarkReady();
    }

    // Reads an AssemblyMetadataAttribute baked into the App assembly at
    // build time. Blank/absent → null.
    private static string? ReadEmbeddedMetadata(string key)
    {
        var attr = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(candidate => candidate.Key == key);
        // If the value is not blank, attr is non-null. A whitespace-only value counts as absent,
        // and a non-blank value is returned untrimmed.
        return string.IsNullOrWhiteSpace(attr?.Value) ? null : attr!.Value;
    }

    private static string? ReadThemeFile()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "theme.txt");
            if (File.Exists(path))
            {
                // A file holding only whitespace or newlines is treated as absent. Any IO or
                // permission error also yields null.
                var text = File.ReadAllText(path).Trim();
                return string.IsNullOrEmpty(text) ? null : text;
            }
        }
        catch { /* fall through to null */ }
        return null;
    }
}
