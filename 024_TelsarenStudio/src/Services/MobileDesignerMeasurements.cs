/*
 * Builds an offscreen, non-interactive Avalonia preview of a mobile layout document so the
 * designer can read control sizes and positions. `Prepare` must run first. It rebuilds one view
 * adapter per visual control only when the document instance or display scale changes. On every
 * call it updates gesture flags, flow direction and typography, realizes templates and measures
 * the host at the viewport size. Later calls read or place those same views through shared
 * dictionaries keyed by control id: `Intrinsic`, `Heights` and `Arrange`, plus the transient
 * preview setters. `Release` drops every view, adapter and visual state, forcing the next
 * `Prepare` to rebuild.
 */
namespace Telsaren.Studio.Services;

using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Documents;
using Avalonia.VisualTree;
using Avalonia.Styling;
using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.VM;

internal sealed class MobileDesignerMeasurements
{
    /// <summary>
    /// Runs once, before the first instance is created, so the Cupertino settings are in place
    /// before any preview view is built.
    /// </summary>
    static MobileDesignerMeasurements()
    {
        // The design host must not install Cupertino's process-wide hooks.
        global::Cupertino.Controls.CupertinoFlyoutTransition.ProcessWideHooksEnabled = false;
        global::Cupertino.Controls.GlassSurface.UseBlurredFallbackInLight = true;
    }

    private readonly MobileAdaptivePanel _panel;
    /// <summary>
    /// Each control's view, the same object as its adapter's `View`, used for measurement and
    /// arrangement.
    /// </summary>
    private readonly Dictionary<Guid, Control> _controls = [];
    private readonly Dictionary<Guid, IMobileControlAdapter> _adapters = [];
    /// <summary>
    /// Committed visual state per control, keeping the authored `Visible` value; views receive it
    /// only through `AuthoringState`.
    /// </summary>
    private readonly Dictionary<Guid, MobileControlVisualState> _states = [];
    /// <summary>
    /// Draft text per multi-line editor. `ReleaseControls` does not clear it, so a rebuild in
    /// `Prepare` reapplies the draft to the new view.
    /// </summary>
    private readonly Dictionary<Guid, string> _textAreaDrafts = [];
    /// <summary>
    /// Controls authored `Visible=false` and everything beneath them, filled during a rebuild by
    /// the `HideSubtree` local function.
    /// </summary>
    private readonly HashSet<Guid> _hiddenControls = [];
    private readonly MobileDesignerNavigationPresentation _navigation;
    private MobileLayoutDocument? _document;
    private double _displayScale;
    private string? _pageCode;

    public ThemeVariantScope Host { get; }
    public IReadOnlyDictionary<Guid, IMobileControlAdapter> Adapters => _adapters;
    public bool IsHidden(Guid id) => _hiddenControls.Contains(id);
    /// <summary>
    /// Per-control messages from building initial state, such as a missing image asset; cleared on
    /// release.
    /// </summary>
    public List<(Guid ControlId, string Message)> Notices { get; } = [];

    public MobileDesignerMeasurements()
    {
        _panel = new MobileAdaptivePanel { FlowDirection = FlowDirection.LeftToRight };
        _navigation = new MobileDesignerNavigationPresentation();
        var surface = new Grid();
        surface.Children.Add(_navigation.Host); // back behind controls, bar above
        surface.Children.Add(_panel);
        // The host ignores hit testing because the preview only serves measurement and layout.
        Host = new MobileDesignerThemeScope { Child = surface, IsHitTestVisible = false };
        Host.Styles.Add(new global::Avalonia.Themes.Fluent.FluentTheme());
        Host.Styles.Add(new global::Cupertino.Themes.CupertinoTheme());
        // Fluent's desktop TreeViewItem chrome adds its own margin.
        Host.Styles.Add(new global::Avalonia.Styling.Style(x =>
            x.OfType<global::Avalonia.Controls.TreeViewItem>())
        {
            Setters = { new global::Avalonia.Styling.Setter(
                global::Avalonia.Layout.Layoutable.MarginProperty,
                new global::Avalonia.Thickness(0)) },
        });
        MobileFluentProfile.Install(Host.Styles, Host.Resources);
        // Inherited text uses the Cupertino font, body size and label brush.
        Host.Bind(TextElement.FontFamilyProperty,
            Host.GetResourceObservable("CupertinoFontFamily"));
        Host.Bind(TextElement.FontSizeProperty,
            Host.GetResourceObservable("CupertinoFontSize17"));
        Host.Bind(TextElement.ForegroundProperty,
            Host.GetResourceObservable("CupertinoLabelBrush"));
        // The offscreen preview takes no part in Tab navigation.
        KeyboardNavigation.SetTabNavigation(Host, KeyboardNavigationMode.None);
        ((ISupportInitialize)Host).BeginInit();
        ((ISupportInitialize)Host).EndInit();
    }

