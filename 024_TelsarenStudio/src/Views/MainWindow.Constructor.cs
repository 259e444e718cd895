using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>Main application window.</summary>
public partial class MainWindow : Window, Services.IApplicationShutdownParticipant
{
    public MainWindow()
    {
        AvaloniaXamlLoader.Load(this);

        this.AttachedToVisualTree += (s, e) =>
        {
            // Find the tab strip ListBox and wire up wheel + overflow.
            var tabStrip = this.FindControl<Avalonia.Controls.ListBox>("tabStrip")
                ?? FindDescendant<Avalonia.Controls.ListBox>(this);  // fallback if not in visual tree yet
            var overflowButton = this.FindControl<Avalonia.Controls.Button>("tabStripOverflowButton");

            // If either control is missing, the strip gets no wheel scrolling or overflow button.
            if (tabStrip != null && overflowButton != null)
            {
                // Mouse wheel on a child ListBoxItem doesn't bubble to our outer ScrollViewer.
                // We tunnel to the ListBox itself and manually drive its inner ScrollViewer.
                tabStrip.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, (_, args) =>
                {
                    var sv = FindDescendant<Avalonia.Controls.ScrollViewer>(tabStrip);
                    if (sv != null)
                    {
                        // Each wheel notch moves the strip 30 pixels sideways, and the offset is
                        // clamped at 0 on the left. For example, at offset 100 a Delta.Y of 1
                        // gives 70.
                        sv.Offset = new Avalonia.Vector(
                            Math.Max(0, sv.Offset.X - (args.Delta.Y * 30)),
                            sv.Offset.Y);
                        // With handledEventsToo set, this runs even after a ListBoxItem has
                        // handled the wheel, and marking it handled stops further scrolling.
                        args.Handled = true;
                    }
                }, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble,
                   handledEventsToo: true);

                // Tab-strip overflow: show button only when inner ScrollViewer has overflow content.
                tabStrip.LayoutUpdated += (_, _) =>
                {
                    var scroller = FindDescendant<Avalonia.Controls.ScrollViewer>(tabStrip);
                    if (scroller != null)
                    {
                        var hasOverflow = scroller.Extent.Width > scroller.Viewport.Width;
                        // Only assign on change, because setting IsVisible inside LayoutUpdated
                        // would queue another layout pass every time.
                        if (overflowButton.IsVisible != hasOverflow)
                            overflowButton.IsVisible = hasOverflow;
                    }
                };

                // Close flyout when a tab is selected.
                tabStrip.SelectionChanged += (_, _) =>
                {
                    overflowButton.Flyout?.Hide();
                };
            }
        };

        var contentArea = this.FindControl<Grid>("contentArea");
        var sidebarContent = this.FindControl<ContentControl>("sidebarContent");
        var sidebarSplitter = this.FindControl<GridSplitter>("sidebarSplitter");
        var workspaceToolbar = this.FindControl<ContentControl>("workspaceToolbarHost");
        // Nothing is wired unless the DataContext is already set and all four controls are found.
        if (DataContext is MainWindowViewModel vm && contentArea is not null && sidebarContent is not null && sidebarSplitter is not null && workspaceToolbar is not null)
        {
            // Posted to the UI thread so both updates run after the current tab change finishes,
            // even when it is raised from another thread.
            vm.ActiveTabChanged += () =>
                Dispatcher.UIThread.Post(() =>
                {
                    UpdateContentForActiveTab(vm);
                    UpdateEditMenuState(vm);
                });

            vm.HierarchyPaneWidthChanged += width => _hierarchyPaneWidth = width;
        }
    }
}
