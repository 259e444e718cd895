/*
 * Picker entry for an optional store build, where a null build means building and uploading the
 * current app.
 */
using Telsaren.Studio.Services.MobilePublishing;

namespace Telsaren.Studio.Views;

internal sealed record MobileReviewBuildOption(MobileStoreBuild? Build)
{
    public override string ToString() =>
        Build?.ToString() ?? "Build and upload the current app";
}
