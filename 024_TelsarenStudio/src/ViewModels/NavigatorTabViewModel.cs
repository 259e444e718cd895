/*
 * Holds the state of the solution navigator tab: a dirty flag that adds an asterisk to the header,
 * and two display toggles that both start on.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

public partial class NavigatorTabViewModel : ObservableObject {
    [ObservableProperty]
    bool isDirty;

    [ObservableProperty]
    bool showHoverInfo = true;

    [ObservableProperty]
    bool showGitChangeIndicators = true;

    public string TabHeader => IsDirty ? "Solution *" : "Solution";

    public string TabToolTip => "Solution";

    partial void OnIsDirtyChanged(bool value) {
        OnPropertyChanged(nameof(TabHeader));
    }
}
