namespace Telsaren.StdLib.Web;

/// <summary>
/// How a Canvas backdrop fills the Canvas; the ordinals of the ImageStretch enumeration that
/// WebStdLib registers (None, Fill, Uniform, UniformToFill).
/// </summary>
internal enum ImageStretch
{
    None,
    Fill,
    Fit,
    ScaleProportional,
}
