/*
 * Names the three designer platforms, with MacOS as the zero default value.
 */
namespace Telsaren.Studio.Models;

public enum DesignerPlatform
{
    MacOS = 0,
    Windows = 1,
    Linux = 2,
}