    /// <summary>
    /// Callers pass the same document instance to skip a rebuild; a new instance, or a different
    /// display scale, discards and recreates every view.
    /// </summary>
    public void Prepare(MobileLayoutDocument document, MobileLayoutEnvironment environment, bool dark, IReadOnlyList<ImageAsset> assets, string pageCode)
    {
        Host.RequestedThemeVariant = dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
        Host.FlowDirection = environment.Direction == MobileLayoutDirection.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Host.Width = environment.Viewport.Width;
        Host.Height = environment.Viewport.Height;

        // Recurses through rows, then columns, then a control's Expander children. The `Add` check
        // stops repeat visits, so a shared or already-hidden id is walked once.
        void HideSubtree(Guid id)
        {
            if (!_hiddenControls.Add(id)) return; // already hidden
            if (document.Rows.TryGetValue(id, out var row))
            {
                foreach (var child in row.ChildIds) HideSubtree(child);
            }
            else if (document.Columns.TryGetValue(id, out var column))
            {
                foreach (var child in column.ChildIds) HideSubtree(child);
            }
            else if (document.Controls.TryGetValue(id, out var control))
            {
                // An Expander's children belong to its subtree.
                foreach (var child in control.ExpanderChildIds) HideSubtree(child);
            }
        }

        // After `Release`, `_document` is null, so the next call always rebuilds even with the
        // same document.
        if (!ReferenceEquals(document, _document) || environment.DisplayScale != _displayScale)
        {
            ReleaseControls();
            _document = document;
            _displayScale = environment.DisplayScale;
            _panel.SetSections(document.Columns.Values
                .Where(column => column.IsSection)
                .Select(column => (column.Id, column.Section)));
            // Controls flagged non-visual get no view, adapter or state, so later lookups by their
            // id find nothing.
            var visibleControls = document.Controls.Values.Where(control => !control.IsNonVisual);
            // A widget authored Visible=false hides its whole subtree in the preview.
            foreach (var layout in visibleControls)
            {
                if (!bool.Parse(MobileInitialProperties.ValueFor(
                    layout,
                    "Visible")))
                {
                    HideSubtree(layout.Id);
                }
            }
            foreach (var layout in visibleControls)
            {
                var state = InitialState(document.PageId, layout, assets, environment.DisplayScale);
                // The view is built from `AuthoringState`, so it is always visible; the image
                // maximum height defaults to 240 when sizing sets none, and only a `Backdrop`
                // passes its name.
                var adapter = MobileControlViewFactory.Create(new MobileControlViewBinding(
                    layout.Id,
                    layout.Id,
                    layout.Type.ToString(),
                    AuthoringState(state),
                    layout.Sizing.ImageMaximumHeight ?? 240d,
                    layout.Type == MobileLayoutControlType.Backdrop ? layout.Name : null,
                    true));
                _adapters.Add(layout.Id, adapter);
                _states.Add(layout.Id, state);
                if (_textAreaDrafts.TryGetValue(layout.Id, out var draft)) ApplyTextAreaPreview(layout.Id, draft);
                _controls.Add(layout.Id, adapter.View);
                // A hidden control stays in the panel at zero opacity, so it still measures and
                // takes layout space but does not show.
                adapter.View.Opacity = IsHidden(layout.Id) ? 0 : 1;
                _panel.Children.Add(adapter.View);
                ((ISupportInitialize)adapter.View).BeginInit();
                ((ISupportInitialize)adapter.View).EndInit();
            }
        }
        // `_pageCode` is reset on release, so after a rebuild the handler scan runs again even for
        // unchanged code.
        if (_pageCode != pageCode)
        {
            // A button has gesture handlers when the page code declares a
            // tap or long-press handler for it.
            var handlers = WebHandlerSource.DeclaredMethodNames(pageCode);
            foreach (var control in document.Controls.Values.Where(control =>
                control.Type == MobileLayoutControlType.Button))
            {
                // For a button named `Save`, a declared `Save_Tapped` or `Save_LongPressed` method
                // sets `HasGestureHandlers` to true; the state is re-applied only when that flag
                // changes.
                var hasTapHandler = handlers.Contains(control.Name + "_Tapped");
                var hasLongPressHandler = handlers.Contains(control.Name + "_LongPressed");
                var hasGestureHandlers = hasTapHandler || hasLongPressHandler;
                if (_states[control.Id].HasGestureHandlers != hasGestureHandlers)
                {
                    _states[control.Id] = _states[control.Id] with { HasGestureHandlers = hasGestureHandlers };
                    _adapters[control.Id].ApplyState(AuthoringState(_states[control.Id]));
                }
            }
            _pageCode = pageCode;
        }
        // These steps run on every call, not only after a rebuild, so direction and text-scale
        // changes reach existing views.
        foreach (var adapter in _adapters.Values)
        {
            adapter.View.FlowDirection = Host.FlowDirection;
            adapter.ApplyTypography(environment.TextScaleToken);
        }
        // Templates are realized before `Measure` so measurement sees the controls' full visual
        // trees.
        foreach (var control in _controls.Values) PrepareTemplate(control);
        Host.Measure(new Size(environment.Viewport.Width, environment.Viewport.Height));
    }

