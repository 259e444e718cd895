/*
 * Edits a toolbar layout kept as text in a SourceFile: the text is deserialized into a
 * ToolbarDocument, which is shown as a preview, a list of ordered item rows and an inspector, and
 * all of them are rebuilt whenever the source, the project's other sources, the app theme or the
 * preview controls change. Controls are looked up by name on demand, and a marker style class
 * added to each control records that its handlers are attached, so repeated load and DataContext
 * events never wire a handler twice. Subscribe binds the view to an ItemTabViewModel: it hooks
 * that tab's SourceFile and the project's other sources, loads the document and then calls
 * RebuildAll. The inspector column width and the preview width come from PreferencesService when
 * the view loads and are written back when it leaves the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Telsaren.Studio.Views
{
    public partial class ToolbarEditorView : UserControl, IMenuToolbarClipboardEditor
    {
        private const double DefaultInspectorWidth = 320;
        /// <summary>
        /// Lower bound for the inspector (third grid column) width, enforced both when preferences
        /// are applied and when they are saved.
        /// </summary>
        private const double MinInspectorWidth = 260;
        /// <summary>
        /// Lower bound for the preview slider; for example, a stored width of 100 is raised to 240.
        /// </summary>
        private const double MinPreviewWidth = 240;
        private Grid? _layoutGrid;
        private CommandBar? _actionCommandBar;
        private CommandBarButton? _deleteToolbarItemCommand;
        private CommandBarButton? _moveToolbarItemEarlierCommand;
        private CommandBarButton? _moveToolbarItemLaterCommand;
        private Slider? _previewWidthSlider;
        private TextBlock? _previewWidthText;
        private CheckBox? _showOverflow;
        private Border? _previewBorder;
        private Border? _orderedItemsBorder;
        private ToolbarCommandBarPreview? _commandBarPreview;
        private StackPanel? _itemRows;
        private StackPanel? _inspector;
        /// <summary>
        /// The view model whose SourceFile and project sources are hooked; null while unsubscribed.
        /// </summary>
        private ItemTabViewModel? _subscribedVm;
        /// <summary>
        /// The SourceFile last loaded, compared in Subscribe to decide whether the selection can
        /// carry over to a new view model.
        /// </summary>
        private SourceFile? _loadedSourceFile;
        private MainWindowViewModel? _mainVm;
        private ToolbarDocument _document = new();
        /// <summary>
        /// Id of the selected item; null means no item is selected, which disables the delete
        /// command.
        /// </summary>
        private string? _selectedItemId;
        private string? _draggedItemId;
        private string? _dragStartLayout;
        /// <summary>
        /// While true, OnSourceFilePropertyChanged ignores every change on the edited source.
        /// </summary>
        private bool _suppressSourceReload = false;
        /// <summary>
        /// Set while UpdatePreviewWidthMaximum moves the slider itself, so those programmatic value
        /// changes are not stored as the user's chosen width.
        /// </summary>
        private bool _suppressPreviewPreference = false;
        /// <summary>
        /// False until ApplyPreferences has computed the preferred width, which keeps the slider
        /// handler from persisting values before then.
        /// </summary>
        private bool _previewPreferencesApplied = false;
        private bool _preserveInspectorDuringMutation = false;
        /// <summary>
        /// Becomes true once the primary commands have been aligned; until then every layout pass
        /// of the bar retries the alignment.
        /// </summary>
        private bool _actionCommandsAligned;
        /// <summary>
        /// The width the user chose, kept apart from the slider value: the slider may be clamped
        /// narrower while space is tight, and this value restores the chosen width once the area
        /// widens.
        /// </summary>
        private double _preferredPreviewWidth = 720;
        /// <summary>
        /// Kept so the exact delegate can be detached from Application.Current later.
        /// </summary>
        private EventHandler? _themeChangedHandler;

        public ToolbarEditorView()
        {
            InitializeComponent();
            // Lets the view take focus itself, which the save path uses to pull focus off a
            // TextBox.
            Focusable = true;
        }

        /// <summary>
        /// The explicit interface members forward to the class's own async clipboard methods.
        /// </summary>
        Task<bool> IMenuToolbarClipboardEditor.CopySelectionAsync() => CopySelectionAsync();
        Task<bool> IMenuToolbarClipboardEditor.CutSelectionAsync() => CutSelectionAsync();
        Task<bool> IMenuToolbarClipboardEditor.PasteSelectionAsync() => PasteSelectionAsync();

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Save (Ctrl+S, Cmd+S on macOS) saves the solution here too; the field being edited
            // commits first (it commits on losing focus), so the saved layout holds its text.
            if (MainWindow.IsSaveGesture(e.Key, e.KeyModifiers, OperatingSystem.IsMacOS()) && _mainVm is not null)
            {
                e.Handled = true;
                if (e.Source is TextBox) Focus();
                // The save runs fire-and-forget; its task is discarded.
                _ = _mainVm.SaveSolutionCommand.ExecuteAsync(null);
                return;
            }

            // Delete or Backspace with no modifiers removes the selected item, but only when the
            // key came from outside a TextBox, so Backspace still edits text.
            if ((e.Key == Key.Delete || e.Key == Key.Back) &&
                e.KeyModifiers == KeyModifiers.None &&
                e.Source is not TextBox &&
                _selectedItemId is not null)
            {
                DeleteSelected();
                e.Handled = true;
                return;
            }

            base.OnKeyDown(e);
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // Controls are found before ApplyPreferences runs, since it reads the grid and the
            // slider.
            EnsureControls();
            ApplyPreferences();
            SubscribeThemeChanged();
            if (DataContext is ItemTabViewModel vm) Subscribe(vm);
            // The main view model comes from the window's DataContext; while it is null the save
            // gesture is not handled here and falls through to the base handler.
            if (TopLevel.GetTopLevel(this) is Window window &&
                window.DataContext is MainWindowViewModel mainVm)
                _mainVm = mainVm;
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            EnsureControls();
            // Subscribe returns early for the view model already bound, so repeated DataContext
            // notifications do not reload the document.
            if (DataContext is ItemTabViewModel vm) Subscribe(vm);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            ReleaseLoadedResources();
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Persists the layout preferences, drops all source subscriptions and detaches the theme
        /// handler; a second call only saves again and finds nothing left to detach.
        /// </summary>
        internal void ReleaseLoadedResources()
        {
            SavePreferences();
            Unsubscribe();
            if (_themeChangedHandler is not null && Application.Current is not null)
                Application.Current.ActualThemeVariantChanged -= _themeChangedHandler;
            _themeChangedHandler = null;
        }

        /// <summary>
        /// True from SubscribeThemeChanged until ReleaseLoadedResources.
        /// </summary>
        internal bool IsThemeChangeSubscribed => _themeChangedHandler is not null;

        private void EnsureControls()
        {
            // The ??= form looks up only controls still missing, so this method can run from
            // OnLoaded, OnDataContextChanged and ApplyPreferences.
            _layoutGrid ??= this.FindControl<Grid>("EditorLayoutGrid");
            _actionCommandBar ??= this.FindControl<CommandBar>("ActionCommandBar");
            _deleteToolbarItemCommand ??= this.FindControl<CommandBarButton>("DeleteToolbarItemCommand");
            _moveToolbarItemEarlierCommand ??= this.FindControl<CommandBarButton>("MoveToolbarItemEarlierCommand");
            _moveToolbarItemLaterCommand ??= this.FindControl<CommandBarButton>("MoveToolbarItemLaterCommand");
            _previewWidthSlider ??= this.FindControl<Slider>("PreviewWidthSlider");
            _previewWidthText ??= this.FindControl<TextBlock>("PreviewWidthText");
            _showOverflow ??= this.FindControl<CheckBox>("ShowOverflowCheckBox");
            _previewBorder ??= this.FindControl<Border>("PreviewBorder");
            _orderedItemsBorder ??= this.FindControl<Border>("OrderedItemsBorder");
            _itemRows ??= this.FindControl<StackPanel>("ItemRows");
            _inspector ??= this.FindControl<StackPanel>("InspectorPanel");

            if (_actionCommandBar is not null && !_actionCommandBar.Classes.Contains("wired"))
            {
                // Alignment is first tried with the template's name scope; if that reports
                // failure, LayoutUpdated keeps retrying against the bar itself until it succeeds.
                _actionCommandBar.TemplateApplied += (_, e) =>
                    _actionCommandsAligned = ToolbarCommandBarLayout.AlignPrimaryCommandsToLeadingEdge(e.NameScope);
                _actionCommandBar.LayoutUpdated += (_, _) =>
                {
                    if (!_actionCommandsAligned)
                        _actionCommandsAligned = ToolbarCommandBarLayout.AlignPrimaryCommandsToLeadingEdge(_actionCommandBar);
                };
                // Clears the selection and rebuilds every panel.
                WireActionCommand("ShowToolbarPropertiesCommand", () =>
                {
                    _selectedItemId = null;
                    RebuildAll();
                });
                WireActionCommand("AddButtonItemCommand", () => AddItem(ToolbarNodeKind.Button));
                WireActionCommand("AddToggleItemCommand", () => AddItem(ToolbarNodeKind.ToggleButton));
                WireActionCommand("AddMenuItemCommand", () => AddItem(ToolbarNodeKind.MenuButton));
                WireActionCommand("AddSplitButtonItemCommand", () => AddItem(ToolbarNodeKind.SplitButton));
                WireActionCommand("AddSegmentedButtonItemCommand", () => AddItem(ToolbarNodeKind.SegmentedButton));
                WireActionCommand("AddLabelItemCommand", () => AddItem(ToolbarNodeKind.Label));
                WireActionCommand("AddSearchFieldItemCommand", () => AddItem(ToolbarNodeKind.SearchField));
                WireActionCommand("AddSeparatorItemCommand", () => AddItem(ToolbarNodeKind.Separator));
                WireActionCommand("AddFixedSpaceItemCommand", () => AddItem(ToolbarNodeKind.FixedSpace));
                WireActionCommand("AddFlexibleSpaceItemCommand", () => AddItem(ToolbarNodeKind.FlexibleSpace));
                WireActionCommand("DeleteToolbarItemCommand", DeleteSelected);
                WireActionCommand("MoveToolbarItemEarlierCommand", () => MoveSelected(-1));
                WireActionCommand("MoveToolbarItemLaterCommand", () => MoveSelected(1));
                _actionCommandBar.Classes.Add("wired");
            }

            if (_previewWidthSlider is not null && !_previewWidthSlider.Classes.Contains("wired"))
            {
                _previewWidthSlider.Classes.Add("wired");
                // Every value change rebuilds the preview, but the width is stored and saved only
                // for changes made outside UpdatePreviewWidthMaximum and after preferences have
                // been applied.
                _previewWidthSlider.PropertyChanged += (_, args) =>
                {
                    if (args.Property == RangeBase.ValueProperty)
                    {
                        RebuildPreview();
                        if (!_suppressPreviewPreference && _previewPreferencesApplied)
                        {
                            _preferredPreviewWidth = _previewWidthSlider.Value;
                            SavePreviewWidthPreference();
                        }
                    }
                };
            }

            if (_orderedItemsBorder is not null && !_orderedItemsBorder.Classes.Contains("preview-width-wired"))
            {
                _orderedItemsBorder.Classes.Add("preview-width-wired");
                // The ordered-items area sets the available width, so each resize recomputes the
                // slider maximum and value.
                _orderedItemsBorder.SizeChanged += (_, args) =>
                    UpdatePreviewWidthMaximum(args.NewSize.Width);
            }

            if (_showOverflow is not null && !_showOverflow.Classes.Contains("wired"))
            {
                _showOverflow.Classes.Add("wired");
                _showOverflow.IsCheckedChanged += (_, _) => RebuildPreview();
            }

            if (_itemRows is not null && !_itemRows.Classes.Contains("drag-wired"))
            {
                _itemRows.Classes.Add("drag-wired");
                _itemRows.PointerMoved += OnItemRowsPointerMoved;
                _itemRows.PointerReleased += OnItemRowsPointerReleased;
                // Losing pointer capture ends any drag in progress through FinishDrag, just as a
                // pointer release does.
                _itemRows.PointerCaptureLost += (_, _) => FinishDrag();
            }
        }

        private void WireActionCommand(string name, Action action)
        {
            // A button name not found in the view is skipped, with nothing wired.
            if (this.FindControl<CommandBarButton>(name) is { } command)
                command.Click += (_, _) => action();
        }

        private void SubscribeThemeChanged()
        {
            // The guard keeps a single handler attached; each theme change rebuilds all panels.
            if (_themeChangedHandler is not null || Application.Current is null) return;
            _themeChangedHandler = (_, _) => RebuildAll();
            Application.Current.ActualThemeVariantChanged += _themeChangedHandler;
        }

        private void ApplyPreferences()
        {
            EnsureControls();
            var preferences = PreferencesService.Load();
            // The inspector is column index 2, so grids with fewer than three columns are left
            // alone; a stored width below 260 is raised to 260.
            if (_layoutGrid is not null && _layoutGrid.ColumnDefinitions.Count >= 3)
            {
                _layoutGrid.ColumnDefinitions[2].Width = new GridLength(
                    Math.Max(MinInspectorWidth, preferences.ToolbarEditorInspectorWidth));
                _layoutGrid.ColumnDefinitions[2].MinWidth = MinInspectorWidth;
            }

            if (_previewWidthSlider is not null)
            {
                // Cleared during the update so slider changes triggered here are not saved; a
                // non-finite stored width falls back to 240.
                _previewPreferencesApplied = false;
                _preferredPreviewWidth = double.IsFinite(preferences.ToolbarEditorPreviewWidth)
                    ? Math.Max(MinPreviewWidth, preferences.ToolbarEditorPreviewWidth)
                    : MinPreviewWidth;
                UpdatePreviewWidthMaximum(_orderedItemsBorder?.Bounds.Width ?? 0);
                _previewPreferencesApplied = true;
            }
        }

        private void SavePreferences()
        {
            // Loads the current preferences and rewrites only these fields, so other settings are
            // saved back as loaded.
            var preferences = PreferencesService.Load();
            if (_layoutGrid is not null && _layoutGrid.ColumnDefinitions.Count >= 3)
            {
                var width = _layoutGrid.ColumnDefinitions[2].Width;
                // Only a pixel width is stored; a star or auto width leaves the saved value
                // untouched.
                if (width.IsAbsolute)
                    preferences.ToolbarEditorInspectorWidth = Math.Max(MinInspectorWidth, width.Value);
            }
            if (_previewWidthSlider is not null)
                preferences.ToolbarEditorPreviewWidth = _preferredPreviewWidth;
            PreferencesService.Save(preferences);
        }

        /// <summary>
        /// Saves just the preview width, right after each user slider change.
        /// </summary>
        private void SavePreviewWidthPreference()
        {
            if (_previewWidthSlider is null) return;
            var preferences = PreferencesService.Load();
            preferences.ToolbarEditorPreviewWidth = _preferredPreviewWidth;
            PreferencesService.Save(preferences);
        }

        /// <summary>
        /// With a laid-out width, the maximum is that width but at least 240; with width 0 the
        /// maximum is the preferred width, so it is not clipped before layout. Example: preferred
        /// 720 and available 500 give a maximum and value of 500 while the preferred width stays
        /// 720; if the area later reaches 900, the value returns to 720.
        /// </summary>
        private void UpdatePreviewWidthMaximum(double availableWidth)
        {
            if (_previewWidthSlider is null || !double.IsFinite(availableWidth)) return;
            _suppressPreviewPreference = true;
            try
            {
                _previewWidthSlider.Maximum = availableWidth > 0
                    ? Math.Max(MinPreviewWidth, availableWidth)
                    : _preferredPreviewWidth;
                _previewWidthSlider.Value = Math.Clamp(
                    _preferredPreviewWidth,
                    MinPreviewWidth,
                    _previewWidthSlider.Maximum);
            }
            finally
            {
                // Reset in finally so a failure cannot leave preference saving switched off.
                _suppressPreviewPreference = false;
            }
            RebuildPreview();
        }

        /// <summary>
        /// Sibling sources hooked by this view, so each is hooked once and all can be unhooked.
        /// </summary>
        private readonly HashSet<SourceFile> _subscribedProjectSources = [];

        private void Subscribe(ItemTabViewModel vm)
        {
            if (_subscribedVm == vm) return;

            // Computed before Unsubscribe: when the new view model wraps the SourceFile already
            // loaded, the selection is kept by path.
            var sourceUnchanged = _loadedSourceFile == vm.SourceFile;
            Unsubscribe();
            _subscribedVm = vm;
            vm.SourceFile.PropertyChanged += OnSourceFilePropertyChanged;
            SubscribeProjectSources(vm);
            LoadDocument(sourceUnchanged);
            _loadedSourceFile = vm.SourceFile;
            RebuildAll();
        }

        /// <summary>
        /// Leaves _loadedSourceFile as it is, so a later Subscribe can still compare against it.
        /// </summary>
        private void Unsubscribe()
        {
            if (_subscribedVm is not null)
            {
                _subscribedVm.SourceFile.PropertyChanged -= OnSourceFilePropertyChanged;
                if (_subscribedVm.Project is not null)
                    _subscribedVm.Project.Sources.CollectionChanged -= OnProjectSourcesChanged;
            }

            foreach (var source in _subscribedProjectSources)
                source.PropertyChanged -= OnProjectSourcePropertyChanged;
            _subscribedProjectSources.Clear();
            _subscribedVm = null;
        }

        private void SubscribeProjectSources(ItemTabViewModel vm)
        {
            if (vm.Project is null) return;
            vm.Project.Sources.CollectionChanged += OnProjectSourcesChanged;
            foreach (var source in vm.Project.Sources)
                SubscribeProjectSource(source);
        }

        private void SubscribeProjectSource(SourceFile source)
        {
            // The edited file itself is skipped, because its changes arrive through
            // OnSourceFilePropertyChanged; a duplicate Add returns false, so no handler is
            // attached twice.
            if (ReferenceEquals(source, _subscribedVm?.SourceFile)) return;
            if (!_subscribedProjectSources.Add(source)) return;
            source.PropertyChanged += OnProjectSourcePropertyChanged;
        }

        private void OnProjectSourcesChanged(object? sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems is not null)
                foreach (var source in e.OldItems.OfType<SourceFile>())
                {
                    source.PropertyChanged -= OnProjectSourcePropertyChanged;
                    _subscribedProjectSources.Remove(source);
                }
            if (e.NewItems is not null)
                foreach (var source in e.NewItems.OfType<SourceFile>())
                    SubscribeProjectSource(source);
            // A Reset carries no OldItems, so all hooks are dropped and rebuilt from the project's
            // current source list.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset &&
                _subscribedVm?.Project is not null)
            {
                foreach (var source in _subscribedProjectSources)
                    source.PropertyChanged -= OnProjectSourcePropertyChanged;
                _subscribedProjectSources.Clear();
                foreach (var source in _subscribedVm.Project.Sources)
                    SubscribeProjectSource(source);
            }
            // The inspector is rebuilt after every change to the project's source list.
            RebuildInspector();
        }

        private void OnProjectSourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only Layout, Name or Kind changes on other sources trigger an inspector rebuild.
            if (e.PropertyName is "Layout" or "Name" or "Kind")
                RebuildInspector();
        }

        private void OnSourceFilePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_suppressSourceReload || _subscribedVm is null) return;

            // A Layout change reparses the document while keeping the selection by path, rebuilds
            // everything and notifies the tab that its compilation source changed.
            if (e.PropertyName == "Layout")
            {
                LoadDocument(preserveSelection: true);
                RebuildAll();
                _subscribedVm.NotifyCompilationSourceChanged();
            }
            else if (e.PropertyName == "Name")
            {
                // A rename only updates the document name, without reparsing the layout.
                _document.Name = _subscribedVm.SourceFile.Name;
                RebuildAll();
            }
        }

        private void LoadDocument(bool preserveSelection)
        {
            if (_subscribedVm is null) return;

            // The selection is captured as a path in the old document, before it is replaced, and
            // then looked up again by that path in the new one.
            var selectedPath = preserveSelection && _selectedItemId is not null
                ? _document.GetPathString(_selectedItemId)
                : null;

            _document = ToolbarSerializer.Deserialize(
                _subscribedVm.SourceFile.Layout,
                _subscribedVm.SourceFile.Name);
            _document.Name = _subscribedVm.SourceFile.Name;

            // A path that is no longer found leaves nothing selected; without a path, the first
            // item is chosen, or nothing when the toolbar is empty.
            _selectedItemId = selectedPath is null
                ? _document.Items.FirstOrDefault()?.Id
                : _document.FindItemByPath(selectedPath)?.Id;
        }

        private void RebuildAll()
        {
            // Command states are refreshed first, then the preview, the rows and the inspector,
            // each rebuilt from the current document and selection.
            UpdateActionCommands();
            RebuildPreview();
            RebuildItemRows();
            RebuildInspector();
        }

        private void UpdateActionCommands()
        {
            // Delete is enabled whenever an item is selected; each move button follows
            // CanMoveSelected in its direction.
            if (_deleteToolbarItemCommand is not null)
                _deleteToolbarItemCommand.IsEnabled = _selectedItemId is not null;
            if (_moveToolbarItemEarlierCommand is not null)
                _moveToolbarItemEarlierCommand.IsEnabled = CanMoveSelected(-1);
            if (_moveToolbarItemLaterCommand is not null)
                _moveToolbarItemLaterCommand.IsEnabled = CanMoveSelected(1);
        }
    }
}
