using Telsaren.Studio.Models;

namespace Telsaren.Studio.Tests;

public sealed class MwvmTests
{
    [Fact]
    public void ANewThemeNeedsANameThatNoThemeOfTheProjectHas()
    {
        string[] existing = ["Light", "Dark"];

        Assert.NotNull(ApplicationThemeCreationOptions.ValidateName("  ", existing));
        Assert.NotNull(ApplicationThemeCreationOptions.ValidateName(" dark ", existing));
        Assert.Null(ApplicationThemeCreationOptions.ValidateName("High Contrast", existing));
    }
}
