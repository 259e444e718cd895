using Avalonia.Controls;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Stand-in for the desktop RadialGauge view, which the project does not hold; the Studio's theme
/// preview only tells it apart by type.
/// </summary>
internal sealed class RadialGaugeControl : Control
{
}