    /// <summary>
    /// Places the navigation bar. A docked bar is prepared by the navigation
    /// presentation; otherwise a page with a header title reserves the bar's
    /// height at the top of the safe insets. Returns the adjusted environment.
    /// </summary>
    public MobileLayoutEnvironment PrepareNavigation(
        MobileLayoutDocument document, MobileNavigationNode? root,
        MobileLayoutEnvironment environment, MobileNavigationBarPlacement placement)
    {
        // In the docked case the navigation presentation computes the environment itself;
        // otherwise any docked bar is released first.
        if (placement == MobileNavigationBarPlacement.Docked)
        {
            return _navigation.Prepare(document, root, environment, Host);
        }
        _navigation.Release();
        // Only a page with a header title needs room for the bar.
        if (document.TitleStyle != MobilePageTitleStyle.Header || document.Header.Length == 0)
        {
            return environment;
        }
        // Example: a header-titled page with a top safe inset of 47 returns an environment whose
        // top inset is 127, leaving all other values unchanged.
        return environment with
        {
            SafeInsets = environment.SafeInsets with { Top = environment.SafeInsets.Top + 80d },
        };
    }

    /// <summary>Applies styling and templates down the visual tree so that
    /// offscreen measurement reads realized controls.</summary>
    internal static void PrepareTemplate(Control control)
    {
        control.ApplyStyling();
        if (control is TemplatedControl templated) templated.ApplyTemplate();
        // A presenter that holds content but has not yet created its child gets one now, so the
        // recursion below can reach it.
        if (control is ContentPresenter { Content: not null, Child: null } presenter)
            presenter.UpdateChild();
        foreach (var child in control.GetVisualChildren().OfType<Control>())
            PrepareTemplate(child);
    }

    public Dictionary<Guid, MobileControlIntrinsic> Intrinsic()
    {
        // Measures every view, then adjusts only the hidden ones.
        var intrinsic = MobileControlMeasurements.Intrinsic(_controls, _panel.IsArrangementHidden);
        // A control hidden from the start must not be a keyboard stop.
        foreach (var id in _controls.Keys)
        {
            if (!IsHidden(id)) continue;
            // A hidden control keeps its measured `Visible` value unless the document places it in
            // the footer, where it becomes invisible; either way it can never take focus.
            intrinsic[id] = intrinsic[id] with
            {
                FocusEligible = false,
                Visible = _document?.IsInFooter(id) != true && intrinsic[id].Visible,
            };
        }
        return intrinsic;
    }

    /// <summary>The design preview always shows a control, even one authored
    /// Visible=false, so the canvas can measure and lay it out.</summary>
    private static MobileControlVisualState AuthoringState(MobileControlVisualState state) =>
        state with { Visible = true };

    public Dictionary<Guid, MobileControlHeight> Heights(MobileArrangementWidthPlan plan) =>
        MobileControlMeasurements.Heights(plan, _controls, _panel);

    public void Arrange(MobileArrangementResult result) => _panel.Apply(result, _controls);

    /// <summary>Applies a transient design-time canvas height to a
    /// control's preview.</summary>
    public void ApplyPreviewCanvasHeight(Guid id, double height)
    {
        // The canvas height is stored in the committed state, not only sent to the view, so any
        // later re-application of that state keeps the height.
        if (_states.TryGetValue(id, out var state) && _adapters.TryGetValue(id, out var adapter))
        {
            _states[id] = state with { CanvasPreferredHeight = height };
            adapter.ApplyState(AuthoringState(_states[id]));
        }
    }

