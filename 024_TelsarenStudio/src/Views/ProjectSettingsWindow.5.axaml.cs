using Avalonia.Controls;
using Avalonia.Media;

namespace Telsaren.Studio.Views;

public partial class ProjectSettingsWindow : Window
{
}
