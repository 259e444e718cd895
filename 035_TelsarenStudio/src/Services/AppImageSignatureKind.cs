/*
 * Whether an AppImage signature is embedded or detached.
 */
namespace Telsaren.Studio.Services;

public enum AppImageSignatureKind
{
    Embedded = 0,
    Detached = 1,
}
