using Avalonia.Controls;

namespace Telsaren.Studio.Views;

public partial class ProjectSettingsWindow : Window
{
}
