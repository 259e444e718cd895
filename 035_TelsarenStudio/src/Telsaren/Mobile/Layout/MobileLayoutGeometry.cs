// Geometry and arrangement records of the mobile layout model (namespace Telsaren.Mobile.Layout),
// written from the Studio designer's callers.
namespace Telsaren.Mobile.Layout;

/// <summary>A rectangle in device-independent points.</summary>
public readonly record struct MobileLayoutRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
}
