/*
 * Linux publish formats: AppImage, the zero default, or a portable archive.
 */
namespace Telsaren.Studio.Services;

public enum LinuxPublishFormat
{
    AppImage = 0,
    PortableArchive = 1,
}
