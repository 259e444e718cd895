/*
 * Publish stages in ascending order, from compile through notarize to manifest.
 */
namespace Telsaren.Studio.Services;

public enum PublishStage
{
    Compile = 0,
    Serialize = 1,
    PublishExecutable = 2,
    Package = 3,
    Sign = 4,
    Notarize = 5,
    Verify = 6,
    Manifest = 7,
}
