/*
 * Four screen orientations, with Portrait as the zero default value.
 */
namespace Telsaren.Studio.Models;

public enum MobileOrientation
{
    Portrait = 0,
    LandscapeLeft = 1,
    LandscapeRight = 2,
    PortraitUpsideDown = 3,
}
