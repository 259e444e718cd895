using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

// MOB-13: macOS measurement/representation host for MOB-07 rendering (WinUI has its own).
// NOM-49: the representation presentation inside this host is the SelectedNavigationItem
// chain (MobileDesignerNavigationPresentation; devices without it keep the document's
// imported NavigationType). The SAME retained adapters render every preview path and feed
// DocumentTab editor widgets via MobileDesignerCanvas.ControlFor.
internal sealed class MobileDesignerMeasurements
{
    private MobileLayoutDocument? _document;
    private double _displayScale;
    private string? _pageCode;
    private readonly MobileAdaptivePanel _panel = new() { FlowDirection = Avalonia.Media.FlowDirection.LeftToRight };
    private readonly Dictionary<Guid, Control> _controls = new();
    private readonly Dictionary<Guid, IMobileControlAdapter> _adapters = new();
    private readonly Dictionary<Guid, MobileControlVisualState> _states = new();
    private readonly HashSet<Guid> _hiddenControls = new();
    private readonly MobileDesignerNavigationPresentation _navigation = new();

    static MobileDesignerMeasurements()
    {
        // .NE10: the authoring surface is a LOCAL island (CLAUDE.md) — the Cupertino pop-up
        // transitions' exit/remove Completed hooks are process-global, and a design preview
        // must never alter HOST-process behaviour after its transition completes.
        Cupertino.Controls.CupertinoFlyoutTransition.ProcessWideHooksEnabled = false;
        // Cupertino's GlassSurface may sample the host/window visual backdrop; authoring-only preview
        // instead uses its documented fallback inside this island for every document and focus state.
        Cupertino.Controls.GlassSurface.UseBlurredFallbackInLight = true;
    }

    public ThemeVariantScope Host { get; }

    public IReadOnlyDictionary<Guid, IMobileControlAdapter> Adapters => _adapters;

    public List<(Guid Id, string Message)> Notices { get; } = new();

    public MobileDesignerMeasurements()
    {
        Grid content = new();
        content.Children.Add(_navigation.Host);
        content.Children.Add(_panel);
        MobileDesignerThemeScope scope = new()
        {
            Child = content,
            // The scope is a passive isolation boundary: it must not become head-of-tree
            // and steal WindowFocus from the focusable canvas/toolbar controls.
            IsHitTestVisible = false,
        };
        Host = scope;
        // Native Fluent and Cupertino share the same platform resource keys. MOB-102 keeps both
        // profiles loaded inside the authoring island so selecting a project profile cannot
        // mutate the host window's resource scope during a preview refresh.
        Host.Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        Host.Styles.Add(new Cupertino.Themes.CupertinoTheme());
        // TreeView panels measure their items through an internal item presenter whose Margin
        // defaults to double.NaN, which Decorator's ArgumentTests rejection turns into an
        // uncaught UI-thread exception during the designer's first measure.
        Host.Styles.Add(new Style(static s => s.OfType<TreeViewItem>()) { Setters = { new Setter(Layoutable.MarginProperty, default(Thickness)) } });
        MobileFluentProfile.Install(Host.Styles, Host.Resources);
        Host.Bind(TextElement.FontFamilyProperty, Host.GetResourceObservable("CupertinoFontFamily"), Avalonia.Data.BindingPriority.LocalValue);
        Host.Bind(TextElement.FontSizeProperty, Host.GetResourceObservable("CupertinoFontSize17"), Avalonia.Data.BindingPriority.LocalValue);
        Host.Bind(TextElement.ForegroundProperty, Host.GetResourceObservable("CupertinoLabelBrush"), Avalonia.Data.BindingPriority.LocalValue);
        // MOB-102: passive preview surface must not keyboard-navigate into Focusable controls.
        Avalonia.Input.KeyboardNavigation.SetTabNavigation(Host, Avalonia.Input.KeyboardNavigationMode.None);
        Host.BeginInit();
        Host.EndInit();
    }

