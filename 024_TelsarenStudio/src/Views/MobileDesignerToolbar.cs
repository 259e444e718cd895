/*
 * Builds a centred, wrapping row of icon buttons for the mobile page designer: a lock toggle, then
 * one button for each entry in MobileDesignerEditCommands.ToolbarItems, with separators before
 * some groups. The view model is read from DataContext and subscribed to when the DataContext
 * changes or the control is attached, and released on detach. Its selection, layout, scenario and
 * pending-inspector-edit notifications all lead to UpdateState, which recomputes enabled states,
 * the lock's checked state, the alignment icons and the tooltips. Clicks go through Execute, which
 * checks CanExecute again, runs the edit and copies any commit rejection to the main window's
 * status text.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public sealed class MobileDesignerToolbar : UserControl
{
    private MobilePageDesignerViewModel? _designer;
    /// <summary>
    /// One toggle serves as both Lock and Unlock, depending on which action LockAction picks at
    /// that moment.
    /// </summary>
    private readonly ToggleButton _lock = new();
    /// <summary>
    /// Lets UpdateState reach every edit button; Add throws if ToolbarItems repeats an edit.
    /// </summary>
    private readonly Dictionary<MobileDesignerEdit, Button> _buttons = [];

    public MobileDesignerToolbar()
    {
        Name = "MobileAuthoringToolbar";
        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        PrepareButton(_lock, "LockSelectionButton", "Lock controls", Icon("Lock"));
        _lock.Click += (_, _) => Execute(LockAction());
        row.Children.Add(_lock);
        AddSeparator(row);
        foreach (var (edit, label) in MobileDesignerEditCommands.ToolbarItems)
        {
            // These edits each open a new visual group, so a separator is placed before them.
            if (edit is MobileDesignerEdit.Delete or MobileDesignerEdit.PrimaryStart or
                MobileDesignerEdit.ResetLayout or MobileDesignerEdit.FillWidth or MobileDesignerEdit.AlignStart)
                AddSeparator(row);
            var button = new Button();
            PrepareButton(button, $"{edit}Button", label, ActionIcon(edit, button));
            button.Click += (_, _) => Execute(edit);
            _buttons.Add(edit, button);
            row.Children.Add(button);
        }
        Content = row;
        DataContextChanged += (_, _) => Bind();
        AttachedToVisualTree += (_, _) => Bind();
        DetachedFromVisualTree += (_, _) => Unbind();
        // At this point no designer is bound, so every button takes whatever CanExecute reports
        // for a null designer.
        UpdateState();
    }

    private static SystemSymbolIcon Icon(string symbol) => new() { Symbol = symbol, Width = 16, Height = 16 };

    private static Control ActionIcon(MobileDesignerEdit edit, Button foregroundSource)
    {
        Control GroupArrow(bool start)
        {
            var arrow = Icon(start ? "ChevronDoubleUp" : "ChevronDoubleDown");
            arrow.Width = 14;
            Grid.SetColumn(arrow, 1);
            return arrow;
        }
        if (edit == MobileDesignerEdit.FillWidth)
            return DesignerToolbarIcons.CreateFillIcon(DesignerLayoutAxis.Horizontal, foregroundSource);
        if (edit is MobileDesignerEdit.PrimaryEnd or MobileDesignerEdit.SecondaryEnd or
            MobileDesignerEdit.PrimaryStart or MobileDesignerEdit.SecondaryStart)
        {
            var primary = edit is MobileDesignerEdit.PrimaryEnd or MobileDesignerEdit.PrimaryStart;
            var start = edit is MobileDesignerEdit.PrimaryStart or MobileDesignerEdit.SecondaryStart;
            // Column 0 holds the P or S letter and column 1 holds the arrow; for example,
            // SecondaryStart gives "S" beside ChevronDoubleUp.
            var grid = new Grid { ColumnDefinitions = new("7,14") };
            grid.Children.Add(new TextBlock { Text = primary ? "P" : "S", FontSize = 9, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
            grid.Children.Add(GroupArrow(start));
            return grid;
        }
        // Delete and any edit not listed here fall through to the "Delete" symbol.
        return Icon(edit switch
        {
            MobileDesignerEdit.Earlier => "ChevronUp",
            MobileDesignerEdit.Later => "ChevronDown",
            MobileDesignerEdit.FitContent => "FixedWidth",
            MobileDesignerEdit.AlignStart => "AlignLeft",
            MobileDesignerEdit.AlignCentre => "AlignCentreHorizontal",
            MobileDesignerEdit.AlignEnd => "AlignRight",
            MobileDesignerEdit.ResetLayout => "Refresh",
            _ => "Delete"
        });
    }

    private static void PrepareButton(Button button, string name, string label, Control icon)
    {
        button.Name = name;
        button.Content = icon;
        button.Classes.Add("mobileDesignerAction");
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
    }

    private static void AddSeparator(Panel row)
    {
        var separator = new Border { Width = 1, Height = 20, Margin = new(6, 3), Opacity = 0.45 };
        // A resource observable keeps the separator colour in step when the DesignerControlBorder
        // resource changes.
        separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("DesignerControlBorder"));
        row.Children.Add(separator);
    }

    private void Bind()
    {
        // Dropping the previous subscriptions first means repeated calls from both events never
        // subscribe twice or leave an old view model attached.
        Unbind();
        _designer = DataContext as MobilePageDesignerViewModel;
        if (_designer is not null)
        {
            _designer.SelectionChanged += UpdateState;
            _designer.LayoutChanged += UpdateState;
            _designer.ScenarioChanged += UpdateState;
            _designer.PropertyChanged += OnDesignerPropertyChanged;
        }
        UpdateState();
    }

    private void Unbind()
    {
        if (_designer is null) return;
        _designer.SelectionChanged -= UpdateState;
        _designer.LayoutChanged -= UpdateState;
        _designer.ScenarioChanged -= UpdateState;
        _designer.PropertyChanged -= OnDesignerPropertyChanged;
        _designer = null;
        UpdateState();
    }

    /// <summary>
    /// If Lock can't run, Unlock is chosen even when it can't run either; UpdateState then disables
    /// the toggle.
    /// </summary>
    private MobileDesignerEdit LockAction() => MobileDesignerEditCommands.CanExecute(_designer, MobileDesignerEdit.Lock)
        ? MobileDesignerEdit.Lock
        : MobileDesignerEdit.Unlock;

    private void OnDesignerPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(MobilePageDesignerViewModel.HasPendingInspectorEdit))
            UpdateState();
    }

    private void Execute(MobileDesignerEdit edit)
    {
        // State may have changed since the buttons were last refreshed, so an edit that is no
        // longer allowed only refreshes them.
        if (_designer is null || !MobileDesignerEditCommands.CanExecute(_designer, edit))
        {
            UpdateState();
            return;
        }
        MobileDesignerEditCommands.Execute(_designer, edit);
        // The rejection message reaches the status bar only when a MainWindow ancestor has a
        // MainWindowViewModel as its DataContext; otherwise it is not shown.
        if (_designer.CommitRejection.Length > 0 && this.FindAncestorOfType<MainWindow>()?.DataContext is MainWindowViewModel main)
            main.StatusText = _designer.CommitRejection;
        UpdateState();
    }

    private void UpdateState()
    {
        var lockAction = LockAction();
        _lock.IsEnabled = MobileDesignerEditCommands.CanExecute(_designer, lockAction);
        // Checked means locked: when Unlock is both chosen and runnable, the toggle shows as
        // pressed; when disabled it is never checked.
        _lock.IsChecked = _lock.IsEnabled && lockAction == MobileDesignerEdit.Unlock;
        var lockLabel = lockAction == MobileDesignerEdit.Unlock ? "Unlock controls" : "Lock controls";
        AutomationProperties.SetName(_lock, lockLabel);
        ToolTip.SetTip(_lock, lockLabel);
        foreach (var (action, button) in _buttons)
        {
            button.IsEnabled = MobileDesignerEditCommands.CanExecute(_designer, action);
            // The XOR swaps the icon in right-to-left scenarios: AlignStart with RightToLeft gives
            // true != true, false, so "AlignRight"; with no designer the direction test is false
            // and left-to-right icons are used.
            if (action is MobileDesignerEdit.AlignStart or MobileDesignerEdit.AlignEnd &&
                button.Content is SystemSymbolIcon alignment)
                alignment.Symbol = (action == MobileDesignerEdit.AlignStart) != (_designer?.EditingScenario.Direction == Telsaren.Mobile.Layout.MobileLayoutDirection.RightToLeft)
                    ? "AlignLeft"
                    : "AlignRight";
            // Each action came from ToolbarItems, so exactly one match exists.
            var label = MobileDesignerEditCommands.ToolbarItems.Single(item => item.Item1 == action).Item2;
            var description = MobileDesignerEditCommands.MovePreviewDescription(_designer, action);
            // When a move preview description exists, it appears on a second line under the label.
            ToolTip.SetTip(button, description is null ? label : $"{label}\n{description}");
        }
    }
}
