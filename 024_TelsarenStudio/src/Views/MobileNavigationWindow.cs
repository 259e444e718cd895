/*
 * Builds an editor window for a project's mobile navigation: the app structure (single page, page
 * stack or bottom tabs), the page each screen opens, and, for tabs, their labels, icons, order and
 * first tab. Every edit goes through the view model; after a change the window discards and
 * rebuilds all its controls from the project's current navigation document. The shared fields
 * `_session`, `_pendingStructure`, `_retainedTab` and `_error` carry the selection, a pending
 * switch away from tabs, and the last failure message across rebuilds. `_building` makes selection
 * handlers ignore events raised while Rebuild is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public sealed class MobileNavigationWindow : Window
{
    /// <summary>
    /// Extra last entry in each page chooser; picking it creates a page instead of choosing an
    /// existing one.
    /// </summary>
    private const string NewPageItem = "New Page…";
    private readonly MainWindowViewModel _vm;
    private readonly TelsarenProject _project;
    /// <summary>
    /// When set, this replaces the system symbol dialog. It receives the current symbol name and
    /// returns the chosen name, or null to cancel.
    /// </summary>
    internal Func<string, Task<string?>>? PickSymbol { get; set; }
    private readonly StackPanel _body = new() { Spacing = 14 };
    /// <summary>
    /// Holds which tab is highlighted. It lives outside the rebuilt controls, so the selection
    /// survives each Rebuild.
    /// </summary>
    private readonly MobileNavigationDesignerSessionState _session = new();
    /// <summary>
    /// Structure the user asked to switch to while the root is still a tab group. It stays set
    /// until they pick a tab to keep, cancel, or reselect tabs.
    /// </summary>
    private MobileNavigationNodeKind? _pendingStructure;
    /// <summary>
    /// Tab kept when leaving tabs. It is passed to SetMobileRoot on every structure change, not
    /// only switches away from tabs.
    /// </summary>
    private Guid? _retainedTab;
    /// <summary>
    /// Failure text from the last view-model change. A later successful change clears it.
    /// </summary>
    private string? _error;
    private bool _building;

    public MobileNavigationWindow(MainWindowViewModel vm, TelsarenProject project)
    {
        _vm = vm;
        _project = project;
        Title = project.Name + " — Navigation";
        Width = 560;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Row 0 takes all spare height for the scrolling body. Row 1 fits the Close button to its
        // content.
        var root = new Grid { Margin = new Avalonia.Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var scroll = new ScrollViewer { Content = _body };
        root.Children.Add(scroll);
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        Grid.SetRow(close, 1);
        root.Children.Add(close);
        Content = root;
        Rebuild();
    }

    private void Rebuild()
    {
        _building = true;
        // Controls are never patched in place. Each rebuild starts empty and reflects the document
        // as it is now.
        _body.Children.Clear();
        var navigation = _project.Metadata.MobileNavigation;
        if (navigation?.Root.Kind == MobileNavigationNodeKind.TabGroup)
        {
            // Keeps the selection only if it still names a top-level tab, for example after a
            // delete or a structure change. Otherwise the root becomes selected.
            if (navigation.Root.Children.All(tab => tab.Id != _session.SelectedNodeId))
                _session.SelectedNodeId = navigation.Root.Id;
        }
        else
        {
            // Without tabs there is nothing to pick, so the selection follows the root, or is null
            // when no navigation exists yet.
            _session.SelectedNodeId = navigation?.Root.Id;
        }
        _body.Children.Add(new TextBlock { Text = "Navigation", FontSize = 18 });
        _body.Children.Add(new TextBlock
        {
            Text = navigation is null
                ? "Choose how people move through your app to set up its navigation."
                : "Choose how people move through your app, and which page each screen shows.",
            TextWrapping = TextWrapping.Wrap
        });

        AddStructureChooser(navigation);

        if (navigation?.Root.Kind == MobileNavigationNodeKind.TabGroup)
        {
            AddTabsEditor(navigation);
        }
        else
        {
            var startPage = navigation?.GetStartPageNode();
            if (startPage is not null) AddRootPageEditor(navigation!.Root.Kind, startPage);
        }

        // The stored error is shown after the editors and before validation notices, so a failed
        // edit stays visible until a later change succeeds.
        if (_error is not null) AddError(_error);
        var notices = navigation?.ValidateReferences(_project, _vm.CurrentSolution?.SharedImageAssets);
        if (notices is not null) foreach (var error in notices.Select(error => error.Message)) AddError(error);
        _building = false;
    }

    private void AddStructureChooser(MobileNavigationDocument? document)
    {
        _body.Children.Add(new TextBlock { Text = "App structure", FontWeight = FontWeight.Bold });
        // With no document, -1 stands in as a kind no entry matches, so any pick counts as a
        // change.
        var current = document?.Root.Kind ?? (MobileNavigationNodeKind)(-1);
        var structures = new[]
        {
            (MobileNavigationNodeKind.SinglePage, "Single page"),
            (MobileNavigationNodeKind.PageStack, "Pages with a Back button"),
            (MobileNavigationNodeKind.TabGroup, "Bottom tabs")
        };
        // A pending choice wins, so the combo keeps showing the structure the user picked. With no
        // navigation yet, it shows the page stack.
        var shown = _pendingStructure ?? (document is null ? MobileNavigationNodeKind.PageStack : current);
        var mode = new ComboBox
        {
            IsEnabled = !_vm.IsSolutionReadOnly,
            ItemsSource = structures.Select(structure => structure.Item2).ToArray(),
            SelectedIndex = Array.FindIndex(structures, structure => structure.Item1 == shown)
        };
        mode.SelectionChanged += (_, _) =>
        {
            if (_building || mode.SelectedIndex < 0) return;
            var target = structures[mode.SelectedIndex].Item1;
            // Reselecting the current structure only needs to undo a pending switch. Otherwise
            // nothing changes.
            if (target == current)
            {
                if (_pendingStructure is not null)
                {
                    _pendingStructure = null;
                    Rebuild();
                }
                return;
            }
            // Leaving tabs would drop all but one tab, so the switch waits until the user picks
            // which tab to keep.
            if (current == MobileNavigationNodeKind.TabGroup)
            {
                _pendingStructure = target;
                Rebuild();
                return;
            }
            Apply(() => _vm.SetMobileRoot(_project, target, _retainedTab));
        };
        _body.Children.Add(mode);

        // The keep-a-tab prompt appears only while a switch is pending and the root is still a tab
        // group.
        if (_pendingStructure is not { } pending || document?.Root.Kind != MobileNavigationNodeKind.TabGroup) return;
        var tabs = document.Root.Children;
        _body.Children.Add(new TextBlock
        {
            Text = "Changing away from tabs keeps one tab's pages. Choose the tab to keep:",
            TextWrapping = TextWrapping.Wrap
        });
        var retain = new ComboBox
        {
            ItemsSource = tabs.Select(tab => tab.Header).ToArray(),
            SelectedIndex = tabs.FindIndex(tab => tab.Id == _retainedTab)
        };
        retain.SelectionChanged += (_, _) =>
        {
            if (_building || retain.SelectedIndex < 0) return;
            // Picking a tab commits the pending switch at once. `pending` was captured when the
            // controls were built.
            _retainedTab = tabs[retain.SelectedIndex].Id;
            _pendingStructure = null;
            Apply(() => _vm.SetMobileRoot(_project, pending, _retainedTab));
        };
        _body.Children.Add(retain);
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => { _pendingStructure = null; Rebuild(); };
        _body.Children.Add(cancel);
    }

    private void AddTabsEditor(MobileNavigationDocument document)
    {
        var tabs = document.Root.Children;
        _body.Children.Add(new TextBlock { Text = "Tabs", FontWeight = FontWeight.Bold });
        _body.Children.Add(new TextBlock
        {
            Text = "Each tab shows its own page. The label appears in the bar at the bottom of the screen.",
            TextWrapping = TextWrapping.Wrap
        });
        foreach (var tab in tabs) _body.Children.Add(CreateTabRow(document, tab));
        // Adding is limited to five tabs. With four tabs the button is enabled; with five it is
        // disabled.
        var add = new Button { Content = "Add Tab", IsEnabled = tabs.Count < 5 && !_vm.IsSolutionReadOnly };
        add.Click += (_, _) =>
        {
            // The IDs are taken before adding, so the new tab can be found afterwards as the only
            // ID not in this set.
            var existing = tabs.Select(tab => tab.Id).ToHashSet();
            if (Run(() => _vm.AddMobileTab(_project)))
            {
                var tab = _project.Metadata.MobileNavigation!.Root.Children.FirstOrDefault(tab => !existing.Contains(tab.Id));
                if (tab is not null) _session.SelectedNodeId = tab.Id;
            }
            // Rebuilds even on failure, so the error from Run is shown.
            Rebuild();
        };
        _body.Children.Add(add);
    }

    private Border CreateTabRow(MobileNavigationDocument document, MobileNavigationNode tab)
    {
        var index = document.Root.Children.IndexOf(tab);
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = $"Tab {index + 1}", FontWeight = FontWeight.Bold });
        AddText(panel, "Label", tab.Header, value => Update(tab.Id, target => target.Header = value));
        // The tab's first child is the content node whose page the chooser edits.
        AddPageChooser(panel, tab.Children[0], "Opens");
        AddIconPicker(panel, tab);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(actions);
        AddButton(actions, document.Root.InitialTabId == tab.Id ? "Opens first ✓" : "Make this open first",
            () => _vm.SetInitialMobileTab(_project, tab.Id), document.Root.InitialTabId != tab.Id);
        AddButton(actions, "↑", () => _vm.MoveMobileTab(_project, tab.Id, index - 1), index > 0);
        AddButton(actions, "↓", () => _vm.MoveMobileTab(_project, tab.Id, index + 1), index < document.Root.Children.Count - 1);
        // Delete is enabled only with more than two tabs, so at least two always remain after it.
        AddButton(actions, "Delete", () => _vm.DeleteMobileTab(_project, tab.Id), document.Root.Children.Count > 2);
        var selected = _session.SelectedNodeId == tab.Id;
        var border = new Border
        {
            Child = panel,
            Padding = new Avalonia.Thickness(10),
            CornerRadius = new Avalonia.CornerRadius(8),
            BorderThickness = new Avalonia.Thickness(selected ? 2 : 1),
            BorderBrush = selected && this.TryFindResource("SystemAccentColor", ActualThemeVariant, out var color)
                ? new SolidColorBrush((Color)color!)
                : Brushes.Transparent
        };
        border.PointerPressed += (_, _) =>
        {
            // Clicking an already selected tab does nothing, which avoids a needless rebuild.
            if (_session.SelectedNodeId != tab.Id) SelectNode(tab.Id);
        };
        return border;
    }

    private void AddRootPageEditor(MobileNavigationNodeKind rootKind, MobileNavigationNode startPage)
    {
        _body.Children.Add(new TextBlock { Text = "Start page", FontWeight = FontWeight.Bold });
        _body.Children.Add(new TextBlock
        {
            Text = rootKind == MobileNavigationNodeKind.PageStack
                ? "Your app opens this page. People return to it with the Back button."
                : "Your app opens this page.",
            TextWrapping = TextWrapping.Wrap
        });
        AddPageChooser(_body, startPage, "Page");
    }

    private void AddPageChooser(StackPanel panel, MobileNavigationNode content, string label)
    {
        panel.Children.Add(new TextBlock { Text = label });
        // Only mobile pages built into the application are offered. A node whose page is not among
        // them shows no selection, index -1.
        var pages = _project.Sources.Where(source => source.Kind == SourceKind.MobilePage
            && source.BuildScope == SourceBuildScope.Application).ToArray();
        var items = pages.Select(source => source.Name).ToList();
        items.Add(NewPageItem);
        var chooser = new ComboBox
        {
            IsEnabled = !_vm.IsSolutionReadOnly,
            ItemsSource = items,
            SelectedIndex = Array.FindIndex(pages, source => Guid.Parse(source.Id) == content.SourceId)
        };
        chooser.SelectionChanged += (_, _) =>
        {
            if (_building || chooser.SelectedIndex < 0) return;
            // The New Page entry comes right after the real pages. With three pages its index is
            // 3, equal to `pages.Length`.
            if (chooser.SelectedIndex == pages.Length)
                Apply(() => _vm.AssignNewMobilePage(_project, content.Id));
            else
                Apply(() => Update(content.Id, node => node.SourceId = Guid.Parse(pages[chooser.SelectedIndex].Id)));
        };
        panel.Children.Add(chooser);
    }

    private void AddIconPicker(StackPanel panel, MobileNavigationNode node)
    {
        panel.Children.Add(new TextBlock { Text = "Icon (optional)" });
        var choices = new List<TabIconChoice>
        {
            new("None", ""),
            new("Choose System Symbol…", null)
        };
        if (MobileNavigationIcons.TryGetSymbol(node.Icon, out var symbol))
            choices.Add(new TabIconChoice($"Symbol: {symbol.DisplayName}", node.Icon));
        var imageAssets = _project.ImageAssets.Select(asset => asset.LogicalPath);
        var sharedImageAssets = _vm.CurrentSolution?.SharedImageAssets.Select(asset => asset.LogicalPath)
            ?? Array.Empty<string>();
        // Project and shared assets are merged, ignoring case, so a path found in both appears
        // once.
        var assets = imageAssets.Concat(sharedImageAssets).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        choices.AddRange(assets.Select(path => new TabIconChoice($"Picture: {path}", path)));
        // An icon that matches no entry gets its own entry, so First below always finds the
        // current value.
        if (choices.All(choice => !string.Equals(choice.Reference, node.Icon, StringComparison.OrdinalIgnoreCase)))
            choices.Add(new TabIconChoice($"Missing picture: {node.Icon}", node.Icon));

        var icon = new ComboBox
        {
            IsEnabled = !_vm.IsSolutionReadOnly,
            ItemsSource = choices,
            SelectedItem = choices.First(choice => string.Equals(choice.Reference, node.Icon, StringComparison.OrdinalIgnoreCase))
        };
        icon.SelectionChanged += async (_, _) =>
        {
            if (_building || icon.SelectedItem is not TabIconChoice choice) return;
            // Any entry with a reference is stored as it is. "None" stores an empty string.
            if (choice.Reference is not null)
            {
                Apply(() => Update(node.Id, target => target.Icon = choice.Reference));
                return;
            }
            var current = symbol?.Name ?? "None";
            string? selected;
            if (PickSymbol is not null)
            {
                selected = await PickSymbol(current);
            }
            else
            {
                var picker = new SystemSymbolPickerDialog(current);
                await picker.ShowDialog(this);
                // Closing the dialog without confirming counts as no choice.
                selected = picker.Confirmed ? picker.SelectedSymbol : null;
            }
            // Symbols are stored with a "symbol:" prefix. On cancel, the rebuild moves the combo
            // off the picker entry back to the stored icon.
            if (selected is not null) Apply(() => Update(node.Id, target => target.Icon = $"symbol:{selected}"));
            else Rebuild();
        };
        panel.Children.Add(icon);
    }

    /// <summary>
    /// Selects a tab and returns true only when the root is a tab group and the ID is one of its
    /// top-level tabs. Otherwise it changes nothing.
    /// </summary>
    internal bool SelectNode(Guid nodeId)
    {
        var document = _project.Metadata.MobileNavigation;
        if (document?.Root.Kind != MobileNavigationNodeKind.TabGroup
            || document.Root.Children.All(tab => tab.Id != nodeId))
            return false;
        _session.SelectedNodeId = nodeId;
        Rebuild();
        return true;
    }

    internal Guid? SelectedNodeId => _session.SelectedNodeId;
    internal void Refresh() => Rebuild();

    /// <summary>
    /// Edits one node by ID through the view model. Single throws unless exactly one node in the
    /// document has that ID.
    /// </summary>
    private bool Update(Guid id, Action<MobileNavigationNode> edit) =>
        _vm.EditMobileNavigation(_project, document =>
        {
            var target = document.Nodes().Single(candidate => candidate.Id == id);
            edit(target);
            return true;
        });
    private bool Run(Func<bool> change)
    {
        var result = change();
        // On failure the view model's status text becomes the error shown on the next Rebuild. On
        // success it clears any old error.
        _error = result ? null : _vm.StatusText;
        return result;
    }

    /// <summary>
    /// Used for every edit whose result should redraw the window, so the controls reflect the
    /// updated document.
    /// </summary>
    private void Apply(Func<bool> change)
    {
        Run(change);
        Rebuild();
    }
    private void AddError(string message) => _body.Children.Add(new TextBlock
    {
        Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.IndianRed
    });
    private void AddButton(StackPanel panel, string title, Func<bool> action, bool enabled = true)
    {
        // Read-only solutions disable every action button, whatever `enabled` says.
        var button = new Button { Content = title, IsEnabled = enabled && !_vm.IsSolutionReadOnly };
        button.Click += (_, _) => Apply(action);
        panel.Children.Add(button);
    }
    private void AddText(StackPanel panel, string title, string text, Func<string, bool> commit)
    {
        panel.Children.Add(new TextBlock { Text = title });
        var box = new TextBox { Text = text, IsReadOnly = _vm.IsSolutionReadOnly };
        var failure = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        // Text is committed only when focus leaves and the text differs from the last committed
        // value, not on every keystroke.
        box.LostFocus += (_, _) =>
        {
            if (box.Text == text) { failure.IsVisible = false; return; }
            // On success, `text` becomes the new value to compare against. On failure the box goes
            // back to it and the status text shows under the box, not via `_error`.
            if (commit(box.Text ?? "")) { text = box.Text ?? ""; failure.IsVisible = false; }
            else { box.Text = text; failure.Text = _vm.StatusText; failure.IsVisible = true; }
        };
        panel.Children.Add(box);
        panel.Children.Add(failure);
    }

    private sealed record TabIconChoice(string Label, string? Reference)
    {
        /// <summary>
        /// ComboBox shows items through ToString, so the label is what appears in the icon list.
        /// </summary>
        public override string ToString() => Label;
    }
}
