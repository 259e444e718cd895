// Stand-in for the mobile UI runtime (the Avalonia renderer the native mobile host and the Studio's
// page designer preview draw controls and navigation with). The runtime is not rebuilt: these are the
// types and members the Studio's designer calls, in their plainest working form — each control is a
// plain Avalonia view showing its text, the panel stacks the views, the presentation shows the page.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Telsaren.Mobile.Layout;

/// <summary>A tree view node as the runtime shows it.</summary>
public sealed record MobileTreeNodeSnapshot(
    Guid Id, string Text, bool IsExpanded, IReadOnlyList<MobileTreeNodeSnapshot> Children, string? Symbol);

/// <summary>An image asset's bytes for the scale a view shows it at.</summary>
public sealed class MobileImagePayload
{
    private MobileImagePayload(MobileImageReference reference, MobileResource? resource)
    {
        Reference = reference;
        Resource = resource;
    }

    public MobileImageReference Reference { get; }
    public MobileResource? Resource { get; }

    /// <summary>The variant whose scale is nearest <paramref name="scale"/> (the larger on a tie).</summary>
    public static MobileImagePayload FromAsset(
        MobileImageReference reference, IReadOnlyList<MobileResource> resources, double scale, bool required)
    {
        var variant = reference.Variants
            .OrderBy(candidate => Math.Abs(candidate.Scale - scale)).ThenByDescending(candidate => candidate.Scale)
            .FirstOrDefault();
        var resource = variant is null ? null : resources.FirstOrDefault(item => item.RelativePath == variant.RelativePath);
        if (required && resource is null)
            throw new InvalidOperationException($"Image asset '{reference.LogicalPath}' has no loadable variant.");
        return new MobileImagePayload(reference, resource);
    }
}

/// <summary>What a Markdown view shows and how.</summary>
public sealed record MobileMarkdownContent(
    string Text, double PreferredHeight, bool OpenLinksInBrowser, bool PreserveScrollPosition, double ScrollOffset,
    bool FillRemainingHeight, double MinimumHeight, bool SelectionEnabled);

/// <summary>Everything a control view shows; the runtime re-renders a view from a new state.</summary>
public sealed record MobileControlVisualState(
    Guid PageId, Guid ControlId, string Text, int TextStyle, int TextAlignment, bool Multiline, bool Enabled,
    bool Visible, string AccessibleName, string AccessibleHint, string PlaceholderText, bool Password, bool ReadOnly,
    int MaximumCharactersAllowed, int KeyboardType, int ReturnKey, int CaretIndex, bool Checked, double Value,
    double Minimum, double Maximum, double Step, int DecimalPlaces, MobileImagePayload? ImagePayload, int ImageStretch,
    int ImageAlignment, string AlternativeText, bool Expanded, double CanvasPreferredHeight, bool AllowFocus,
    bool AllowFocusRing, MobileImagePayload? BackdropPayload, int BackdropStretch, long? TextColour, int Symbol,
    int SymbolPosition, double ProgressValue, double ProgressMinimum, double ProgressMaximum, bool ProgressIndeterminate,
    TimeSpan TimeValue, string? TimeFormat, bool TimeUse24HourClock, int TimeMinuteIncrement, DateTime DateValue,
    DateTime? DateMinimum, IReadOnlyList<string>? ListRows, int ListSelectedIndex, MobileTreeNodeSnapshot? Tree,
    long ColourValue, bool ColourShowAlpha, int ColourView, int ColourPalette, MobileMarkdownContent? Markdown,
    bool HasGestureHandlers, long? TextRevision, string? DraftText, IReadOnlyList<string>? TabItems,
    string? AccessibilityValue, double TextAreaHeight, bool HasClearButton, bool ClearOnReturn, string? SearchScope,
    bool Borderless, bool IsAuthoring);

/// <summary>A control's view and the calls that update it.</summary>
public interface IMobileControlAdapter
{
    Control View { get; }
    void ApplyState(MobileControlVisualState state);
    void ApplyTypography(string textScaleToken);
    void PreviewTextColour(long? argb);
}

/// <summary>A control's natural size before arrangement.</summary>
public sealed record MobileControlIntrinsic(double MinimumWidth, double PreferredWidth, double Height, bool Visible, bool FocusEligible);

/// <summary>The height a control takes at the width the arrangement gives it.</summary>
public sealed record MobileControlHeight(double Width, double Height);

/// <summary>The width the arrangement gives each control.</summary>
public sealed record MobileArrangementWidthPlan(IReadOnlyDictionary<Guid, double> Widths);

/// <summary>A navigation stack, its pages and tab icon.</summary>
public sealed record MobilePageSnapshot(Guid InstanceId, Guid? SourceId, string Title, double ScrollOffset);
public sealed record MobileTabIconSnapshot(int Symbol, string? ImagePath);
public sealed record MobileStackSnapshot(Guid Id, string Header, IReadOnlyList<MobilePageSnapshot> Pages, MobileTabIconSnapshot? Icon);