    public void Prepare(MobileLayoutDocument document, MobileLayoutEnvironment environment, bool dark, IReadOnlyList<ImageAsset> assets, string pageCode)
    {
        Host.RequestedThemeVariant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
        Host.FlowDirection = environment.Direction == MobileLayoutDirection.RightToLeft
            ? Avalonia.Media.FlowDirection.RightToLeft
            : Avalonia.Media.FlowDirection.LeftToRight;
        Host.Width = environment.Viewport.Width;
        Host.Height = environment.Viewport.Height;
        // Display scale takes part in the rebuild test because image payloads are decoded at that
        // scale in InitialState, so a scale change must rebuild them.
        if (!ReferenceEquals(document, _document) || environment.DisplayScale != _displayScale)
        {
            ReleaseControls();
            _document = document;
            _displayScale = environment.DisplayScale;
            // Hidden containers suppress their entire subtree for this preview layout; the
            // document is never mutated and the authored flags return with the next layout.
            void HideSubtree(Guid id)
            {
                // HashSet.Add returning false stops the walk at an id that is already hidden, so a
                // subtree reached from several hidden ancestors is visited only once.
                if (!_hiddenControls.Add(id)) return;
                if (document.Rows.TryGetValue(id, out MobileLayoutRow? row))
                {
                    foreach (Guid child in row.ChildIds) HideSubtree(child);
                }
                else if (document.Columns.TryGetValue(id, out MobileLayoutColumn? column))
                {
                    foreach (Guid child in column.ChildIds) HideSubtree(child);
                }
                else if (document.Controls.TryGetValue(id, out MobileLayoutControl? control))
                {
                    // Hiding the expander must not leave its content measurable in the panel.
                    foreach (Guid child in control.ExpanderChildIds) HideSubtree(child);
                }
            }
            foreach (MobileLayoutControl control in document.Controls.Values)
            {
                // The Visible property value must parse as "True" or "False" in any casing; any
                // other string makes bool.Parse throw and aborts Prepare.
                if (!bool.Parse(MobileInitialProperties.ValueFor(control, "Visible"))) HideSubtree(control.Id);
            }
            foreach (MobileLayoutControl control in document.Controls.Values)
            {
                MobileControlVisualState initial = InitialState(document.PageId, control, assets, environment.DisplayScale);
                // The adapter receives AuthoringState, so every view is built visible; hidden
                // controls are suppressed only through Opacity and IsHidden, never through the
                // adapter state.
                IMobileControlAdapter adapter = MobileControlViewFactory.Create(new MobileControlViewBinding(control.Id, control.Id, control.Type.ToString(), AuthoringState(initial), control.Sizing.ImageMaximumHeight ?? 240, control.Type == MobileLayoutControlType.Backdrop, true));
                _adapters.Add(control.Id, adapter);
                _states.Add(control.Id, initial);
                _controls.Add(control.Id, adapter.View);
                // Hidden controls stay in the panel at zero opacity. They keep their measurements,
                // and Intrinsic marks them as not focus-eligible.
                adapter.View.Opacity = IsHidden(control.Id) ? 0 : 1;
                _panel.Children.Add(adapter.View);
                // BeginInit followed directly by EndInit finishes initialisation, so each view is
                // treated as initialised before it is styled and measured.
                adapter.View.BeginInit();
                adapter.View.EndInit();
            }
        }
        // Gesture flags are recomputed only when the page code text changes. ReleaseControls
        // resets _pageCode to null, so a rebuild always recomputes them.
        if (_pageCode != pageCode)
        {
            // Gestures follow the page's Web/Shared handler set, exactly as the runtime
            // installs one tap/long-press cell per page instance and registration attaches
            // by declared handler name.
            IReadOnlySet<string> handlerNames = WebHandlerSource.DeclaredMethodNames(pageCode);
            foreach (MobileLayoutControl button in document.Controls.Values.Where(static control => control.Type == MobileLayoutControlType.Button))
            {
                // A button counts as having gestures when the page declares a method named after
                // it with a "_Tapped" or "_LongPressed" suffix. For a button named "Save", either
                // "Save_Tapped" or "Save_LongPressed" is enough.
                bool hasGestures = handlerNames.Contains(button.Name + "_Tapped") || handlerNames.Contains(button.Name + "_LongPressed");
                MobileControlVisualState state = _states[button.Id];
                // The state is reapplied only when the flag actually flips, which avoids
                // refreshing buttons whose gesture status is unchanged.
                if (state.HasGestureHandlers != hasGestures)
                {
                    _states[button.Id] = state with { HasGestureHandlers = hasGestures };
                    _adapters[button.Id].ApplyState(AuthoringState(_states[button.Id]));
                }
            }
            _pageCode = pageCode;
        }
        foreach (IMobileControlAdapter adapter in _adapters.Values)
        {
            // Flow direction and typography are pushed to the retained adapters on every call,
            // because environment changes alone do not rebuild them.
            adapter.View.FlowDirection = Host.FlowDirection;
            adapter.ApplyTypography(environment.TextScaleToken);
        }
        // Styling and templates are applied across the whole visual tree before Host.Measure, so
        // the measure sees fully built control trees.
        foreach (Control control in _controls.Values) PrepareTemplate(control);
        Host.Measure(new Size(environment.Viewport.Width, environment.Viewport.Height));
    }

