/*
 * Platform steps for a managed mobile toolchain: check the host, install using staging and cache
 * paths, then verify the installed root against a developer path.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal interface IMobileManagedToolchainPlatform
{
    Task CheckHostAsync(MobileToolchainRecipe recipe, string developer, IProgress<string> progress, CancellationToken ct);

    Task InstallAsync(MobileToolchainRecipe recipe, string staging, string cache, IProgress<string> progress, CancellationToken ct);

    Task VerifyAsync(MobileToolchainRecipe recipe, string root, string developer, IProgress<string> progress, CancellationToken ct);
}
