using App.Themes;
using Xunit;

namespace App.Tests;

public class StartTests
{
    [Fact]
    public void ThemeFollowsRequestThenEmbeddedThenBrand()
    {
        Assert.Equal("lanretro-dark", ThemeSelection.Resolve(" lanretro-dark ", "velmeto", null, "normetia"));
        Assert.Equal("velmeto", ThemeSelection.Resolve("", "velmeto", "normetia", null));
        Assert.Equal("normetia", ThemeSelection.Resolve(null, " ", null, "NormeTia"));
    }
}
