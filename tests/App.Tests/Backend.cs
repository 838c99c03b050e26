using App.Services;
using App.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

/// <summary>The backend stand-in that tests/run.sh starts (UA_BACKEND), and the signed-in session the tests share.</summary>
static class Backend
{
    // The pushes the app has taken in, as "action:entity id".
    static readonly HashSet<string> Pushes = [];

    static Backend() => NotificationService.Instance.NotificationReceived += p => Pushes.Add($"{p.Action}:{p.EntityId}");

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

    /// <summary>
    /// While the push connection is up, waits until the app has taken in the push of a write the test made
    /// itself: it can land after the write returns, and a page loaded in between would take its older copy
    /// over what it read. A push sent while the connection was still coming up never comes, so this waits
    /// two seconds at most.
    /// </summary>
    public static async Task PushOf(string action, string id)
    {
        for (var i = 0; i < 80 && !Pushes.Contains($"{action}:{id}")
             && AuthService.Instance.CurrentUser?.OrganizationId is { } org && NotificationService.Instance.IsConnectedTo(org); i++)
            await Task.Delay(25);
    }

    /// <summary>A short unique suffix that keeps a test's records apart from the others'.</summary>
    public static string Tag() => Guid.NewGuid().ToString("N")[..8];
}
