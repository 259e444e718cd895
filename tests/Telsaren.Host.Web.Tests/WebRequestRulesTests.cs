/*
 * Tests the web host's request guards. A launch credential is exchanged for a session credential
 * only once. Raw request targets that climb out of the root are refused, including percent-encoded
 * dot segments. The resource catalog serves only the files it was given.
 */
using Telsaren.Host.Web;

namespace Telsaren.Host.Web.Tests;

public sealed class WebRequestRulesTests
{
    [Fact]
    public void TheLaunchCredentialIsExchangedOnce()
    {
        var authentication = new WebIdeLaunchAuthentication("one-time");
        Assert.Equal(WebIdeLaunchExchangeResult.Refused, authentication.TryExchange("wrong", null));
        Assert.Equal(WebIdeLaunchExchangeResult.NewSession, authentication.TryExchange("one-time", null));
        // Presenting the used launch credential again without a session is refused. When it comes
        // with the issued session credential, it counts as a retry by the session that already
        // exists.
        Assert.Equal(WebIdeLaunchExchangeResult.Refused, authentication.TryExchange("one-time", null));
        Assert.Equal(WebIdeLaunchExchangeResult.AuthenticatedRetry,
            authentication.TryExchange("one-time", authentication.SessionCredential));
        Assert.True(authentication.IsAuthenticated(authentication.SessionCredential));
        Assert.False(authentication.IsAuthenticated("guess"));
    }

    [Theory]
    [InlineData("/../secret")]
    [InlineData("/a/%2e%2e/b")]
    public void TraversingRequestTargetsAreRefused(string target)
        => Assert.False(WebRequestPathCanonicaliser.TryCanonicaliseRawTarget(target, out _, out _));

    [Fact]
    public void OnlyDeployedResourcesAreServed()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(root, "logo.png"), "x");
        File.WriteAllText(Path.Combine(root, "private.txt"), "x");
        // Both files exist on disk, but only the listed one resolves, so being present in the root
        // is not enough.
        var catalog = new WebResourceCatalog(root, ["logo.png"]);
        Assert.True(catalog.TryResolve("/logo.png", out var path, out _));
        Assert.Equal(Path.Combine(root, "logo.png"), path);
        Assert.False(catalog.TryResolve("/private.txt", out _, out _));
    }
}
