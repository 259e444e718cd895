/*
 * A publish target reports whether it handles a rid, and finalizes a publish into artifacts.
 */
namespace Telsaren.Studio.Services;

internal interface IPublishTarget
{
    bool CanHandle(string rid);

    Task<IReadOnlyList<PublishArtifact>> FinalizeAsync(PublishTargetContext context, CancellationToken ct, IProgress<string>? progress = null);
}
