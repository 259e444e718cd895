/*
 * The host operating systems the studio tells apart; Unknown is the default zero value.
 */
namespace Telsaren.Studio.Services;

public enum StudioPlatform
{
    Unknown,
    MacOS,
    Windows,
    Linux
}
