/*
 * Builds a window where the user picks which of a type's candidate properties appear in an
 * inspector, groups them under named categories, reorders them by drag and drop, edits their
 * default values and can override a designer default size. All list state lives in one flat,
 * ordered `_items` list in which each CategoryItem owns the run of PropertyItems that directly
 * follows it. Insertion, moving, merging and result building all depend on that ordering. After
 * every change to `_items`, RebuildList throws away and recreates all row controls; edits survive
 * because each row's handlers write back into the item objects. The OK button runs TryBuildResult,
 * which validates the size fields and gives each property the nearest preceding category before
 * setting Result and closing; Cancel closes with Result left null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>
/// Callers read Result after the window closes. It is non-null only when OK was pressed and
/// validation passed.
/// </summary>
internal sealed class InspectorBehaviourDialog : Window
{
    /// <summary>
    /// A drag starts only after the left button has been held on the handle for at least this many
    /// milliseconds. The pointer must also have moved at least DragThreshold units on either axis,
    /// so a quick click on the handle does not start a drag.
    /// </summary>
    private const int DragHoldMs = 120;
    private const double DragThreshold = 4;
    /// <summary>
    /// The same upper bound is used when deciding whether incoming explicit sizes are usable and
    /// when validating typed sizes.
    /// </summary>
    private const double MaxDesignerDefaultSize = 10_000;
    /// <summary>
    /// Used when a category name is blank, as the seed name for Add Category, and as the category
    /// of any property that comes before every category row when the result is built.
    /// </summary>
    private const string DefaultCategoryName = "Custom";

    /// <summary>
    /// The in-process format carries the PropertyItem reference itself, so the drop handlers can
    /// look up the dragged object directly in `_items`.
    /// </summary>
    private static readonly DataFormat<PropertyItem> DragDataFormat =
        DataFormat.CreateInProcessFormat<PropertyItem>("dev.telsaren.studio.inspector-behaviour-property");

    /// <summary>
    /// Ordering is the data model: a property belongs to the closest CategoryItem before it, and
    /// the run ends at the next CategoryItem or at the end of the list.
    /// </summary>
    private readonly List<ListItem> _items = [];
    /// <summary>
    /// When null, no designer defaults panel is built and the result sizes stay null.
    /// </summary>
    private readonly InspectorBehaviourDesignerDefaults? _designerDefaults;
    private StackPanel? _listPanel;
    private Border? _listBorder;
    private Border? _dropHighlight;
    /// <summary>
    /// Pending-drag state is recorded on press, read in the pointer-moved handler and reset by
    /// ClearDragState. The original press event is kept because DoDragDropAsync takes it as its
    /// trigger.
    /// </summary>
    private PropertyItem? _dragSourceItem;
    private PointerPressedEventArgs? _dragTriggerEvent;
    private Point _dragStartPoint;
    private bool _isDragPending;
    private long _dragPressTimestamp;
    /// <summary>
    /// These controls are created only by BuildDesignerDefaultsPanel, so they stay null when there
    /// are no designer defaults. Every user of them checks for null first.
    /// </summary>
    private CheckBox? _useBaseDefaultSizeCheckBox;
    private TextBox? _defaultWidthTextBox;
    private TextBox? _defaultHeightTextBox;
    private TextBlock? _defaultSizeError;

    public InspectorBehaviourEditResult? Result { get; private set; }

    public InspectorBehaviourDialog(
        string typeName,
        IReadOnlyList<ResolvedInspectorProperty> candidates,
        IReadOnlyList<InspectorBehaviourProperty> current,
        InspectorBehaviourDesignerDefaults? designerDefaults = null)
    {
        Title = "Inspector Behaviour - " + typeName;
        Width = 820;
        Height = 640;
        MinWidth = 640;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;
        _designerDefaults = designerDefaults;

        // Items must exist before the list is built further down, because RebuildList only renders
        // what is already in `_items`.
        InitialiseItems(candidates, current);

        var root = new DockPanel
        {
            Margin = new Thickness(16),
            LastChildFill = true
        };

        var title = new TextBlock
        {
            Text = typeName + " Property List",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);

        var designerDefaultsPanel = BuildDesignerDefaultsPanel();
        if (designerDefaultsPanel != null)
        {
            DockPanel.SetDock(designerDefaultsPanel, Dock.Top);
            root.Children.Add(designerDefaultsPanel);
        }

        // The button panel is added before the list or the empty message because LastChildFill
        // stretches the last child added into the remaining space.
        var buttonPanel = BuildButtonPanel(hasCandidates: candidates.Count > 0);
        DockPanel.SetDock(buttonPanel, Dock.Bottom);
        root.Children.Add(buttonPanel);

        // With no candidates, `_listPanel` stays null, so every later RebuildList call returns at
        // once and the list buttons are disabled.
        if (candidates.Count == 0)
        {
            root.Children.Add(new TextBlock
            {
                Text = "No supported custom properties.",
                Opacity = 0.75,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }
        else
        {
            _listPanel = new StackPanel { Spacing = 0 };
            RebuildList();

            _listBorder = new Border
            {
                BorderBrush = GetBrush(
                    "InspectorBehaviourListBorder",
                    Color.FromRgb(205, 205, 205),
                    Color.FromRgb(74, 74, 74)),
                BorderThickness = new Thickness(1),
                Child = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    Content = _listPanel
                }
            };
            root.Children.Add(_listBorder);
        }

        // Row brushes are resolved once, when each row is created. A theme change therefore needs
        // a full rebuild, plus a direct update of the outer border, which RebuildList does not
        // recreate.
        ActualThemeVariantChanged += (_, _) => ApplyThemeBrushes();

        Content = root;
    }

    private Control BuildButtonPanel(bool hasCandidates)
    {
        // The star column between the two Auto columns acts as a spacer. It pins the category
        // buttons to the left and the dialog buttons to the right.
        var panel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 12, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        var utilityPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 8
        };

        var addCategoryButton = new Button
        {
            Content = "Add Category",
            MinWidth = 104,
            IsEnabled = hasCandidates
        };
        addCategoryButton.Click += (_, _) =>
        {
            // The new category is appended at the very end, so it starts with no properties.
            // Because it is in edit mode, the rebuild shows a focused, fully selected name editor.
            _items.Add(new CategoryItem(GenerateUniqueCategoryName(DefaultCategoryName))
                { IsEditing = true });
            RebuildList();
        };

        var removeEmptyCategoriesButton = new Button
        {
            Content = "Remove Empty",
            MinWidth = 104,
            IsEnabled = hasCandidates
        };
        removeEmptyCategoriesButton.Click += (_, _) =>
        {
            RemoveEmptyCategories();
            RebuildList();
        };

        utilityPanel.Children.Add(addCategoryButton);
        utilityPanel.Children.Add(removeEmptyCategoriesButton);

        var dialogButtonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };

        var selectAllButton = new Button
        {
            Content = "Select All",
            MinWidth = 88,
            IsEnabled = hasCandidates
        };
        selectAllButton.Click += (_, _) => SetAllIncluded(true);

        var clearButton = new Button
        {
            Content = "Clear",
            MinWidth = 88,
            IsEnabled = hasCandidates
        };
        clearButton.Click += (_, _) => SetAllIncluded(false);

        var cancelButton = new Button
        {
            Content = "Cancel",
            MinWidth = 88
        };
        cancelButton.Click += (_, _) => Close();

        var okButton = new Button
        {
            Content = "OK",
            MinWidth = 88
        };
        // If validation fails, the window stays open with the error text visible and Result
        // unchanged.
        okButton.Click += (_, _) =>
        {
            if (!TryBuildResult(out var result))
            {
                return;
            }

            Result = result;
            Close();
        };

        dialogButtonPanel.Children.Add(selectAllButton);
        dialogButtonPanel.Children.Add(clearButton);
        // An empty fixed-width border separates the selection buttons from Cancel and OK.
        dialogButtonPanel.Children.Add(new Border { Width = 16 });
        dialogButtonPanel.Children.Add(cancelButton);
        dialogButtonPanel.Children.Add(okButton);

        Grid.SetColumn(utilityPanel, 0);
        Grid.SetColumn(dialogButtonPanel, 2);
        panel.Children.Add(utilityPanel);
        panel.Children.Add(dialogButtonPanel);
        return panel;
    }

    private Control? BuildDesignerDefaultsPanel()
    {
        if (_designerDefaults == null)
        {
            return null;
        }

        // Explicit sizes are used only when both are valid. For example, a saved width of 200 with
        // a null height counts as no explicit size, so both boxes show the base size and the
        // checkbox starts ticked.
        var hasExplicitDefaults = IsValidDesignerDefaultSize(_designerDefaults.DefaultWidth)
                                  && IsValidDesignerDefaultSize(_designerDefaults.DefaultHeight);
        var initialWidth = hasExplicitDefaults
            ? _designerDefaults.DefaultWidth!.Value
            : _designerDefaults.BaseDefaultWidth;
        var initialHeight = hasExplicitDefaults
            ? _designerDefaults.DefaultHeight!.Value
            : _designerDefaults.BaseDefaultHeight;

        var panel = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 12)
        };

        panel.Children.Add(new TextBlock
        {
            Text = "Designer Defaults",
            FontWeight = FontWeight.SemiBold
        });

        _useBaseDefaultSizeCheckBox = new CheckBox
        {
            Content = "Use " + _designerDefaults.BaseControlType + " default size",
            IsChecked = !hasExplicitDefaults
        };
        panel.Children.Add(_useBaseDefaultSizeCheckBox);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,120,Auto,120,*"),
            ColumnSpacing = 8
        };
        AddSizeLabel(grid, "Width", 0);
        _defaultWidthTextBox = CreateSizeTextBox(initialWidth);
        Grid.SetColumn(_defaultWidthTextBox, 1);
        grid.Children.Add(_defaultWidthTextBox);

        AddSizeLabel(grid, "Height", 2);
        _defaultHeightTextBox = CreateSizeTextBox(initialHeight);
        Grid.SetColumn(_defaultHeightTextBox, 3);
        grid.Children.Add(_defaultHeightTextBox);
        panel.Children.Add(grid);

        _defaultSizeError = new TextBlock
        {
            Foreground = Brushes.Red,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(_defaultSizeError);

        // Syncing once right after subscribing makes the boxes' enabled state match the initial
        // checkbox value.
        _useBaseDefaultSizeCheckBox.IsCheckedChanged += (_, _) => SyncDesignerDefaultSizeEditors();
        SyncDesignerDefaultSizeEditors();
        return panel;
    }

    private static TextBox CreateSizeTextBox(double value)
    {
        return new TextBox
        {
            Text = FormatDesignerDefaultSize(value),
            MinHeight = 28,
            Padding = new Thickness(4, 2)
        };
    }

    private void AddSizeLabel(Grid grid, string text, int column)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = GetBrush(
                "InspectorBehaviourSecondaryText",
                Color.FromRgb(95, 99, 104),
                Color.FromRgb(182, 186, 195))
        };
        Grid.SetColumn(label, column);
        grid.Children.Add(label);
    }

    /// <summary>
    /// Ticking the box disables both size boxes, resets them to the base size and clears any error,
    /// which discards typed values. Unticking leaves the current text in place as the starting
    /// point for editing.
    /// </summary>
    private void SyncDesignerDefaultSizeEditors()
    {
        if (_designerDefaults == null
            || _useBaseDefaultSizeCheckBox == null
            || _defaultWidthTextBox == null
            || _defaultHeightTextBox == null)
        {
            return;
        }

        var useBaseSize = _useBaseDefaultSizeCheckBox.IsChecked == true;
        _defaultWidthTextBox.IsEnabled = !useBaseSize;
        _defaultHeightTextBox.IsEnabled = !useBaseSize;

        if (useBaseSize)
        {
            _defaultWidthTextBox.Text = FormatDesignerDefaultSize(_designerDefaults.BaseDefaultWidth);
            _defaultHeightTextBox.Text = FormatDesignerDefaultSize(_designerDefaults.BaseDefaultHeight);
            ClearDefaultSizeError();
        }
    }

    /// <summary>
    /// Runs in two passes. First, saved properties are placed in their saved order, each matched
    /// case-insensitively to a candidate; saved entries with no matching candidate are dropped.
    /// Second, every remaining candidate is added as not included, with its own default value,
    /// under its own category.
    /// </summary>
    private void InitialiseItems(
        IReadOnlyList<ResolvedInspectorProperty> candidates,
        IReadOnlyList<InspectorBehaviourProperty> current)
    {
        // Lookup is case-insensitive. When several candidates share a name, the last one wins.
        var candidatesByName = candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Name))
            .GroupBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        var includedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var savedProperty in current.Where(property => !string.IsNullOrWhiteSpace(property.Name)))
        {
            if (!candidatesByName.TryGetValue(savedProperty.Name, out var candidate))
            {
                continue;
            }

            // The saved category is used unless it is blank, in which case the candidate's own
            // category applies.
            AddPropertyToCategory(
                CreatePropertyItem(candidate, savedProperty),
                string.IsNullOrWhiteSpace(savedProperty.Category)
                    ? candidate.Category
                    : savedProperty.Category);
            includedNames.Add(candidate.Name);
        }

        foreach (var candidate in candidates)
        {
            // HashSet.Add returns false for names already placed, so a candidate saved in the
            // first pass is not added again, and a name repeated among the candidates is added
            // only once.
            if (!includedNames.Add(candidate.Name))
            {
                continue;
            }

            AddPropertyToCategory(new PropertyItem(candidate, false, "", candidate.DefaultValue), candidate.Category);
        }

        // This also guarantees at least one category row, because RemoveEmptyCategories finishes
        // with EnsureAtLeastOneCategory.
        RemoveEmptyCategories();
        if (_items.Count == 0 && candidates.Count > 0)
        {
            _items.Add(new CategoryItem(DefaultCategoryName));
        }
    }

    private static PropertyItem CreatePropertyItem(
        ResolvedInspectorProperty candidate,
        InspectorBehaviourProperty property)
    {
        // A blank saved default falls back to the candidate's default. The chosen value is then
        // normalised against the candidate, and a null saved label becomes an empty string.
        var defaultValue = string.IsNullOrWhiteSpace(property.DefaultValue)
            ? candidate.DefaultValue
            : property.DefaultValue;
        return new PropertyItem(
            candidate,
            property.IsVisible,
            property.Label ?? "",
            InspectorBehaviourResolver.NormaliseStoredValue(candidate, defaultValue));
    }

    /// <summary>
    /// The drop highlight is cleared first, because the highlighted border is about to be
    /// discarded. The header row always comes first, then one row per item in list order.
    /// </summary>
    private void RebuildList()
    {
        if (_listPanel == null)
        {
            return;
        }

        ClearDropHighlight();
        _listPanel.Children.Clear();
        _listPanel.Children.Add(CreateHeaderRow());
        foreach (var item in _items)
        {
            switch (item)
            {
                case CategoryItem category:
                    _listPanel.Children.Add(CreateCategoryRow(category));
                    break;
                case PropertyItem property:
                    _listPanel.Children.Add(CreatePropertyRow(property));
                    break;
            }
        }
    }

    private Control CreateHeaderRow()
    {
        // The columns match the property rows (44, 32, *, 220) so the headings line up over the
        // titles and the default editors. The checkbox and drag-handle columns get no heading.
        var grid = new Grid
        {
            MinHeight = 30,
            ColumnDefinitions = new ColumnDefinitions("44,32,*,220"),
            ColumnSpacing = 8,
            Margin = new Thickness(8, 4),
            Background = GetBrush(
                "InspectorBehaviourHeaderBackground",
                Color.FromRgb(245, 245, 245),
                Color.FromRgb(37, 39, 45))
        };

        AddHeaderText(grid, "Declaration", 2);
        AddHeaderText(grid, "Default Value", 3);
        return grid;
    }

    private void AddHeaderText(Grid grid, string text, int column)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            Foreground = GetBrush(
                "InspectorBehaviourSecondaryText",
                Color.FromRgb(95, 99, 104),
                Color.FromRgb(182, 186, 195))
        };
        Grid.SetColumn(label, column);
        grid.Children.Add(label);
    }

    private Border CreateCategoryRow(CategoryItem category)
    {
        var border = CreateDropBorder();
        // The last column is Auto rather than 220 because a category row holds only the remove
        // button there.
        var grid = new Grid
        {
            MinHeight = 30,
            ColumnDefinitions = new ColumnDefinitions("44,32,*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(8, 2),
            Background = GetBrush(
                "InspectorBehaviourCategoryBackground",
                Color.FromRgb(224, 224, 224),
                Color.FromRgb(50, 52, 58))
        };

        if (category.IsEditing)
        {
            // Both handlers share this flag, so Enter commits only once even if the editor loses
            // focus while the rebuild removes it. It also stops a lost-focus commit from
            // overriding an Escape cancel.
            var editHandled = false;
            var editor = new TextBox
            {
                Text = category.Name,
                MinHeight = 26,
                Padding = new Thickness(4, 1)
            };
            editor.LostFocus += (_, _) =>
            {
                if (editHandled)
                {
                    return;
                }

                editHandled = true;
                CommitCategoryEdit(category, editor.Text);
            };
            editor.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    if (editHandled)
                    {
                        return;
                    }

                    editHandled = true;
                    CommitCategoryEdit(category, editor.Text);
                    e.Handled = true;
                    return;
                }

                // Escape leaves the name as it was. A category created by Add Category keeps its
                // generated name.
                if (e.Key == Key.Escape)
                {
                    editHandled = true;
                    category.IsEditing = false;
                    RebuildList();
                    e.Handled = true;
                }
            };
            Grid.SetColumn(editor, 2);
            grid.Children.Add(editor);
            // Focus is posted to the dispatcher because the editor is not attached yet at this
            // point. RebuildList adds the row only after this method returns.
            Dispatcher.UIThread.Post(() =>
            {
                editor.Focus();
                editor.SelectAll();
            });
        }
        else
        {
            var label = new TextBlock
            {
                Text = category.Name,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold,
                Foreground = GetBrush(
                    "InspectorBehaviourRowText",
                    Color.FromRgb(32, 33, 36),
                    Color.FromRgb(230, 232, 236))
            };
            Grid.SetColumn(label, 2);
            grid.Children.Add(label);
        }

        var removeButton = new Button
        {
            Content = UiIconFactory.CreateMinusIcon(
                GetBrush(
                    "SecondaryText",
                    Color.FromRgb(95, 99, 104),
                    Color.FromRgb(170, 174, 184)),
                12),
            MinWidth = 28,
            MinHeight = 24,
            Padding = new Thickness(4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = !CategoryHasProperties(category)
        };
        ToolTip.SetTip(removeButton, "Remove this category.");
        // If the last category was removed, a default category is inserted at the top so the list
        // never runs without one.
        removeButton.Click += (_, _) =>
        {
            _items.Remove(category);
            EnsureAtLeastOneCategory();
            RebuildList();
        };
        Grid.SetColumn(removeButton, 3);
        grid.Children.Add(removeButton);

        border.Child = grid;
        border.PointerPressed += (_, e) =>
        {
            // Only a left-button double-click switches the category into edit mode.
            if (e.ClickCount != 2 || !e.GetCurrentPoint(border).Properties.IsLeftButtonPressed)
            {
                return;
            }

            category.IsEditing = true;
            RebuildList();
            e.Handled = true;
        };
        // Dropping on a category row moves the property to the end of that category's run.
        AttachDropHandlers(border, (property, _) => MovePropertyToCategory(property, category));
        return border;
    }

    private Border CreatePropertyRow(PropertyItem property)
    {
        var border = CreateDropBorder();
        var grid = new Grid
        {
            MinHeight = 32,
            ColumnDefinitions = new ColumnDefinitions("44,32,*,220"),
            ColumnSpacing = 8,
            Margin = new Thickness(8, 2)
        };

        var include = new CheckBox
        {
            IsChecked = property.IsIncluded,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The checkbox writes straight into the item, so no rebuild is needed.
        include.IsCheckedChanged += (_, _) => property.IsIncluded = include.IsChecked == true;
        Grid.SetColumn(include, 0);
        grid.Children.Add(include);

        var dragHandle = new TextBlock
        {
            Text = "::",
            Opacity = 0.55,
            Foreground = GetBrush(
                "InspectorBehaviourSecondaryText",
                Color.FromRgb(95, 99, 104),
                Color.FromRgb(182, 186, 195)),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.SizeAll)
        };
        // The press only records a pending drag; the drag actually starts in
        // OnPropertyDragPointerMoved, and a release cancels it.
        dragHandle.PointerPressed += (_, e) => BeginPropertyDrag(property, e);
        dragHandle.PointerMoved += OnPropertyDragPointerMoved;
        dragHandle.PointerReleased += OnPropertyDragPointerReleased;
        Grid.SetColumn(dragHandle, 1);
        grid.Children.Add(dragHandle);

        var title = new TextBlock
        {
            Text = property.Candidate.Name + " As " + property.Candidate.TypeName,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = GetBrush(
                "InspectorBehaviourRowText",
                Color.FromRgb(32, 33, 36),
                Color.FromRgb(230, 232, 236))
        };
        Grid.SetColumn(title, 2);
        grid.Children.Add(title);

        var editor = CreateDefaultValueEditor(property);
        Grid.SetColumn(editor, 3);
        grid.Children.Add(editor);

        border.Child = grid;
        AttachDropHandlers(
            border,
            (dragged, e) => MovePropertyRelative(dragged, property, border, e));
        return border;
    }

    /// <summary>
    /// A transparent border of fixed thickness reserves space, so switching on the highlight colour
    /// does not shift the layout.
    /// </summary>
    private Border CreateDropBorder()
    {
        return new Border
        {
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(2, 1)
        };
    }

    private void ApplyThemeBrushes()
    {
        if (_listBorder != null)
        {
            _listBorder.BorderBrush = GetBrush(
                "InspectorBehaviourListBorder",
                Color.FromRgb(205, 205, 205),
                Color.FromRgb(74, 74, 74));
        }

        RebuildList();
    }

    /// <summary>
    /// The resource is looked up under the resolved variant first. Otherwise a new solid brush is
    /// built from whichever fallback colour matches that variant.
    /// </summary>
    private IBrush GetBrush(string resourceKey, Color lightFallback, Color darkFallback)
    {
        var variant = ResolveThemeVariant();
        if (this.TryFindResource(resourceKey, variant, out var resource)
            && resource is IBrush brush)
        {
            return brush;
        }

        return new SolidColorBrush(variant == ThemeVariant.Dark ? darkFallback : lightFallback);
    }

    private ThemeVariant ResolveThemeVariant()
    {
        // An explicit Dark or Light application variant takes priority. Any other value falls back
        // to the window's own variant, and anything other than Dark is treated as Light.
        var applicationVariant = Application.Current?.ActualThemeVariant;
        if (applicationVariant == ThemeVariant.Dark || applicationVariant == ThemeVariant.Light)
        {
            return applicationVariant;
        }

        return ActualThemeVariant == ThemeVariant.Dark
            ? ThemeVariant.Dark
            : ThemeVariant.Light;
    }

    private Control CreateDefaultValueEditor(PropertyItem property)
    {
        // Enumerations that have options get a combo box. The stored value is normalised and
        // written back so that SelectedItem matches one of the option strings.
        if (property.Candidate.EditorKind == InspectorPropertyEditorKind.Enumeration
            && property.Candidate.Options.Count > 0)
        {
            var currentValue = InspectorBehaviourResolver.NormaliseStoredValue(
                property.Candidate,
                property.DefaultValue);
            property.DefaultValue = currentValue;

            var comboBox = new ComboBox
            {
                ItemsSource = property.Candidate.Options.ToArray(),
                SelectedItem = currentValue,
                MinHeight = 28,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            comboBox.SelectionChanged += (_, _) =>
            {
                // Selections that are not strings, such as a cleared selection, leave the stored
                // default unchanged.
                if (comboBox.SelectedItem is string selectedValue)
                {
                    property.DefaultValue = selectedValue;
                }
            };
            return comboBox;
        }

        var textBox = new TextBox
        {
            Text = property.DefaultValue,
            MinHeight = 28,
            Padding = new Thickness(4, 2)
        };
        // Free-text defaults are stored trimmed on every keystroke, and a null text becomes empty.
        textBox.TextChanged += (_, _) => property.DefaultValue = textBox.Text?.Trim() ?? "";
        return textBox;
    }

    private void AttachDropHandlers(Border border, Action<PropertyItem, DragEventArgs> moveAction)
    {
        DragDrop.SetAllowDrop(border, true);
        // Drags carrying other formats are ignored here, so the border is neither highlighted nor
        // marked as a valid target for them.
        border.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (!e.DataTransfer.Contains(DragDataFormat))
            {
                return;
            }

            e.DragEffects = DragDropEffects.Move;
            ApplyDropHighlight(border);
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        border.AddHandler(DragDrop.DragLeaveEvent, (_, _) => ClearDropHighlight(), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        border.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            ClearDropHighlight();
            // The list is rebuilt only when the payload is present and the move has run, so a drop
            // with no payload changes nothing.
            if (e.DataTransfer.TryGetValue(DragDataFormat) is not { } dragged)
            {
                return;
            }

            moveAction(dragged, e);
            RebuildList();
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void BeginPropertyDrag(PropertyItem property, PointerPressedEventArgs e)
    {
        // Only a left-button press arms a drag. Marking the press handled keeps parent controls
        // from also processing it.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _dragSourceItem = property;
        _dragTriggerEvent = e;
        _dragStartPoint = e.GetPosition(this);
        _dragPressTimestamp = Environment.TickCount64;
        _isDragPending = true;
        e.Handled = true;
    }

    /// <summary>
    /// An async void method is used because this is an event handler. The drag starts only after
    /// the hold time and the distance test both pass. For example, with a press at (100, 50) and
    /// the pointer later at (102, 55), the Y change of 5 is at least 4, so the drag begins; at
    /// (102, 53) both changes are below 4, so it keeps waiting.
    /// </summary>
    private async void OnPropertyDragPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDragPending || _dragSourceItem == null)
        {
            return;
        }

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            ClearDragState();
            return;
        }

        if (Environment.TickCount64 - _dragPressTimestamp < DragHoldMs)
        {
            return;
        }

        var delta = e.GetPosition(this) - _dragStartPoint;
        if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold)
        {
            return;
        }

        var property = _dragSourceItem;
        // The pending flag is cleared before awaiting, so move events that arrive during the drag
        // cannot start a second one.
        _isDragPending = false;
        try
        {
            var data = StudioDragData.Create(
                DragDataFormat,
                property,
                "Telsaren Studio inspector property: " + property.Label);
            await DragDrop.DoDragDropAsync(
                _dragTriggerEvent ?? throw new InvalidOperationException("Drag trigger event is missing."),
                data,
                DragDropEffects.Move);
        }
        finally
        {
            // Runs whether the drag finishes or throws, so a later press always starts from a
            // clean state.
            ClearDragState();
        }
    }

    private void OnPropertyDragPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        ClearDragState();
    }

    private void ClearDragState()
    {
        _isDragPending = false;
        _dragSourceItem = null;
        _dragTriggerEvent = null;
    }

    private void MovePropertyToCategory(PropertyItem property, CategoryItem category)
    {
        // The property is removed first, then the category's index is looked up again. This
        // handles a property that sat above the category. For example, moving p1 from [A, p1, B,
        // p2] into B gives [A, B, p2, p1].
        if (!_items.Contains(category))
        {
            return;
        }

        // The Contains check lets a property that is not currently in the list be inserted, which
        // MergeDuplicateCategories relies on.
        if (_items.Contains(property))
        {
            _items.Remove(property);
        }

        var insertIndex = _items.IndexOf(category) + 1;
        while (insertIndex < _items.Count && _items[insertIndex] is PropertyItem)
        {
            insertIndex++;
        }

        _items.Insert(insertIndex, property);
    }

    private void MovePropertyRelative(
        PropertyItem dragged,
        PropertyItem target,
        Border targetBorder,
        DragEventArgs e)
    {
        if (ReferenceEquals(dragged, target)
            || !_items.Contains(dragged)
            || !_items.Contains(target))
        {
            return;
        }

        // The target index is found after removing the dragged item, because removing it from
        // above the target shifts the target up. For example, dropping a on the lower half of c in
        // [C, a, b, c] gives [C, b, c, a].
        var before = e.GetPosition(targetBorder).Y < targetBorder.Bounds.Height / 2;
        _items.Remove(dragged);
        var targetIndex = _items.IndexOf(target);
        _items.Insert(before ? targetIndex : targetIndex + 1, dragged);
    }

    private void ApplyDropHighlight(Border border)
    {
        // Only one border is highlighted at a time; the previous one is reset before the new one
        // is coloured.
        if (_dropHighlight != null && !ReferenceEquals(_dropHighlight, border))
        {
            _dropHighlight.BorderBrush = Brushes.Transparent;
        }

        _dropHighlight = border;
        border.BorderBrush = GetBrush(
            "DragDropBorder",
            Color.FromRgb(58, 140, 255),
            Color.FromRgb(117, 183, 255));
    }

    private void ClearDropHighlight()
    {
        if (_dropHighlight != null)
        {
            _dropHighlight.BorderBrush = Brushes.Transparent;
        }

        _dropHighlight = null;
    }

    /// <summary>
    /// The property is appended to the end of the category's run. If the category does not exist,
    /// it is first created at the end of the list.
    /// </summary>
    private void AddPropertyToCategory(PropertyItem property, string categoryName)
    {
        var category = FindOrCreateCategory(categoryName);
        var insertIndex = _items.IndexOf(category) + 1;
        while (insertIndex < _items.Count && _items[insertIndex] is PropertyItem)
        {
            insertIndex++;
        }

        _items.Insert(insertIndex, property);
    }

    private CategoryItem FindOrCreateCategory(string categoryName)
    {
        categoryName = NormaliseCategoryName(categoryName);
        // Matching is case-insensitive after trimming, so "ui" joins an existing "UI" category
        // under its first-seen spelling.
        var category = _items.OfType<CategoryItem>().FirstOrDefault(category =>
            category.Name.Equals(categoryName, StringComparison.OrdinalIgnoreCase));
        if (category != null)
        {
            return category;
        }

        category = new CategoryItem(categoryName);
        _items.Add(category);
        return category;
    }

    private void CommitCategoryEdit(CategoryItem category, string? name)
    {
        // A blank name becomes the default name. Any other category that now has the same name is
        // merged into this one.
        category.Name = NormaliseCategoryName(name ?? "");
        category.IsEditing = false;
        MergeDuplicateCategories(category);
        RebuildList();
    }

    /// <summary>
    /// Properties of each same-named category are appended to the target's run in their existing
    /// order, and the duplicate row is then removed. The lists are materialised because `_items`
    /// changes inside the loops.
    /// </summary>
    private void MergeDuplicateCategories(CategoryItem target)
    {
        foreach (var duplicate in _items.OfType<CategoryItem>()
                     .Where(category => !ReferenceEquals(category, target)
                                        && category.Name.Equals(target.Name, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            foreach (var property in GetCategoryProperties(duplicate).ToList())
            {
                _items.Remove(property);
                MovePropertyToCategory(property, target);
            }

            _items.Remove(duplicate);
        }
    }

    private bool CategoryHasProperties(CategoryItem category)
    {
        return GetCategoryProperties(category).Any();
    }

    /// <summary>
    /// This is a lazy iterator over `_items`, so callers that change the list while iterating must
    /// copy the results first. Its output stops at the next category or the end of the list, and it
    /// is empty for a category that is not in the list.
    /// </summary>
    private IEnumerable<PropertyItem> GetCategoryProperties(CategoryItem category)
    {
        var index = _items.IndexOf(category);
        if (index < 0)
        {
            yield break;
        }

        for (var i = index + 1; i < _items.Count && _items[i] is PropertyItem property; i++)
        {
            yield return property;
        }
    }

    /// <summary>
    /// The matches are copied with ToList before removal because removing categories changes
    /// `_items` during enumeration.
    /// </summary>
    private void RemoveEmptyCategories()
    {
        foreach (var category in _items.OfType<CategoryItem>()
                     .Where(category => !CategoryHasProperties(category))
                     .ToList())
        {
            _items.Remove(category);
        }

        EnsureAtLeastOneCategory();
    }

    private void EnsureAtLeastOneCategory()
    {
        if (_items.OfType<CategoryItem>().Any())
        {
            return;
        }

        _items.Insert(0, new CategoryItem(DefaultCategoryName));
    }

    /// <summary>
    /// Names are compared case-insensitively. For example, if "Custom" and "Custom 2" already
    /// exist, the result is "Custom 3".
    /// </summary>
    private string GenerateUniqueCategoryName(string baseName)
    {
        baseName = NormaliseCategoryName(baseName);
        var existing = _items.OfType<CategoryItem>()
            .Select(category => category.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(baseName))
        {
            return baseName;
        }

        for (var suffix = 2; ; suffix++)
        {
            var candidate = $"{baseName} {suffix}";
            if (!existing.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// A rebuild is needed because each checkbox reads IsIncluded only when its row is created.
    /// </summary>
    private void SetAllIncluded(bool included)
    {
        foreach (var property in _items.OfType<PropertyItem>())
        {
            property.IsIncluded = included;
        }

        RebuildList();
    }

    private bool TryBuildResult(out InspectorBehaviourEditResult? result)
    {
        result = null;
        double? designerDefaultWidth = null;
        double? designerDefaultHeight = null;

        // When the base size is used, both result sizes stay null. Width is validated before
        // height, so a height error appears only after the width is valid.
        if (_designerDefaults != null
            && _useBaseDefaultSizeCheckBox?.IsChecked != true)
        {
            if (!TryReadDesignerDefaultSize(_defaultWidthTextBox, "Width", out var width)
                || !TryReadDesignerDefaultSize(_defaultHeightTextBox, "Height", out var height))
            {
                return false;
            }

            designerDefaultWidth = width;
            designerDefaultHeight = height;
        }

        ClearDefaultSizeError();
        result = new InspectorBehaviourEditResult
        {
            Behaviour = BuildBehaviourResult(),
            DesignerDefaultWidth = designerDefaultWidth,
            DesignerDefaultHeight = designerDefaultHeight
        };
        return true;
    }

    /// <summary>
    /// The text is evaluated as a numeric expression, and the value must be greater than zero and
    /// no more than the maximum. On failure the error is shown and the offending box is focused
    /// with its text selected. On success the box is rewritten with the evaluated number in
    /// canonical form.
    /// </summary>
    private bool TryReadDesignerDefaultSize(TextBox? textBox, string label, out double value)
    {
        value = 0;
        if (textBox == null
            || !InspectorNumericExpressionEvaluator.TryEvaluate(textBox.Text, out value)
            || value <= 0
            || value > MaxDesignerDefaultSize)
        {
            ShowDefaultSizeError(
                label + " must be between 1 and "
                + MaxDesignerDefaultSize.ToString("G", System.Globalization.CultureInfo.InvariantCulture) + ".");
            textBox?.Focus();
            textBox?.SelectAll();
            return false;
        }

        textBox.Text = FormatDesignerDefaultSize(value);
        return true;
    }

    private void ShowDefaultSizeError(string message)
    {
        if (_defaultSizeError == null)
        {
            return;
        }

        _defaultSizeError.Text = message;
        _defaultSizeError.IsVisible = true;
    }

    private void ClearDefaultSizeError()
    {
        if (_defaultSizeError == null)
        {
            return;
        }

        _defaultSizeError.Text = "";
        _defaultSizeError.IsVisible = false;
    }

    private static bool IsValidDesignerDefaultSize(double? value)
    {
        // Null, NaN, infinity, zero, negative values and values above the maximum all count as no
        // explicit size.
        return value is { } size
               && double.IsFinite(size)
               && size > 0
               && size <= MaxDesignerDefaultSize;
    }

    private static string FormatDesignerDefaultSize(double value)
    {
        // Invariant "G" formatting always uses a dot as the decimal separator, whatever the user's
        // culture; for example, 12.5 becomes "12.5".
        return value.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The result lists properties in display order, and each takes the name of the most recent
    /// category row. Properties not included are still emitted with IsVisible false, so their order
    /// and category are kept.
    /// </summary>
    private IReadOnlyList<InspectorBehaviourProperty> BuildBehaviourResult()
    {
        var result = new List<InspectorBehaviourProperty>();
        var currentCategory = DefaultCategoryName;
        foreach (var item in _items)
        {
            switch (item)
            {
                case CategoryItem category:
                    currentCategory = category.Name;
                    break;
                case PropertyItem property:
                    result.Add(new InspectorBehaviourProperty
                    {
                        Name = property.Candidate.Name,
                        Label = property.Label,
                        Category = currentCategory,
                        DefaultValue = InspectorBehaviourResolver.NormaliseStoredValue(
                            property.Candidate,
                            property.DefaultValue),
                        IsVisible = property.IsIncluded
                    });
                    break;
            }
        }

        return result;
    }

    private static string NormaliseCategoryName(string name)
    {
        // For example, "  UI " becomes "UI", and an all-whitespace name becomes the default name.
        return string.IsNullOrWhiteSpace(name) ? DefaultCategoryName : name.Trim();
    }

    /// <summary>
    /// This is the common base that lets categories and properties share one ordered list.
    /// </summary>
    private abstract class ListItem;

    private sealed class CategoryItem(string name) : ListItem
    {
        /// <summary>
        /// The name is normalised on construction. Later assignments go through CommitCategoryEdit,
        /// which normalises it as well.
        /// </summary>
        public string Name { get; set; } = NormaliseCategoryName(name);
        public bool IsEditing { get; set; }
    }

    private sealed class PropertyItem(
        ResolvedInspectorProperty candidate,
        bool isIncluded,
        string label,
        string defaultValue) : ListItem
    {
        public ResolvedInspectorProperty Candidate { get; } = candidate;
        public bool IsIncluded { get; set; } = isIncluded;
        /// <summary>
        /// The label is never edited in this window; it is only carried through from the saved data
        /// into the result.
        /// </summary>
        public string Label { get; } = label;
        public string DefaultValue { get; set; } = defaultValue;
    }
}