/// <summary>The app's navigation as the runtime presents it.</summary>
public sealed record MobileNavigationSnapshot(
    IReadOnlyList<MobileStackSnapshot> Stacks, int SelectedIndex, bool HasTabs, bool ShowsNavigationBar);

/// <summary>How a presentation change is animated.</summary>
public enum MobileNavigationKind
{
    None,
    Push,
    Pop,
    SelectTab
}

/// <summary>The standard-library control views, made from their bindings.</summary>
public sealed record MobileControlViewBinding(
    Guid ControlId, Guid InstanceId, string ControlType, MobileControlVisualState State, double ImageMaximumHeight,
    string? BackdropName, bool IsAuthoring);

public static class MobileControlViewFactory
{
    public static IMobileControlAdapter Create(MobileControlViewBinding binding) => binding.ControlType switch
    {
        "Image" or "ImageView" or "AsyncImage" or "Backdrop" => new MobileImageViewerView(binding.State),
        "TextArea" => new MobileTextAreaView(binding.State),
        "TextField" or "SecureTextField" => new MobileTextFieldView(binding.State),
        "Canvas" => new MobileCanvasView(binding.State),
        _ => new MobileControlView(binding.State)
    };
}

/// <summary>A plain control view: the control's text (or accessible name) in a bordered box.</summary>
public class MobileControlView : IMobileControlAdapter
{
    protected readonly TextBlock Label = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 6) };

    public MobileControlView(MobileControlVisualState state)
    {
        View = new Border { BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, Child = Label };
        ApplyState(state);
    }

    public Control View { get; }

    public virtual void ApplyState(MobileControlVisualState state)
    {
        Label.Text = state.Text.Length > 0 ? state.Text : state.AccessibleName;
        View.IsEnabled = state.Enabled;
        View.IsVisible = state.Visible;
        PreviewTextColour(state.TextColour);
    }

    public void ApplyTypography(string textScaleToken) { }

    public void PreviewTextColour(long? argb) =>
        Label.Foreground = argb is { } value ? new SolidColorBrush(Color.FromUInt32((uint)value)) : null;
}

public sealed class MobileImageViewerView(MobileControlVisualState state) : MobileControlView(state)
{
    public void ApplyPreviewMaximumHeight(double maximum) => View.MaxHeight = maximum;
}

public sealed class MobileTextFieldView(MobileControlVisualState state) : MobileControlView(state)
{
    /// <summary>The text cut to at most <paramref name="maximum"/> characters without splitting a character; 0 is no limit.</summary>
    public static string TruncateAtBoundary(string text, int maximum)
    {
        if (maximum <= 0 || text.Length <= maximum) return text;
        var cut = maximum;
        if (char.IsHighSurrogate(text[cut - 1])) cut--;
        return text[..cut];
    }
}

public sealed class MobileTextAreaView(MobileControlVisualState state) : MobileControlView(state)
{
    public long Revision { get; private set; }

    /// <summary>Shows a draft text for a text revision.</summary>
    public void ApplyTaggedText(string text, long revision)
    {
        Label.Text = text;
        Revision = revision;
    }
}

public sealed class MobileCanvasView(MobileControlVisualState state) : MobileControlView(state), IDisposable
{
    public void Dispose() => Label.Text = "";
}

/// <summary>The mobile look the preview host installs: the Fluent styles the views use.</summary>
public static class MobileFluentProfile
{
    public static void Install(Styles styles, IResourceDictionary resources) =>
        resources["MobileControlCornerRadius"] = new CornerRadius(8);
}

/// <summary>The panel a page's control views sit in; it places each view in its arranged rectangle.</summary>
public sealed class MobileAdaptivePanel : Panel
{
    private readonly Dictionary<Control, Rect> _frames = [];
    private IReadOnlyList<(Guid Id, MobileSectionText? Text)> _sections = [];

    public IReadOnlyList<(Guid Id, MobileSectionText? Text)> Sections => _sections;

    public void SetSections(IEnumerable<(Guid Id, MobileSectionText? Text)> sections) => _sections = [.. sections];

    /// <summary>True for a view the last arrangement left out.</summary>
    public bool IsArrangementHidden(Control view) => _frames.Count > 0 && !_frames.ContainsKey(view);

    /// <summary>Places each measured row's control in its bounds.</summary>
    public void Apply(MobileArrangementResult result, IReadOnlyDictionary<Guid, Control> controls)
    {
        _frames.Clear();
        foreach (var row in result.Rows)
        {
            if (controls.TryGetValue(row.ControlId, out var view))
                _frames[view] = new Rect(row.Bounds.X, row.Bounds.Y, row.Bounds.Width, row.Bounds.Height);
        }
        InvalidateArrange();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var y = 0d;
        foreach (var child in Children)
        {
            if (_frames.TryGetValue(child, out var frame)) child.Arrange(frame);
            else
            {
                child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
                y += child.DesiredSize.Height;
            }
        }
        return finalSize;
    }
}

