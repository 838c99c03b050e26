using App.Services;
using App.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

/// <summary>The backend stand-in that tests/run.sh starts (UA_BACKEND), and the signed-in session the tests share.</summary>
static class Backend
{
    public static void Use() =>
        BackendRedirectHandler.BaseUrl = new Uri(Environment.GetEnvironmentVariable("UA_BACKEND") ?? "http://127.0.0.1:5081");

    public static async Task<B2CUserInfo> SignedIn()
    {
        Use();
        var user = AuthService.Instance.IsAuthenticated && AuthService.Instance.CurrentUser is { } current
            ? current
            : await AuthService.Instance.SignInAsync() ?? throw new InvalidOperationException("sign-in gave no user");
        // The login page the app opened at start may still be signing in silently; it then opens the dashboard.
        for (var i = 0; i < 200 && NavigationService.Instance.CurrentPage is LoginViewModel { IsLoading: true }; i++)
            await Task.Delay(25);
        return user;
    }

    /// <summary>Waits up to five seconds for what the app does in the background, then asserts it happened.</summary>
    public static async Task Until(Func<bool> done, string what)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done(), what);
    }

    /// <summary>A short unique suffix that keeps a test's records apart from the others'.</summary>
    public static string Tag() => Guid.NewGuid().ToString("N")[..8];
}
