// Stand-in for Cupertino.Themes' controls (not served by any registry here): the two process-wide
// switches the Studio sets before it builds a mobile preview. The stand-in installs no hooks and
// draws no glass, so the switches only record the caller's choice.
namespace Cupertino.Controls;

public class CupertinoFlyoutTransition
{
    /// <summary>Whether the theme may install its application-wide flyout hooks.</summary>
    public static bool ProcessWideHooksEnabled { get; set; } = true;
}

public class GlassSurface
{
    /// <summary>Whether glass surfaces in the light variant draw a blurred fallback.</summary>
    public static bool UseBlurredFallbackInLight { get; set; }
}
