// Helpers the runtime's text boxes share, written from their callers (the studio's window designer
// draws text areas as the runtime does).
using Avalonia.Layout;

namespace Telsaren.StdLib.Desktop;

internal static partial class TextBoxControlHelpers
{
    // Telsaren's vertical alignment constants: Top = 0, Middle = 1, Bottom = 2.
    internal static VerticalAlignment FromTelsarenVerticalTextAlignment(int alignment) => alignment switch
    {
        1 => VerticalAlignment.Center,
        2 => VerticalAlignment.Bottom,
        _ => VerticalAlignment.Top
    };
}
