/*
 * Mobile device family for a design, with IPhone as the zero default.
 */
namespace Telsaren.Studio.Models;

public enum MobileDeviceFamily
{
    IPhone = 0,
    IPad = 1,
}