    /// <summary>Applies a transient maximum height to an image
    /// control's preview.</summary>
    public void ApplyPreviewImageMaximumHeight(Guid id, double maximum)
    {
        if (_adapters.TryGetValue(id, out var adapter) &&
            adapter is MobileImageViewerView image)
        {
            image.ApplyPreviewMaximumHeight(maximum);
        }
    }

    public void PreviewTextColour(Guid id, long? colour)
    {
        // Only the view changes here; `ResetTextColourPreview` restores the colour by re-applying
        // the stored state.
        if (_adapters.TryGetValue(id, out var adapter)) adapter.PreviewTextColour(colour);
    }

    /// <summary>Returns the adapter to its committed visual state.</summary>
    public void ResetTextColourPreview(Guid id)
    {
        if (_adapters.TryGetValue(id, out var adapter) && _states.TryGetValue(id, out var state))
        {
            adapter.ApplyState(AuthoringState(state));
        }
    }

    /// <summary>Previews draft text in one or more multi-line editors;
    /// a null draft restores the authored text.</summary>
    internal void PreviewTextAreaText(IReadOnlyList<Guid> ids, string? draft)
    {
        foreach (var id in ids)
        {
            // Storing the draft lets a later rebuild in `Prepare` show it again; a null draft
            // clears the stored entry and restores the authored text.
            if (draft is null) _textAreaDrafts.Remove(id);
            else _textAreaDrafts[id] = draft;
            ApplyTextAreaPreview(id, draft);
        }
    }

    private void ApplyTextAreaPreview(Guid id, string? draft)
    {
        // Returns without effect for ids that are not multi-line editors or that have no state,
        // such as when no rebuild has happened yet.
        if (_adapters.GetValueOrDefault(id) is not MobileTextAreaView textArea ||
            !_states.TryGetValue(id, out var state)) return;
        // Draft text is cut to the control's `MaximumCharactersAllowed`, just as authored text is
        // in `InitialState`; a null `TextRevision` is passed as 0.
        var text = draft is null
            ? state.Text
            : MobileTextFieldView.TruncateAtBoundary(draft, state.MaximumCharactersAllowed);
        textArea.ApplyTaggedText(text, state.TextRevision ?? 0);
    }

    public void Release()
    {
        _navigation.Release();
        ReleaseControls();
    }

    private void ReleaseControls()
    {
        // Image viewers receive their state with the image payload removed, and canvas views are
        // disposed, before the views are dropped from the panel.
        foreach (var (id, adapter) in _adapters)
        {
            if (adapter is MobileImageViewerView)
            {
                adapter.ApplyState(_states[id] with { ImagePayload = null });
            }
            (adapter as MobileCanvasView)?.Dispose();
        }
        _panel.SetSections(Array.Empty<(Guid Id, MobileSectionText Text)>());
        _panel.Children.Clear();
        _adapters.Clear();
        _controls.Clear();
        _states.Clear();
        // `_textAreaDrafts` is not cleared here, so pending editor drafts outlive a rebuild.
        _hiddenControls.Clear();
        Notices.Clear();
        _document = null;
        _pageCode = null;
    }

