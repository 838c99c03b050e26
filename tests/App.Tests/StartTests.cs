/*
 * Tests start-up and navigation inside the single headless app that TestApp builds for the whole
 * run. ThemeSelection and StartupArguments are checked as plain functions. The remaining tests
 * share the singletons AuthService.Instance and NavigationService.Instance and the shell
 * App.MainVm. Each of these tests therefore signs in through Backend before acting, and restores
 * the state it changes, such as signing in again after signing out or restoring a wide layout, so
 * that later tests find it ready.
 */
using App.Localization;
using App.Services;
using App.Themes;
using App.ViewModels;
using Avalonia.Headless.XUnit;
using Xunit;

namespace App.Tests;

public class StartTests
{
    [Fact]
    public void ThemeFollowsRequestThenEmbeddedThenBrand()
    {
        // The first argument that is not null or blank wins, and it comes back trimmed.
        Assert.Equal("lanretro-dark", ThemeSelection.Resolve(" lanretro-dark ", "velmeto", null, "normetia"));
        Assert.Equal("velmeto", ThemeSelection.Resolve("", "velmeto", "normetia", null));
        // Null and whitespace-only arguments are skipped, and the chosen id is returned in lower
        // case.
        Assert.Equal("normetia", ThemeSelection.Resolve(null, " ", null, "NormeTia"));
    }

    [Fact]
    public void StartSwitchesTakeBothForms()
    {
        // Takes both the separate-value form (--theme lanretro-dark) and the joined form
        // (--language=en).
        StartupArguments.Apply(["--theme", "lanretro-dark", "--language=en", "--backend=http://127.0.0.1:5999"]);

        Assert.Equal("lanretro-dark", global::App.App.RequestedThemeId);
        Assert.Equal("en", global::App.App.RequestedLanguage);
        Assert.Equal(new Uri("http://127.0.0.1:5999"), BackendRedirectHandler.BaseUrl);
        // These switches set static state that outlives this test, so Backend.Use runs again
        // afterwards.
        Backend.Use();
    }

    [AvaloniaFact]
    public void LoginPageSpeaksEnglishFromTheStrings()
    {
        var login = new LoginViewModel();

        Assert.False(string.IsNullOrWhiteSpace(login.StatusMessage));
        Assert.Contains("SIGN IN", login.SignInLabel);
        Assert.Equal("Sign out", Localizer.Instance["Shell_SignOut"]);
        // A key missing from the strings comes back wrapped in exclamation marks instead of
        // failing.
        Assert.Equal("!No_Such_Key!", Localizer.Instance["No_Such_Key"]);
    }

    [AvaloniaFact]
    public async Task SignInOpensTheDashboardWithTilesFromTheBackend()
    {
        Backend.Use();
        var login = new LoginViewModel();
        await login.SignInCommand.ExecuteAsync(null);

        // The login page the app opened at start may sign in silently as well; either reaches the dashboard.
        Assert.IsType<DashboardViewModel>(NavigationService.Instance.CurrentPage);
        // Waits up to 200 × 50 ms (10 seconds) for the dashboard's modules to load from the
        // backend.
        for (var i = 0; i < 200 && !(NavigationService.Instance.CurrentPage is DashboardViewModel { AllModules.Count: > 0 }); i++)
            await Task.Delay(50);
        var dashboard = Assert.IsType<DashboardViewModel>(NavigationService.Instance.CurrentPage);
        Assert.Contains(dashboard.AllModules, m => m.Id == "tickets");
        Assert.NotEmpty(global::App.App.MainVm!.NavItems);
    }

    [AvaloniaFact]
    public async Task SignOutReturnsToTheLoginPage()
    {
        await Backend.SignedIn();
        var shell = global::App.App.MainVm!;

        await shell.SignOutCommand.ExecuteAsync(null);

        Assert.IsType<LoginViewModel>(NavigationService.Instance.CurrentPage);
        Assert.False(AuthService.Instance.IsAuthenticated);
        // Signs in again so that later tests find an authenticated shell.
        await Backend.SignedIn();
    }

    [AvaloniaFact]
    public async Task DrawerOpensThePagesNamedByTheirModuleIds()
    {
        await Backend.SignedIn();
        var shell = global::App.App.MainVm!;

        // The drawer takes a module id and opens the matching page, which also sets the page
        // title.
        await shell.DrawerNavigateCommand.ExecuteAsync("cctv");
        var cctv = Assert.IsType<CctvViewModel>(NavigationService.Instance.CurrentPage);
        Assert.NotEmpty(cctv.Cameras);
        Assert.Equal("CCTV", NavigationService.Instance.CurrentTitle);

        foreach (var (id, page) in new[] { ("suppliers", typeof(SuppliersViewModel)), ("shop", typeof(ShopViewModel)),
                     ("safes", typeof(SafesViewModel)), ("deliveries", typeof(DeliveriesViewModel)), ("locks", typeof(LocksViewModel)),
                     ("employee", typeof(EmployeeViewModel)), ("userProfiles", typeof(PersonsViewModel)) })
        {
            await shell.DrawerNavigateCommand.ExecuteAsync(id);
            Assert.IsType(page, NavigationService.Instance.CurrentPage);
        }

        // A narrow window: icons only until the drawer is pushed open.
        var nav = NavigationService.Instance;
        // At a width of 600 the drawer shows icons only, until IsDrawerOpen is set.
        nav.UpdateDisplayMode(600);
        Assert.False(nav.ShowLabels);
        nav.IsDrawerOpen = true;
        Assert.True(nav.ShowLabels);
        // Returns to a wide layout, because navigation state is shared with later tests.
        nav.UpdateDisplayMode(1200);
    }
}
