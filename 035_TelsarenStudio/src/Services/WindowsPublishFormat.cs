/*
 * Windows publish formats: MSIX package, unpackaged folder, or portable zip.
 */
namespace Telsaren.Studio.Services;

public enum WindowsPublishFormat
{
    Msix = 0,
    UnpackagedFolder = 1,
    PortableZip = 2,
}
