/*
 * Builds a preview of a toolbar document as an Avalonia CommandBar that carries its own Fluent
 * theme and toolbar styles. The constructor has a partitioner split the document's items into
 * primary and overflow sets by width, using measured content widths or action metrics. It then
 * turns each item into a command bar element, and every element reports activation through one
 * optional callback. On every layout pass it reapplies primary spacing and shares out the free
 * width among the primary flexible spaces. A request to open the overflow menu is stored and
 * applied again after attachment or at Loaded priority, and small helper types supply spacers, a
 * two-part split button and an image icon.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using System.Linq;

namespace Telsaren.Studio.Views;

internal sealed class ToolbarCommandBarPreview : Border
{
    internal const double RuntimeHeight = 48;
    private readonly Action<ToolbarNode>? _itemInvoked;
    /// <summary>
    /// Pending request to show the overflow menu, kept so that ApplyPendingOverflowState can apply
    /// it again once the bar is in the visual tree.
    /// </summary>
    private bool _openOverflowWhenAttached;
    /// <summary>
    /// The document density as an integer, passed to every metrics helper so that measurement and
    /// applied layout use the same spacing.
    /// </summary>
    private readonly int _density;
    private readonly FontFamily _segmentFontFamily;
    /// <summary>
    /// Flexible spaces among the primary commands, in document order, resized by TryDistribute
    /// after each layout pass.
    /// </summary>
    private readonly List<Control> _primaryFlexibleSpaces = [];

    internal ToolbarCommandBarPreview(
        ToolbarDocument document,
        double availableWidth,
        Func<string, IImage?>? imageResolver = null,
        Action<ToolbarNode>? itemInvoked = null)
    {
        _itemInvoked = itemInvoked;
        _density = (int)document.Density;
        // The theme is added to this border's own Styles, and the label font is resolved from it
        // before the toolbar styles are added.
        var previewTheme = new FluentTheme();
        Styles.Add(previewTheme);
        _segmentFontFamily = ToolbarActionMetrics.ResolveLabelFontFamily(
            previewTheme,
            ActualThemeVariant);
        // These are added after the Fluent theme, so for equal selectors they override it.
        foreach (var style in DesktopRuntimeTheme.CreateToolbarActionStyles())
            Styles.Add(style);
        // A zero, negative or non-finite width becomes 400 through NormaliseWidth, while the
        // partitioner below receives the raw width.
        CommandBar = new CommandBar
        {
            // Disable Avalonia's count/width-based promotion to its built-in overflow
            // control.
            IsDynamicOverflowEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Width = NormaliseWidth(availableWidth),
            DefaultLabelPosition = document.LabelPosition switch
            {
                ToolbarDocumentLabelPosition.Hidden => CommandBarDefaultLabelPosition.Collapsed,
                ToolbarDocumentLabelPosition.Beside => CommandBarDefaultLabelPosition.Right,
                _ => CommandBarDefaultLabelPosition.Bottom
            },
            OverflowButtonVisibility = document.OverflowButtonVisibility switch
            {
                ToolbarDocumentOverflowButtonVisibility.Always => CommandBarOverflowButtonVisibility.Visible,
                ToolbarDocumentOverflowButtonVisibility.Never => CommandBarOverflowButtonVisibility.Collapsed,
                _ => CommandBarOverflowButtonVisibility.Auto
            },
        };
        // Runs each time the template is applied, using the template's name scope to find the
        // parts that hold the primary commands.
        CommandBar.TemplateApplied += (_, e) =>
            ToolbarCommandBarLayout.AlignPrimaryCommandsToLeadingEdge(e.NameScope);
        // Content kinds (Label, SearchField, SegmentedButton) are measured by GetContentWidth, and
        // every other kind falls back to action metrics. This has to come after CommandBar is
        // assigned, because the lambda reads its DefaultLabelPosition.
        var partition = ToolbarLayoutPartitioner.Partition(
            document,
            availableWidth,
            item => GetContentWidth(item)
                ?? ToolbarActionMetrics.GetPrimaryLayoutWidth(
                    item.Text,
                    HasConfiguredIcon(item),
                    item.Kind == ToolbarNodeKind.MenuButton,
                    item.Kind == ToolbarNodeKind.SplitButton,
                    CommandBar.DefaultLabelPosition,
                    _density));
        // Flexible spaces are created with width 0 and only get their width later from
        // TryDistribute.
        foreach (var item in partition.PrimaryItems)
        {
            var element = CreateElement(item, 0, imageResolver, true);
            CommandBar.PrimaryCommands.Add(element);
            if (item.Kind == ToolbarNodeKind.FlexibleSpace && element is Control spaceControl)
                _primaryFlexibleSpaces.Add(spaceControl);
        }
        // Overflow items are created with isPrimary false, so no primary action metrics are
        // applied and content elements are flagged as in overflow.
        foreach (var item in partition.OverflowItems)
            CommandBar.SecondaryCommands.Add(CreateElement(item, 0, imageResolver, false));
        Child = CommandBar;
        // A hidden document still builds the whole bar; only visibility is turned off.
        IsVisible = document.Visible;
        // LayoutUpdated fires after every layout pass, so spacing and flexible widths are
        // recomputed whenever the bar's size or contents change.
        CommandBar.LayoutUpdated += (_, _) =>
        {
            ToolbarCommandBarLayout.ApplyPrimarySpacing(CommandBar, _density);
            ToolbarFlexibleSpaceLayout.TryDistribute(CommandBar, _primaryFlexibleSpaces);
        };
        // Reapplies a pending open request made before the bar joined the visual tree.
        AttachedToVisualTree += (_, _) => ApplyPendingOverflowState();
    }

    internal CommandBar CommandBar { get; }

    /// <summary>
    /// The menu opens only when there are secondary commands; passing false, or having an empty
    /// overflow, closes it and clears the pending request. An open request is also posted at Loaded
    /// priority so that it is applied again after that pending work runs.
    /// </summary>
    internal void SetOverflowOpen(bool value)
    {
        _openOverflowWhenAttached = value && CommandBar.SecondaryCommands.Count > 0;
        CommandBar.IsOpen = _openOverflowWhenAttached;
        if (_openOverflowWhenAttached)
            Dispatcher.UIThread.Post(ApplyPendingOverflowState, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Maps one node to a command bar element. flexibleWidth is used only for FlexibleSpace, and
    /// isPrimary decides whether primary layout metrics apply. An unknown kind throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private ICommandBarElement CreateElement(
        ToolbarNode item,
        double flexibleWidth,
        Func<string, IImage?>? imageResolver,
        bool isPrimary)
    {
        switch (item.Kind)
        {
            case ToolbarNodeKind.Button:
            {
                var button = CreateButton(item, imageResolver);
                ApplyPrimaryActionLayout(button, item, isPrimary);
                // Forwards the node to the callback; without a callback the click does nothing.
                button.Click += (_, _) => _itemInvoked?.Invoke(item);
                return button;
            }
            case ToolbarNodeKind.ToggleButton:
            {
                var toggle = new CommandBarToggleButton { Label = item.Text, IsEnabled = item.Enabled, IsChecked = item.Pressed, Icon = CreateIcon(item, imageResolver) };
                ApplyPrimaryActionLayout(toggle, item, isPrimary);
                ApplyTooltip(toggle, item);
                toggle.Click += (_, _) => _itemInvoked?.Invoke(item);
                return toggle;
            }
            case ToolbarNodeKind.MenuButton:
            {
                // Empty text gives just "▾", and "Open" gives "Open ▾". The button is enabled only
                // if the item is enabled and has a Menu, and a click calls the same callback as a
                // plain button.
                var button = CreateButton(
                    item,
                    imageResolver,
                    string.IsNullOrEmpty(item.Text) ? "▾" : item.Text + " ▾",
                    item.Enabled && item.Menu is not null);
                ApplyPrimaryActionLayout(button, item, isPrimary);
                button.Click += (_, _) => _itemInvoked?.Invoke(item);
                return button;
            }
            case ToolbarNodeKind.SplitButton:
            {
                // Both halves call the same callback; only the primary half receives action
                // layout, and the arrow half gets split metrics only in the primary bar.
                var element = new ToolbarPreviewSplitCommandElement(
                    item,
                    CreateIcon(item, imageResolver),
                    () => _itemInvoked?.Invoke(item));
                ApplyPrimaryActionLayout(element.PrimaryButton, item, isPrimary);
                if (isPrimary)
                    ToolbarActionMetrics.ApplySplitMenuLayout(element.MenuButton, _density);
                return element;
            }
            case ToolbarNodeKind.Label:
            case ToolbarNodeKind.SearchField:
            case ToolbarNodeKind.SegmentedButton:
                Control content;
                if (item.Kind == ToolbarNodeKind.Label)
                {
                    // The text is trimmed with an ellipsis when it is wider than the width it is
                    // given.
                    content = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Focusable = false };
                }
                else if (item.Kind == ToolbarNodeKind.SearchField)
                {
                    var field = new TextBox
                    {
                        Text = item.Text,
                        PlaceholderText = item.PlaceholderText,
                        IsReadOnly = item.ReadOnly,
                        MaxLength = item.MaximumCharactersAllowed
                    };
                    field.InnerLeftContent = SearchFieldMethods.CreateMagnifierIcon(field);
                    // The clear button starts enabled only for editable fields that already hold
                    // text; using it empties the field.
                    if (item.HasClearButton)
                        field.InnerRightContent = SearchFieldMethods.CreateClearButton(
                            field,
                            !item.ReadOnly && item.Text.Length > 0,
                            () => field.Text = "");
                    content = field;
                }
                else
                {
                    // Icons are resolved per parsed row, in row order; a row without an asset is
                    // resolved with an empty string, and with no resolver every entry is null.
                    var model = SegmentedButtonLayout.Preview(
                        item.Segments,
                        item.SelectionMode,
                        item.AllowEmptySelection,
                        item.EqualSegmentWidths);
                    var view = new SegmentedButtonView { TypographyFontFamily = _segmentFontFamily };
                    view.Update(
                        model.Rows.ToArray(),
                        model.Multiple,
                        model.EqualSegmentWidths,
                        model.Revision,
                        SegmentedButtonLayout.Parse(item.Segments)
                            .Select(row => imageResolver?.Invoke(row.IconAsset ?? ""))
                            .ToArray());
                    view.Activated = (_, _) => _itemInvoked?.Invoke(item);
                    content = view;
                }
                var contentElement = new ToolbarContentCommandElement(content);
                // GetContentWidth is non-null for these three kinds. For example, a SearchField of
                // width 200 measures 200 plus overhead, and subtracting the overhead again gives
                // the content exactly 200.
                contentElement.Update(
                    item.Text,
                    item.Name,
                    item.Tooltip,
                    item.Enabled,
                    GetContentWidth(item)!.Value - ToolbarContentMetrics.LayoutOverhead(_density),
                    _density);
                contentElement.IsInOverflow = !isPrimary;
                // A press anywhere on the wrapper reports activation, whichever inner control was
                // hit.
                contentElement.PointerPressed += (_, _) => _itemInvoked?.Invoke(item);
                return contentElement;
            case ToolbarNodeKind.Separator:
                return new CommandBarSeparator();
            case ToolbarNodeKind.FixedSpace:
                // The item's width is used as given, and the element clamps a negative value to 0.
                return new ToolbarPreviewSpaceCommandElement(item.Width);
            case ToolbarNodeKind.FlexibleSpace:
                return new ToolbarPreviewSpaceCommandElement(flexibleWidth);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Gives the full slot width, including the density overhead, for Label, SearchField and
    /// SegmentedButton, and null for any other kind so that the partitioner uses action metrics.
    /// For segments it rebuilds the preview model and flags which parsed rows have an icon asset.
    /// </summary>
    private double? GetContentWidth(ToolbarNode item)
    {
        return item.Kind switch
        {
            ToolbarNodeKind.Label => ToolbarContentMetrics.LabelWidth(item.Text, item.Width)
                                     + ToolbarContentMetrics.LayoutOverhead(_density),
            ToolbarNodeKind.SearchField => item.Width + ToolbarContentMetrics.LayoutOverhead(_density),
            ToolbarNodeKind.SegmentedButton => ToolbarContentMetrics.SegmentWidth(
                                                   SegmentedButtonLayout.Preview(
                                                       item.Segments,
                                                       item.SelectionMode,
                                                       item.AllowEmptySelection,
                                                       item.EqualSegmentWidths).Rows,
                                                   item.EqualSegmentWidths,
                                                   SegmentedButtonLayout.Parse(item.Segments)
                                                       .Select(row => !string.IsNullOrEmpty(row.IconAsset))
                                                       .ToArray(),
                                                   _segmentFontFamily)
                                               + ToolbarContentMetrics.LayoutOverhead(_density),
            _ => null,
        };
    }

    /// <summary>
    /// label and isEnabled override the item's values; the icon receives the same enabled value, so
    /// a picture icon's state matches its button.
    /// </summary>
    private static CommandBarButton CreateButton(
        ToolbarNode item,
        Func<string, IImage?>? imageResolver,
        string? label = null,
        bool? isEnabled = null)
    {
        var enabled = isEnabled ?? item.Enabled;
        var button = new CommandBarButton
        {
            Label = label ?? item.Text,
            IsEnabled = enabled,
            Icon = CreateIcon(item, imageResolver, enabled)
        };
        ApplyTooltip(button, item);
        return button;
    }

    /// <summary>
    /// An image is used only when the asset name is not blank and the resolver returns an image.
    /// Otherwise a 20×20 symbol icon is created, even for an empty or "None" symbol.
    /// </summary>
    private static IconElement CreateIcon(
        ToolbarNode item,
        Func<string, IImage?>? imageResolver,
        bool? isEnabled = null)
    {
        if (!string.IsNullOrWhiteSpace(item.IconAsset))
        {
            var image = imageResolver?.Invoke(item.IconAsset);
            if (image is not null)
                return new ToolbarPreviewPictureIcon(image, isEnabled ?? item.Enabled);
        }

        return new Telsaren.Studio.Controls.SystemSymbolIconElement { Symbol = item.Symbol, Width = 20, Height = 20 };
    }

    private static void ApplyTooltip(Control control, ToolbarNode item)
    {
        if (!string.IsNullOrWhiteSpace(item.Tooltip))
            ToolTip.SetTip(control, item.Tooltip);
    }

    private void ApplyPrimaryActionLayout(
        TemplatedControl action,
        ToolbarNode item,
        bool isPrimary)
    {
        if (isPrimary)
            ToolbarActionMetrics.ApplyPrimaryActionLayout(
                action,
                item.Text,
                HasConfiguredIcon(item),
                item.Kind == ToolbarNodeKind.MenuButton,
                CommandBar.DefaultLabelPosition,
                _density);
    }

    /// <summary>
    /// A non-blank asset counts even if it later fails to resolve. A symbol of "None", compared
    /// without case, counts as no icon, so Symbol "none" with no asset gives false.
    /// </summary>
    private static bool HasConfiguredIcon(ToolbarNode item)
        => !string.IsNullOrWhiteSpace(item.IconAsset)
           || (!string.IsNullOrWhiteSpace(item.Symbol)
               && !item.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The count is checked again because secondary commands could have changed between the request
    /// and this call.
    /// </summary>
    private void ApplyPendingOverflowState()
    {
        if (_openOverflowWhenAttached && CommandBar.SecondaryCommands.Count > 0)
            CommandBar.IsOpen = true;
    }

    /// <summary>
    /// For example, NaN, 0 or -5 gives 400, and 320 stays 320.
    /// </summary>
    private static double NormaliseWidth(double width)
        => double.IsFinite(width) && width > 0 ? width : 400;
}

/// <summary>
/// Invisible spacer: it ignores hits and focus, and the ICommandBarElement flags are only stored.
/// </summary>
internal sealed class ToolbarPreviewSpaceCommandElement : Border, ICommandBarElement
{
    internal ToolbarPreviewSpaceCommandElement(double width)
    {
        // A width of -10 becomes 0, and MinWidth 0 lets layout keep it at that width.
        Width = Math.Max(0, width);
        MinWidth = 0;
        IsHitTestVisible = false;
        Focusable = false;
    }

    public bool IsCompact { get; set; }
    public bool IsInOverflow { get; set; }
}

/// <summary>
/// A split action built from a labelled CommandBarButton and an arrow button in two auto-sized
/// columns.
/// </summary>
internal sealed class ToolbarPreviewSplitCommandElement : Grid, ICommandBarElement
{
    private readonly CommandBarButton _primaryButton;

    internal ToolbarPreviewSplitCommandElement(
        ToolbarNode item,
        IconElement icon,
        Action invoked)
    {
        ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _primaryButton = new CommandBarButton
        {
            Label = item.Text,
            Icon = icon,
            IsEnabled = item.Enabled
        };
        if (!string.IsNullOrWhiteSpace(item.Tooltip))
            ToolTip.SetTip(_primaryButton, item.Tooltip);
        _primaryButton.Click += (_, _) => invoked();
        // The arrow is at least 28 wide and is enabled only when the item has a Menu; clicking it
        // calls the same callback and opens nothing by itself.
        MenuButton = new Button
        {
            Content = "▾",
            MinWidth = 28,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = item.Enabled && item.Menu is not null
        };
        if (!string.IsNullOrWhiteSpace(item.Tooltip))
            ToolTip.SetTip(MenuButton, item.Tooltip);
        MenuButton.Click += (_, _) => invoked();
        SetColumn(_primaryButton, 0);
        SetColumn(MenuButton, 1);
        Children.Add(_primaryButton);
        Children.Add(MenuButton);
        Focusable = false;
    }

    /// <summary>
    /// Compact state is forwarded only to the primary half.
    /// </summary>
    public bool IsCompact
    {
        get => _primaryButton.IsCompact;
        set => _primaryButton.IsCompact = value;
    }

    internal CommandBarButton PrimaryButton => _primaryButton;
    internal Button MenuButton { get; }

    /// <summary>
    /// Moving into the overflow puts the label to the right; setting the flag back to false leaves
    /// the label position unchanged.
    /// </summary>
    public bool IsInOverflow
    {
        get => _primaryButton.IsInOverflow;
        set
        {
            _primaryButton.IsInOverflow = value;
            if (value)
                _primaryButton.LabelPosition = CommandBarDefaultLabelPosition.Right;
        }
    }
}

/// <summary>
/// Icon element that draws a resolved image in place of a symbol.
/// </summary>
internal sealed class ToolbarPreviewPictureIcon : IconElement
{
    private readonly IImage _image;

    internal ToolbarPreviewPictureIcon(IImage image, bool isEnabled)
    {
        _image = image;
        // Enabled or disabled styling is delegated to the runtime theme before the fixed 20×20
        // size is set.
        DesktopRuntimeTheme.ApplyToolbarPictureIconState(this, isEnabled);
        Width = 20;
        Height = 20;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // The whole image is drawn into the icon's bounds from its top-left, stretched to fill
        // them.
        context.DrawImage(_image, new Rect(Bounds.Size));
    }
}