/// <summary>Measures control views for the arrangement.</summary>
public static class MobileControlMeasurements
{
    public static Dictionary<Guid, MobileControlIntrinsic> Intrinsic(
        IReadOnlyDictionary<Guid, Control> controls, Func<Control, bool> isArrangementHidden) =>
        controls.ToDictionary(entry => entry.Key, entry =>
        {
            entry.Value.Measure(Size.Infinity);
            var size = entry.Value.DesiredSize;
            return new MobileControlIntrinsic(0, size.Width, size.Height, !isArrangementHidden(entry.Value), entry.Value.Focusable);
        });

    public static Dictionary<Guid, MobileControlHeight> Heights(
        MobileArrangementWidthPlan plan, IReadOnlyDictionary<Guid, Control> controls, MobileAdaptivePanel panel) =>
        controls.Where(entry => plan.Widths.ContainsKey(entry.Key)).ToDictionary(entry => entry.Key, entry =>
        {
            var width = plan.Widths[entry.Key];
            entry.Value.Measure(new Size(width, double.PositiveInfinity));
            return new MobileControlHeight(width, entry.Value.DesiredSize.Height);
        });
}

/// <summary>Shows the current page of a navigation snapshot in a host, with its title.</summary>
public sealed class MobileAvaloniaPresentation(ContentControl host, object? lifecycle) : IDisposable
{
    private readonly Dictionary<Guid, MobilePageForm> _forms = [];

    public object? Lifecycle { get; } = lifecycle;

    public void Present(MobileNavigationSnapshot snapshot, MobileNavigationKind kind, Action<bool, Exception?> completed)
    {
        try
        {
            var stack = snapshot.Stacks.Count == 0 ? null : snapshot.Stacks[Math.Clamp(snapshot.SelectedIndex, 0, snapshot.Stacks.Count - 1)];
            var page = stack?.Pages.LastOrDefault();
            var title = new TextBlock
            {
                Text = page?.Title ?? "",
                HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = FontWeight.SemiBold
            };
            var content = new Border();
            host.Content = new DockPanel { Children = { title, content } };
            DockPanel.SetDock(title, Dock.Top);
            _forms.Clear();
            if (page is not null) _forms[page.InstanceId] = new MobilePageForm(content);
            completed(true, null);
        }
        catch (Exception exception)
        {
            completed(false, exception);
        }
    }

    /// <summary>The form a presented page fills.</summary>
    public MobilePageForm FormForPage(Guid instanceId) =>
        _forms.TryGetValue(instanceId, out var form) ? form : throw new InvalidOperationException("The page is not presented.");

    public void Dispose()
    {
        _forms.Clear();
        host.Content = null;
    }
}

/// <summary>The area of a presented page below its navigation chrome.</summary>
public sealed class MobilePageForm(Control content)
{
    /// <summary>The page area's rectangle in <paramref name="viewport"/>'s coordinates.</summary>
    public MobileLayoutRect CaptureFrame(Visual viewport)
    {
        var origin = content.TranslatePoint(default, viewport) ?? default;
        return new MobileLayoutRect(origin.X, origin.Y, content.Bounds.Width, content.Bounds.Height);
    }
}

/// <summary>The navigation as a vertical bar beside the page (a side tab bar): one entry per stack,
/// the selected one emphasised, its top page's title beneath when it has a navigation bar.</summary>
public sealed class MobilePreviewVerticalBar : Border
{
    public void Present(MobileNavigationSnapshot snapshot, bool isDualScreen, bool isLandscape)
    {
        var entries = new StackPanel { Spacing = isLandscape ? 4 : 8, Margin = new Thickness(4, isDualScreen ? 24 : 8) };
        for (var index = 0; index < snapshot.Stacks.Count; index++)
        {
            var stack = snapshot.Stacks[index];
            var selected = index == snapshot.SelectedIndex;
            entries.Children.Add(new TextBlock
            {
                Text = stack.Header,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
                Opacity = selected ? 1 : 0.6,
            });
            if (selected && snapshot.ShowsNavigationBar && stack.Pages.LastOrDefault() is { Title.Length: > 0 } page)
                entries.Children.Add(new TextBlock { Text = page.Title, TextWrapping = TextWrapping.Wrap, FontSize = 11 });
        }
        Child = entries;
    }
}

/// <summary>
/// The native mobile renderer's version facts. The run build cache mixes the validator version into
/// its identity so a cache built for another renderer validator is never reused; the stand-in
/// renderer has one validator, version 1.
/// </summary>
public static class SPNativeMobileRenderer
{
    public const int ValidatorVersion = 1;
}
