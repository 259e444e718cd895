using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ControlInspectorView
{
    /// <summary>What a colour row shows after a refresh: the effective colour, or a mixed selection.</summary>
    internal readonly record struct ColourRowState(int Value, bool IsMixed);

    /// <summary>
    /// A colour row: a swatch that opens the colour picker (previewing through the transaction,
    /// committing once when it closes), a hex box that commits through setter, and an optional
    /// status button (Custom/Default) whose click resets. Returns the refresh that shows a new state.
    /// </summary>
    private Action<ColourRowState> AddColourRow(
        string label,
        int value,
        Action<int> setter,
        bool omitDefault,
        Func<ColourEditTransaction> transaction,
        Func<int> seed,
        int resetValue,
        int resetAlpha,
        bool resetIsSet,
        ColourPaletteToolTipMode hide,
        double customLabelColumnWidth,
        bool chromeIde72,
        Func<string>? secondaryStatusText = null,
        Action? secondaryStatusClick = null)
    {
        var current = value;
        var swatch = new Button { Width = 28, Height = 20, Padding = default, VerticalAlignment = VerticalAlignment.Center };
        var box = InspectorVisualContract.CreateTextBox("", false, "#AARRGGBB");
        var status = new Button { FontSize = 11, Padding = new Avalonia.Thickness(6, 0), IsVisible = secondaryStatusText is not null };
        void Show(ColourRowState state)
        {
            current = state.Value;
            swatch.Background = new SolidColorBrush(PackedColour.ToAvaloniaColor(state.Value));
            box.Text = state.IsMixed ? "" : $"#{unchecked((uint)state.Value):X8}";
            if (secondaryStatusText is not null)
                status.Content = secondaryStatusText();
        }
        InspectorVisualContract.AttachTextCommitHandlers(box, () =>
        {
            if (_suppressSync || !Color.TryParse(box.Text?.Trim(), out var parsed))
                return;
            var colour = PackedColour.FromAvaloniaColor(parsed);
            if (colour == current)
                return;
            setter(colour);
            Show(new ColourRowState(seed(), false));
        });
        swatch.Click += (_, _) =>
        {
            var edit = transaction();
            var picked = seed();
            var changed = false;
            var view = ColourViewFactory.Create(PackedColour.ToAvaloniaColor(picked), true, 0, 0, false, hide);
            view.ColorChanged += (_, args) =>
            {
                changed = true;
                picked = PackedColour.FromAvaloniaColor(args.NewColor);
                edit.Preview(picked);
                swatch.Background = new SolidColorBrush(args.NewColor);
            };
            var flyout = new Flyout { Content = view, Placement = PlacementMode.Bottom };
            flyout.Closed += (_, _) =>
            {
                if (changed)
                    edit.Commit(picked);
                Show(new ColourRowState(seed(), false));
            };
            flyout.ShowAt(swatch);
        };
        status.Click += (_, _) =>
        {
            secondaryStatusClick?.Invoke();
            Show(new ColourRowState(seed(), false));
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(swatch);
        row.Children.Add(box);
        row.Children.Add(status);
        Show(new ColourRowState(value, false));
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(label, row, false, customLabelColumnWidth));
        return Show;
    }
}

public partial class ControlInspectorView
{
    /// <summary>
    /// A picker edit of one colour over the selection: previews write the picked colour as a
    /// custom one, the commit writes it and pushes one undo step back to the colours captured when
    /// the edit began (false when nothing changed or there is no tab to undo in).
    /// </summary>
    private ColourEditTransaction CreateDesignerColourEditTransaction(
        IReadOnlyList<DesignerControlViewModel> controls,
        DesignerColourProperty property)
    {
        var before = CaptureColourStates(controls, property);
        return new ColourEditTransaction(
            value =>
            {
                if (_subscribedVm is { } vm)
                    ApplyCustomColour(controls, property, value, vm);
            },
            value =>
            {
                if (_subscribedVm is not { } vm)
                    return false;
                ApplyCustomColour(controls, property, value, vm);
                return PushColourUndo(property, before, CaptureColourStates(controls, property), vm);
            });
    }
}

public partial class ControlInspectorView
{
    /// <summary>
    /// The TagField chip colours in force for the inspector: the runtime theme's chip surface and
    /// chip text brushes (DesktopThemeResources), transparent where the theme sets none.
    /// </summary>
    private readonly record struct TagFieldPalette(Color ChipSurface, Color ChipText)
    {
        internal static TagFieldPalette Resolve(Control host) => new(
            Read(host, "TelsarenDesktopTagFieldChipSurfaceBrush"),
            Read(host, "TelsarenDesktopTagFieldChipTextBrush"));

        private static Color Read(Control host, string key) =>
            host.TryFindResource(key, host.ActualThemeVariant, out var value)
                ? value switch
                {
                    ISolidColorBrush brush => brush.Color,
                    Color colour => colour,
                    _ => Colors.Transparent,
                }
                : Colors.Transparent;
    }
}
