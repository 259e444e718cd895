using Avalonia.Controls;

namespace Telsaren.Studio.Views;

public partial class ThemeEditorView : UserControl
{
}
