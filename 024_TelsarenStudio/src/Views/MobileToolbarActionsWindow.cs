/*
 * Edits a layout draft's toolbar actions and placement in a modal Avalonia window. The constructor
 * builds a placement picker, a scrolling list of action rows and Add, Cancel and Save buttons.
 * Rebuild regenerates every row from the shared action list after any change to its length or
 * order. Text edits and symbol confirmations replace the record at their row's index without
 * rebuilding. Save closes with true only when validation reports no error, and placement changes
 * go straight to the draft, so Cancel does not undo them.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Controls;

namespace Telsaren.Studio.Views;

internal sealed class MobileToolbarActionsWindow : Window
{
    /// <summary>
    /// Row closures index this list by captured position, so every insert, removal or swap must be
    /// followed by Rebuild to keep those positions valid.
    /// </summary>
    readonly List<MobileToolbarAction> _actions;
    readonly StackPanel _rows = new() { Spacing = 8 };
    readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap };

    internal MobileToolbarActionsWindow(MobileLayoutDocument draft)
    {
        _actions = draft.ToolbarActions;
        Title = "Toolbar Actions";
        Width = 720;
        Height = 340;
        MinWidth = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var add = Command("Add Action", () =>
        {
            // Picks the lowest free default name, compared case-insensitively: with Action1 and
            // action2 present, number climbs to 3 and the new action is Action3, titled "Action
            // 3".
            var number = 1;
            while (_actions.Any(action => action.Name.Equals($"Action{number}", StringComparison.OrdinalIgnoreCase)))
                number++;
            _actions.Add(new MobileToolbarAction($"Action{number}", $"Action {number}", "Add"));
            Rebuild();
        });
        var cancel = Command("Cancel", () => Close(false), isCancel: true);
        var save = Command("Save", () =>
        {
            // Validate's result doubles as the error text, and null means the list passed.
            _error.Text = MobileToolbarAction.Validate(_actions);
            if (_error.Text == null)
                Close(true);
        }, isDefault: true);
        var commands = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { add, cancel, save }
        };
        var placement = new ComboBox { ItemsSource = Enum.GetValues<MobileToolbarPlacement>(), SelectedItem = draft.ToolbarPlacement };
        AutomationProperties.SetName(placement, "Toolbar placement");
        placement.SelectionChanged += (_, _) =>
        {
            // The pattern check skips a cleared selection, which would otherwise leave the draft
            // with no placement.
            if (placement.SelectedItem is MobileToolbarPlacement selected)
                draft.ToolbarPlacement = selected;
        };
        var placementPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                new TextBlock { Text = "Placement", VerticalAlignment = VerticalAlignment.Center },
                placement
            }
        };
        var buttons = new StackPanel
        {
            Spacing = 8,
            Children = { _error, commands }
        };
        var rows = new ScrollViewer { Content = _rows };
        Content = new DockPanel
        {
            Margin = new Thickness(16),
            Children = { placementPanel, buttons, rows }
        };
        // Rows are the last child and get no dock, so they fill the space left between the
        // placement bar and the buttons.
        DockPanel.SetDock(placementPanel, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        Rebuild();
    }

    void Rebuild()
    {
        _rows.Children.Clear();
        // Clears any earlier validation message, because the list it described has since changed.
        _error.Text = null;
        for (var index = 0; index < _actions.Count; index++)
        {
            // The for variable is shared across iterations, so each row's closures need their own
            // copy of the index.
            var position = index;
            var action = _actions[position];
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,Auto,Auto,Auto"), ColumnSpacing = 6 };
            // The with expression builds a changed copy that replaces the stored action, so the
            // list always holds the latest values.
            Add(row, 0, Field("Name", action.Name, value => _actions[position] = _actions[position] with { Name = value }));
            Add(row, 1, Field("Title", action.Title, value => _actions[position] = _actions[position] with { Title = value }));
            var symbol = new SystemSymbolInspectorField { Symbol = action.Symbol, LabelPlacement = SystemSymbolLabelPlacement.Hidden };
            symbol.SelectionConfirmed += (_, selection) => _actions[position] = _actions[position] with { Symbol = selection.Symbol };
            Add(row, 2, new StackPanel { Spacing = 2, Children = { new TextBlock { Text = "Symbol" }, symbol } });
            Add(row, 3, Move("Up", position, position - 1));
            Add(row, 4, Move("Down", position, position + 1));
            Add(row, 5, Command("Remove", () =>
            {
                _actions.RemoveAt(position);
                Rebuild();
            }));
            _rows.Children.Add(row);
        }
    }

    Button Move(string label, int source, int target)
    {
        var button = Command(label, () =>
        {
            (_actions[source], _actions[target]) = (_actions[target], _actions[source]);
            Rebuild();
        });
        // Up on the first row targets -1 and Down on the last targets Count, so both are disabled;
        // this state is only set when the row is built, which is why each swap rebuilds.
        button.IsEnabled = target >= 0 && target < _actions.Count;
        return button;
    }

    static StackPanel Field(string label, string text, Action<string> update)
    {
        var field = new TextBox { Text = text };
        AutomationProperties.SetName(field, label);
        // Writes back on every keystroke, trimmed, with null text stored as an empty string.
        field.TextChanged += (_, _) => update(field.Text?.Trim() ?? string.Empty);
        return new StackPanel { Spacing = 2, Children = { new TextBlock { Text = label }, field } };
    }

    static void Add(Grid grid, int column, Control control)
    {
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    static Button Command(string title, Action execute, bool isDefault = false, bool isCancel = false)
    {
        // IsDefault and IsCancel let Enter trigger Save and Escape trigger Cancel.
        var button = new Button { Content = title, IsDefault = isDefault, IsCancel = isCancel, VerticalAlignment = VerticalAlignment.Bottom };
        button.Click += (_, _) => execute();
        return button;
    }
}
