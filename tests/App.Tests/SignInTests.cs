using App.Services;
using Xunit;

namespace App.Tests;

public class SignInTests
{
    [Fact]
    public async Task SignsInTheStandInUserThenRenewsSilently()
    {
        var user = await Backend.SignedIn();

        Assert.Equal("anna.berg@nordicretail.example", user.Email);
        Assert.False(string.IsNullOrEmpty(user.OrganizationId));
        Assert.True(AuthService.Instance.IsAuthenticated);
        Assert.False(string.IsNullOrEmpty(await AuthService.Instance.AcquireTokenSilentAsync()));
    }
}
