using App.Services;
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
        if (AuthService.Instance.IsAuthenticated && AuthService.Instance.CurrentUser is { } user) return user;
        return await AuthService.Instance.SignInAsync() ?? throw new InvalidOperationException("sign-in gave no user");
    }
}
