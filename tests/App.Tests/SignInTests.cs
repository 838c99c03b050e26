using App.Services;
using Avalonia.Headless.XUnit;
using Xunit;

namespace App.Tests;

public class SignInTests
{
    // Inside the app's headless session: a plain test on another thread would take the UI dispatcher before the session starts.
    [AvaloniaFact]
    public async Task SignsInTheStandInUserThenRenewsSilently()
    {
        var user = await Backend.SignedIn();

        Assert.Equal("anna.berg@nordicretail.example", user.Email);
        Assert.False(string.IsNullOrEmpty(user.OrganizationId));
        Assert.True(AuthService.Instance.IsAuthenticated);
        Assert.False(string.IsNullOrEmpty(await AuthService.Instance.AcquireTokenSilentAsync()));
    }
}