    private MobileControlVisualState InitialState(
        Guid pageId, MobileLayoutControl control, IReadOnlyList<ImageAsset> assets, double scale)
    {
        // Field names come from the initial-property list for this control type; `ToDictionary`
        // throws if that list repeats a name.
        var fields = MobileInitialProperties.ForType(control.Type)
            .ToDictionary(field => field.Name);
        // A name the control type does not define yields the fallback instead of a stored value.
        string Field(string name, string fallback = "") =>
            fields.TryGetValue(name, out var field)
                ? MobileInitialProperties.ValueFor(control, field)
                : fallback;
        // The fallback passes through `ToString`, giving "True" or "False", which `bool.Parse`
        // accepts.
        bool Flag(string name, bool fallback) =>
            bool.Parse(Field(name, fallback.ToString()));
        // Both the fallback and the parse use the invariant culture, so values such as 0.5
        // round-trip regardless of the machine's locale.
        double Number(string name, double fallback) =>
            double.Parse(Field(name, fallback.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                System.Globalization.CultureInfo.InvariantCulture);
        int Ordinal(string name, int fallback)
        {
            // The fallback applies only when the field is missing; a stored value that is not
            // among the field's choices gives -1 from `IndexOf`.
            if (!fields.TryGetValue(name, out var field)) return fallback;
            return Array.IndexOf(field.Choices, Field(name));
        }
        // A missing or unreadable image asset is reported as a notice.
        MobileImagePayload? image = null;
        var imageName = control.Type switch
        {
            MobileLayoutControlType.Image => Field("Image"),
            MobileLayoutControlType.Backdrop => Field("Backdrop"),
            _ => "",
        };
        // Only `Image` and `Backdrop` controls with a non-empty asset name load an image; a
        // failure leaves `image` null and records a notice instead of aborting the build.
        if (imageName.Length > 0)
        {
            try
            {
                // Asset paths match case-insensitively, so `Photos/Cat.png` finds
                // `photos/cat.png`.
                var asset = assets.FirstOrDefault(candidate =>
                    candidate.LogicalPath.Equals(imageName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"Image asset '{imageName}' was not found.");
                image = MobileImagePayload.FromAsset(
                    new MobileImageReference(asset.LogicalPath, [.. asset.Variants.Select(variant =>
                        new MobileImageVariantReference(variant.RelativePath, variant.Scale))]),
                    [.. asset.Variants.Select(variant => new MobileResource(variant.RelativePath, variant.Data))],
                    scale, true);
            }
            catch (Exception exception) when (exception is RuntimeError or InvalidOperationException or ArgumentException)
            {
                Notices.Add((control.Id, $"'{control.Name}': {exception.Message}"));
            }
        }
        // Authored value and progress values are clamped to [`Minimum`, `Maximum`], 0 to 100 by
        // default; `Math.Clamp` throws if the authored minimum exceeds the maximum.
        var minimum = Number("Minimum", 0);
        var maximum = Number("Maximum", 100);
        var text = Field("Text");
        // A missing `MaximumCharactersAllowed` field gives 0.
        var maxChars = int.Parse(Field("MaximumCharactersAllowed", "0"), System.Globalization.CultureInfo.InvariantCulture);
        if (control.Type is MobileLayoutControlType.TextField or MobileLayoutControlType.SecureTextField or MobileLayoutControlType.TextArea)
        {
            text = MobileTextFieldView.TruncateAtBoundary(text, maxChars);
        }
        var accessibleLabel = Field("AlternativeText");
        // An authored AccessibleName wins, then the alternative text, then
        // the current content, then the control's name.
        var accessibleName = Field("AccessibleName");
        if (accessibleName.Length == 0)
        {
            // Example: no authored name or alternative text, with text "OK", gives "OK"; with
            // empty text as well, the control's name is used.
            accessibleName = accessibleLabel.Length > 0 ? accessibleLabel
                : text.Length > 0 ? text
                : control.Name;
        }
        // An unknown symbol name, or a definition without a value, yields symbol 0.
        var symbol = SystemSymbolRegistry.TryGetDefinition(Field("Symbol"), out var descriptor) && descriptor is not null ? descriptor.Value : 0;
        IReadOnlyList<string>? listRows = null;
        int listSelectedIndex = -1;
        if (control.Type is MobileLayoutControlType.OptionsList or MobileLayoutControlType.TabBar)
        {
            var rows = Field("Rows");
            // An empty `Rows` value gives one blank row rather than none, so the list or tab bar
            // still has an item.
            listRows = rows.Length == 0 ? [""] : rows.Split('\n');
            if (int.TryParse(
                    Field("SelectedRowIndex"),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var selectedIndex))
            {
                // Example: rows "A\nB\nC" with `SelectedRowIndex` 7 gives 2, and -5 gives -1; text
                // that is not an integer leaves -1.
                listSelectedIndex = Math.Clamp(selectedIndex, -1, listRows.Count - 1);
            }
        }
        MobileTreeNodeSnapshot? tree = null;
        if (control.Type == MobileLayoutControlType.TreeView)
        {
            var nodes = MobileTreeText.Parse(Field("Nodes"));
            // The root always uses `Guid.Empty`. An empty node list yields one blank child, so the
            // tree never renders empty. Each node gets a fresh `Guid` on every build, so node ids
            // differ between rebuilds.
            tree = nodes.Count == 0
                ? new MobileTreeNodeSnapshot(Guid.Empty, "", false,
                [new MobileTreeNodeSnapshot(Guid.NewGuid(), "", true, [], null)], null)
                : new MobileTreeNodeSnapshot(Guid.Empty, "", false, [.. nodes.Select(ExpandedNode)], null);
        }
        // A `TimePicker` with no authored initial time shows the current hour and minute with
        // seconds set to zero.
        var now = DateTime.Now;
        // Only a `TextArea` reads `PreferredHeight` for this value; every other type uses 110.
        var textAreaHeight = control.Type == MobileLayoutControlType.TextArea
            ? Number("PreferredHeight", 110)
            : 110;
        // The positional arguments must follow the constructor's parameter order exactly; the
        // initializer after the argument list then overrides or adds named members.
        var state = new MobileControlVisualState(
            pageId,
            control.Id,
            text,
            Ordinal("TextStyle", 0),
            Ordinal("TextAlignment", 0),
            Flag("Multiline", true),
            Flag("Enabled", true),
            Flag("Visible", true),
            accessibleName,
            Field("AccessibleHint"),
            Field("PlaceholderText"),
            Flag("Password", false),
            Flag("ReadOnly", false),
            maxChars,
            Ordinal("KeyboardType", 0),
            Ordinal("ReturnKey", 0),
            0,
            Flag("Checked", false),
            Math.Clamp(Number("Value", 0), minimum, maximum),
            minimum,
            maximum,
            0,
            0,
            control.Type == MobileLayoutControlType.Image ? image : null,
            Ordinal("Stretch", 2),
            Ordinal("ImageAlignment", 0),
            accessibleLabel,
            false,
            Number("PreferredHeight", 200),
            Flag("AllowFocus", false),
            Flag("AllowFocusRing", true),
            control.Type == MobileLayoutControlType.Backdrop ? image : null,
            Ordinal("BackdropStretch", 2),
            null,
            0,
            0,
            0,
            0,
            100,
            false,
            default(TimeSpan),
            null,
            true,
            1,
            default(DateTime),
            null,
            null,
            -1,
            null,
            0xFFFFFFFF,
            true,
            0,
            0,
            null,
            false,
            null,
            null,
            null,
            null,
            textAreaHeight,
            false,
            true,
            null,
            false,
            false)
        {
            // An unreadable `TextColour` leaves the colour null rather than failing.
            TextColour = MobileInitialProperties.TryParseColour(
                    Field("TextColour"), out var colour)
                ? colour
                : null,
            Markdown = control.Type == MobileLayoutControlType.MarkdownView
                ? new MobileMarkdownContent(
                    Field("MarkdownText"),
                    Number("PreferredHeight", 200),
                    Flag("OpenLinksInBrowser", true),
                    Flag("PreserveScrollPosition", true),
                    0,
                    Flag("FillRemainingHeight", false),
                    0,
                    false)
                : null,
            HasClearButton = Flag("HasClearButton", true),
            ClearOnReturn = Flag("ClearOnReturn", false),
            Symbol = symbol,
            SymbolPosition = Ordinal("SymbolPosition", 0),
            Borderless = Flag("Borderless", false),
            ProgressValue = Math.Clamp(Number("Value", 0), minimum, maximum),
            ProgressMinimum = minimum,
            ProgressMaximum = maximum,
            ProgressIndeterminate = Flag("Indeterminate", false),
            TimeValue = control.Type == MobileLayoutControlType.TimePicker
                ? MobileInitialProperties.TimePickerInitialTime(control)
                    ?? new TimeSpan(now.Hour, now.Minute, 0)
                : default,
            TimeUse24HourClock = Flag("Use24HourClock", true),
            TimeMinuteIncrement = int.Parse(Field("MinuteIncrement", "1"), System.Globalization.CultureInfo.InvariantCulture),
            DateValue = DateTime.TryParseExact(Field("SelectedDate"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dateValue) ? dateValue : DateTime.Today,
            ListRows = listRows,
            ListSelectedIndex = listSelectedIndex,
            Tree = tree,
            ColourValue = MobileInitialProperties.TryParseColour(
                    Field("SelectedColour"), out var selectedColour)
                ? selectedColour
                : 0xFFFFFFFF,
            ColourShowAlpha = Flag("ShowAlpha", true),
            ColourView = Ordinal("SelectedView", 0),
            ColourPalette = Ordinal("Palette", 0),
            Expanded = control.Type == MobileLayoutControlType.Expander,
        };
        return state;
    }

    /// <summary>
    /// Copies an authored node and all its descendants recursively, passing true as the third
    /// argument at every level.
    /// </summary>
    private static MobileTreeNodeSnapshot ExpandedNode(MobileAuthoredTreeNode node) =>
        new(
            Guid.NewGuid(),
            node.Text,
            true,
            [.. node.Children.Select(ExpandedNode)],
            null);
}
