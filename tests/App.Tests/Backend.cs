using App.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

/// <summary>The backend stand-in that tests/run.sh starts (UA_BACKEND), and one signed-in session for all tests.</summary>
static class Backend
{
    static readonly Lazy<Task<B2CUserInfo>> Session = new(async () =>
    {
        Use();
        return await AuthService.Instance.SignInAsync() ?? throw new InvalidOperationException("sign-in gave no user");
    });

    public static void Use() =>
        BackendRedirectHandler.BaseUrl = new Uri(Environment.GetEnvironmentVariable("UA_BACKEND") ?? "http://127.0.0.1:5081");

    public static Task<B2CUserInfo> SignedIn() => Session.Value;
}