    public MobileLayoutEnvironment PrepareNavigation(MobileLayoutDocument document, MobileNavigationNode? root, MobileLayoutEnvironment environment, MobileNavigationBarPlacement placement)
    {
        // Only top placement keeps the navigation host and may return an environment adjusted by
        // it; any other placement releases it and passes the environment through unchanged.
        if (placement == MobileNavigationBarPlacement.Top) return _navigation.Prepare(document, root, environment, Host);
        _navigation.Release();
        return environment;
    }

    internal static void PrepareTemplate(Control control)
    {
        control.ApplyStyling();
        if (control is TemplatedControl templated) templated.ApplyTemplate();
        // A presenter that already has content but no child yet gets its child created here, so
        // the recursion below can descend into that content.
        if (control is ContentPresenter presenter && presenter.Content is not null && presenter.Child is null) presenter.UpdateChild();
        foreach (Control child in control.GetVisualChildren().OfType<Control>()) PrepareTemplate(child);
    }

    public Dictionary<Guid, MobileControlIntrinsic> Intrinsic()
    {
        Dictionary<Guid, MobileControlIntrinsic> intrinsic = MobileControlMeasurements.Intrinsic(_controls, _panel.IsArrangementHidden);
        // Hidden controls keep their measurements but never become focus candidates.
        foreach (Guid id in _controls.Keys)
        {
            if (IsHidden(id)) intrinsic[id] = intrinsic[id] with { FocusEligible = false };
        }
        return intrinsic;
    }

    /// <summary>
    /// Preview views are always built as visible; the authored Visible flag is honoured only
    /// through the hidden set.
    /// </summary>
    private static MobileControlVisualState AuthoringState(MobileControlVisualState state) => state with { Visible = true };

    public Dictionary<Guid, MobileControlHeight> Heights(MobileArrangementWidthPlan plan) => MobileControlMeasurements.Heights(plan, _controls);

    public void Arrange(MobileArrangementResult result) => _panel.Apply(result, _controls);
    public bool IsHidden(Guid id) => _hiddenControls.Contains(id);

    public void ApplyPreviewCanvasHeight(Guid id, double height)
    {
        // MOB-107: replay a composed text edit through the adapter's own refresh.
        if (_states.TryGetValue(id, out MobileControlVisualState state) &&
            _adapters.TryGetValue(id, out IMobileControlAdapter? adapter))
        {
            // The new height is written into the stored state before it is applied, so later
            // ApplyState calls, including a colour reset, keep this height.
            _states[id] = state with { CanvasPreferredHeight = height };
            adapter.ApplyState(AuthoringState(_states[id]));
        }
    }

    public void ApplyPreviewImageMaximumHeight(Guid id, double maximum)
    {
        if (_adapters.TryGetValue(id, out IMobileControlAdapter? adapter) &&
            adapter is MobileImageViewerView view) view.ApplyPreviewMaximumHeight(maximum);
    }

