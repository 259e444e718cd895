// Stand-in for the TUI style library (not served by any registry here) that App.axaml adds to the
// application's styles through the xmlns https://www.fossasia.org/0.17.1/TUI. The library's look is
// not rebuilt: TUI is an empty style set, so the themes added beside it decide the look.
using Avalonia.Metadata;
using Avalonia.Styling;

[assembly: XmlnsDefinition("https://www.fossasia.org/0.17.1/TUI", "Tui")]

namespace Tui;

public class TUI : Styles
{
}
