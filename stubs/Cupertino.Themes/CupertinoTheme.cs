// Stand-in for Cupertino.Themes (not served by any registry here). The theme itself is not rebuilt:
// CupertinoTheme is a style set that carries only the resources the Studio's mobile preview looks
// up (the system font, the 17 pt body size and the label brush for light and dark), so controls
// inside it keep the look of the theme it is added beside.
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Cupertino.Themes;

public class CupertinoTheme : Styles
{
    public CupertinoTheme()
    {
        Resources.Add("CupertinoFontFamily", FontFamily.Default);
        Resources.Add("CupertinoFontSize17", 17d);
        var light = new ResourceDictionary { ["CupertinoLabelBrush"] = new SolidColorBrush(Colors.Black) };
        var dark = new ResourceDictionary { ["CupertinoLabelBrush"] = new SolidColorBrush(Colors.White) };
        Resources.ThemeDictionaries[ThemeVariant.Light] = light;
        Resources.ThemeDictionaries[ThemeVariant.Dark] = dark;
    }
}