    public void PreviewTextColour(Guid id, long? colour)
    {
        // MOB-91/NOM-47: through the shared MobileDesignerCanvas rebuild funnel this replays
        // EVERY control kind's payload: image-viewer adapters re-run the SHARED payload
        // decode on the cached bytes, canvas adapters byte-copy the cached composed
        // pixels under the debounced live colour (NOM-56); every other kind recolours its
        // LiveColourAware visual surfaces, and adapters simply ignore the ones they do not use.
        if (_adapters.TryGetValue(id, out IMobileControlAdapter? adapter)) adapter.PreviewTextColour(colour);
    }

    public void ResetTextColourPreview(Guid id)
    {
        // A colour reset reapplies the stored state, which holds the authored TextColour, and so
        // discards any live preview colour.
        if (_adapters.TryGetValue(id, out IMobileControlAdapter? adapter) && _states.TryGetValue(id, out MobileControlVisualState state)) adapter.ApplyState(AuthoringState(state));
    }

    public void Release()
    {
        _navigation.Release();
        ReleaseControls();
    }

    private void ReleaseControls()
    {
        // ReleaseControls loops over the adapters before the dictionaries are cleared, because it
        // needs _states to clear image payloads and to dispose canvas views.
        foreach ((Guid id, IMobileControlAdapter adapter) in _adapters)
        {
            // This applies the raw state rather than AuthoringState, since the control is being
            // released and its visibility no longer matters.
            if (adapter is MobileImageViewerView) adapter.ApplyState(_states[id] with { ImagePayload = null });
            if (adapter is MobileCanvasView canvas) canvas.Dispose();
        }
        _panel.Children.Clear();
        _adapters.Clear();
        _controls.Clear();
        _states.Clear();
        _hiddenControls.Clear();
        Notices.Clear();
        // Clearing _document guarantees that the next Prepare rebuilds the controls, even if it is
        // given the same document.
        _document = null;
        _pageCode = null;
    }

    private MobileControlVisualState InitialState(Guid pageId, MobileLayoutControl control, IReadOnlyList<ImageAsset> assets, double scale)
    {
        Dictionary<string, MobileInitialPropertyDescriptor> fields = MobileInitialProperties.ForType(control.Type).ToDictionary(static field => field.Name);
        // Fields that this control type does not declare fall back to the given default, so a name
        // shared across types yields the default for types without it.
        string Field(string name, string fallback = "") => fields.TryGetValue(name, out MobileInitialPropertyDescriptor? field) ? MobileInitialProperties.ValueFor(control, field) : fallback;
        bool Bool(string name, bool fallback) => bool.Parse(Field(name, fallback.ToString()));
        double Double(string name, double fallback) => double.Parse(Field(name, fallback.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        // Index returns -1 when the stored value is not one of the field's choices. The fallback
        // is used only when the type has no such field at all.
        int Index(string name, int fallback) => !fields.TryGetValue(name, out MobileInitialPropertyDescriptor? field) ? fallback : Array.IndexOf(field.Choices, Field(name));

        MobileImagePayload? payload = null;
        // Only Image and Backdrop controls can load an asset; every other type gets an empty name
        // and skips loading.
        string imageName = control.Type == MobileLayoutControlType.Image ? Field(nameof(MobileLayoutControl.Image))
            : control.Type == MobileLayoutControlType.Backdrop ? Field("Backdrop")
            : "";
        if (imageName.Length > 0)
        {
            try
            {
                // Assets are matched by logical path, ignoring case, and the first match wins when
                // names collide.
                ImageAsset asset = assets.FirstOrDefault(candidate => candidate.LogicalPath.Equals(imageName, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException($"Image asset '{imageName}' was not found.");
                payload = MobileImagePayload.FromAsset(new MobileImageReference(asset.LogicalPath, asset.Variants.Select(variant => new MobileImageVariantReference(variant.RelativePath, variant.Scale)).ToArray()), asset.Variants.Select(variant => new MobileResource(variant.RelativePath, variant.Data)).ToArray(), scale, animateInitialLoad: true);
            }
            catch (Exception ex) when (ex is Telsaren.VM.RuntimeError or InvalidOperationException or ArgumentException)
            {
                // MOB-93: a missing/unloadable preview asset must not abort the WHOLE preview --
                // render the image as "not selected" (the same visual state an empty Image property
                // produces) and surface the reason through the preview notice surface. Mirrors the
                // android runtime's ResolvePayload, where a missing asset renders the default
                // ContentPurpose placeholder rather than failing. The authored document is never
                // mutated; the notice clears on the next rebuild, once the asset loads again.
                Notices.Add((control.Id, $"'{control.Name}': {ex.Message}"));
            }
        }

        // The range defaults to 0 to 100. Value is clamped into the range both for the slider
        // state and for the progress state.
        double minimum = Double(nameof(MobileLayoutControl.Minimum), 0), maximum = Double(nameof(MobileLayoutControl.Maximum), 100);
        string text = Field(nameof(MobileLayoutControl.Text));
        int maximumCharactersAllowed = int.Parse(Field(nameof(MobileLayoutControl.MaximumCharactersAllowed), "0"), CultureInfo.InvariantCulture);
        // Initial text is shortened to MaximumCharactersAllowed only for text-entry types. The
        // default of 0 is passed through to TruncateAtBoundary.
        if (control.Type is MobileLayoutControlType.TextField or MobileLayoutControlType.TextArea or MobileLayoutControlType.SecureTextField) text = MobileTextFieldView.TruncateAtBoundary(text, maximumCharactersAllowed);
        string alternativeText = Field(nameof(MobileLayoutControl.AlternativeText));
        string accessibleName = Field(nameof(MobileLayoutControl.AccessibleName));
        // The accessible name falls back in order to the alternative text, then the text, then the
        // control name. So an image described as "Logo" gets "Logo" when no accessible name is
        // authored.
        if (accessibleName.Length == 0) accessibleName = alternativeText.Length > 0 ? alternativeText : text.Length > 0 ? text : control.Name;
        // A symbol that is unknown or not registered resolves to 0.
        int symbol = SystemSymbolRegistry.TryGetDefinition(Field(nameof(MobileLayoutControl.Symbol)), out SystemSymbolDefinition? symbolDefinition) && symbolDefinition is not null ? symbolDefinition.Value : 0;
        IReadOnlyList<string>? listRows = null;
        int listSelectedIndex = -1;
        if (control.Type is MobileLayoutControlType.ListPicker or MobileLayoutControlType.ListView)
        {
            // An empty Rows value still produces one empty row, so Count is at least 1 and the
            // clamp upper bound is never below 0.
            string rows = Field(nameof(MobileLayoutControl.Rows)); listRows = rows.Length == 0 ? [""] : rows.Split('\n');
            // The selected index is clamped to the range from -1 to the last row. With 3 rows, 7
            // becomes 2 and -5 becomes -1; text that does not parse leaves -1.
            if (int.TryParse(Field(nameof(MobileLayoutControl.SelectedRowIndex)), NumberStyles.Integer, CultureInfo.InvariantCulture, out int selectedRowIndex)) listSelectedIndex = Math.Clamp(selectedRowIndex, -1, listRows.Count - 1);
        }
        MobileTreeNodeSnapshot? tree = null;
        if (control.Type == MobileLayoutControlType.TreeView)
        {
            IReadOnlyList<MobileAuthoredTreeNode> rows = MobileTreeText.Parse(Field(nameof(MobileLayoutControl.Nodes)));
            // An empty tree gets one blank expanded child so that the view has a node to show. All
            // authored nodes get fresh ids and start expanded.
            tree = rows.Count == 0 ? new(Guid.Empty, "", false, [new(Guid.NewGuid(), "", true, [])]) : new(Guid.Empty, "", false, rows.Select(ExpandedNode).ToList());
        }
        // MOB-79: a new TimePicker opens on the current hour and whole minute (floored);
        // TimeShowsSeconds is fixed false by platform convention, so no seconds component.
        DateTime currentTime = DateTime.Now;
        // Only TextArea reads PreferredHeight for the canvas height; other types use 110. The
        // general PreferredHeight argument below defaults to 200 instead.
        double chatCanvasPreferredHeight = control.Type == MobileLayoutControlType.TextArea
            ? Double(nameof(MobileLayoutControl.PreferredHeight), 110)
            : 110;
        // Expanders always start expanded so that their content can be measured.
        // HasGestureHandlers starts false and is set from the page code in Prepare.
        MobileControlVisualState state = new(pageId, control.Id, text,
            Index(nameof(MobileLayoutControl.TextStyle), 0), Index(nameof(MobileLayoutControl.TextAlignment), 0), Bool(nameof(MobileLayoutControl.Multiline), true), Bool(nameof(MobileLayoutControl.Enabled), true), Bool(nameof(MobileLayoutControl.Visible), true),
            accessibleName, Field(nameof(MobileLayoutControl.AccessibleHint)), Field(nameof(MobileLayoutControl.PlaceholderText)), Bool(nameof(MobileLayoutControl.Password), false), Bool(nameof(MobileLayoutControl.ReadOnly), false),
            maximumCharactersAllowed, Index(nameof(MobileLayoutControl.KeyboardType), 0), Index(nameof(MobileLayoutControl.ReturnKey), 0), 0, Bool(nameof(MobileLayoutControl.Checked), false),
            Math.Clamp(Double(nameof(MobileLayoutControl.Value), 0), minimum, maximum), minimum, maximum, 0, 0, control.Type == MobileLayoutControlType.Image ? payload : null,
            Index(nameof(MobileLayoutControl.Stretch), 2), Index(nameof(MobileLayoutControl.ImageAlignment), 0), alternativeText, false, Double(nameof(MobileLayoutControl.PreferredHeight), 200), Bool("AllowFocus", false), Bool(nameof(MobileLayoutControl.AllowFocusRing), true),
            control.Type == MobileLayoutControlType.Backdrop ? payload : null, Index(nameof(MobileLayoutControl.BackdropStretch), 2)) { TextColour = MobileInitialProperties.TryParseColour(Field(nameof(MobileLayoutControl.TextColour)), out long authoredTextColour) ? authoredTextColour : null, HasClearButton = Bool(nameof(MobileLayoutControl.HasClearButton), true), ClearOnReturn = Bool(nameof(MobileLayoutControl.ClearOnReturn), false),
            Symbol = symbol, SymbolPosition = Index(nameof(MobileLayoutControl.SymbolPosition), 0), ProgressValue = Math.Clamp(Double(nameof(MobileLayoutControl.Value), 0), minimum, maximum), ProgressMinimum = minimum, ProgressMaximum = maximum, ProgressIndeterminate = Bool(nameof(MobileLayoutControl.Indeterminate), false),
            TimeValue = control.Type != MobileLayoutControlType.TimePicker ? TimeSpan.Zero : MobileInitialProperties.TimePickerInitialTime(control) ?? new TimeSpan(currentTime.Hour, currentTime.Minute, 0), TimeUse24HourClock = Bool(nameof(MobileLayoutControl.Use24HourClock), true), TimeMinuteIncrement = int.Parse(Field(nameof(MobileLayoutControl.MinuteIncrement), "1"), CultureInfo.InvariantCulture),
            DateValue = DateTime.TryParseExact(Field(nameof(MobileLayoutControl.SelectedDate)), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate) ? parsedDate : DateTime.Today,
            ListRows = listRows, ListSelectedIndex = listSelectedIndex, Tree = tree, ColourValue = MobileInitialProperties.TryParseColour(Field(nameof(MobileLayoutControl.SelectedColour)), out long colour) ? colour : 0xFFFFFFFFL,
            ColourShowAlpha = Bool(nameof(MobileLayoutControl.ShowAlpha), true), ColourView = Index(nameof(MobileLayoutControl.SelectedView), 0), ColourPalette = Index(nameof(MobileLayoutControl.Palette), 0), CanvasPreferredHeight = chatCanvasPreferredHeight, Expanded = control.Type == MobileLayoutControlType.Expander,
            HasGestureHandlers = false };
        return state;
    }

    private static MobileTreeNodeSnapshot ExpandedNode(MobileAuthoredTreeNode node) => new(Guid.NewGuid(), node.Text, true, node.Children.Select(ExpandedNode).ToList());
}
