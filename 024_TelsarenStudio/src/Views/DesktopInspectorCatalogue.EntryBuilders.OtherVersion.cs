/*
 * Builds the rows of the Desktop control inspector for one designer control. Each row pairs an
 * ObjectPropertyDescriptor with a setter or with a widget made by the owning ControlInspectorView.
 * Most setters write the new value onto the control and, when _subscribedVm is set, push a
 * matching undo/redo pair. SharedProperties assembles the rows common to controls, such as name,
 * scope, placement, border and shape, then reshapes them for panel layout owners and for a
 * text-box Reset row; DescriptorRows picks the type-specific rows, mostly by handing member names
 * to IntrinsicRows. The static Build and BuildCurated merge shared and own row lists, either by
 * order slot or by declared origin.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Adapts the curated cross-platform presenter rows to the existing Desktop inspector editors.
/// This class owns no parsing or command behaviour: widgets still post through
/// <see cref="ControlInspectorView"/> and <see cref="ObjectPropertyDescriptor"/>.
/// </summary>
internal sealed partial class DesktopInspectorCatalogue
{
    /// <summary>
    /// Merges shared rows into a control's own rows by slot. Each own row with a presentation order
    /// below 1000 is replaced, in sequence, by the next shared row; rows ordered 1000 or above keep
    /// their place, and shared rows left over are appended. Example: own [A(10), B(1200), C(20)]
    /// with shared [S1, S2, S3] gives [S1, B, S2], then S3 is appended, so the result is [S1, B,
    /// S2, S3].
    /// </summary>
    public static DesktopInspectorEntry[] Build(
        string type,
        DesktopInspectorEntry[] shared,
        DesktopInspectorEntry[] ownProperties)
    {
        // A null own list counts as empty, so null shared and null own together return an empty
        // array.
        var own = ownProperties ?? [];
        if (shared is null || shared.Length == 0)
            return own;

        // Own rows ordered below 1000 are the slots the shared framework rows
        // take over, one for one and in order.
        int index = 0;
        // When there are more slots than shared rows the replacement would run past the end of
        // shared, so the own list is returned untouched; for example three slots against two
        // shared rows keeps own as it is.
        if (own.Count(entry => order(entry) < 1000) > shared.Length)
            return own;
        // Materialising the Select into an array runs the lambda for every own row here, so index
        // equals the number of shared rows consumed by the time the next line slices off the
        // remainder.
        DesktopInspectorEntry[] assembled = [.. own.Select(entry => order(entry) >= 1000 ? entry : shared[index++])];
        return [.. assembled, .. shared[index..]];

        // Presentation order comes from InspectorPresentation.PropertyOrder, keyed by the control
        // type, the source's canonical member (or, when there is no source, the concept derived
        // from the label), and the row's section.
        int order(DesktopInspectorEntry entry) =>
            InspectorPresentation.PropertyOrder(
                type,
                entry.Descriptor.Source?.CanonicalMember ?? InspectorPresentation.Concept(entry.Descriptor.Label),
                entry.Descriptor.Section);
    }

    /// <summary>
    /// Combines rows by declared origin instead of by position: shared rows whose source origin is
    /// Shared come first, then own rows whose origin is OwnBehaviour. Rows with no Source, or with
    /// any other origin, are dropped from both inputs, and either input may be null.
    /// </summary>
    public static DesktopInspectorEntry[] BuildCurated(
        string type,
        IEnumerable<DesktopInspectorEntry> shared,
        DesktopInspectorEntry[] ownProperties)
    {
        // Null shared input becomes empty; the filter is materialised once into an array.
        var framework = (shared ?? [])
            .Where(entry => entry.Descriptor.Source?.Origin
                                == InspectorPresentation.InspectorOrigin.Shared)
            .ToArray();
        var own = (ownProperties ?? [])
            .Where(entry => entry.Descriptor.Source?.Origin
                                == InspectorPresentation.InspectorOrigin.OwnBehaviour);
        // Framework rows always precede own-behaviour rows, and each group keeps its input order.
        return [.. framework, .. own];
    }

    /// <summary>
    /// The view this catalogue belongs to. Rows call into it for widgets and for helpers such as
    /// resetting the name field, finding the parent control, colouring labels and setting PDF zoom.
    /// </summary>
    private readonly ControlInspectorView _view;
    /// <summary>
    /// Designer view model that receives undo actions and routed edits. Every call goes through ?.,
    /// so when it is null most setters still change the control but no undo is recorded, and edits
    /// routed only through it do nothing.
    /// </summary>
    private DesignerControlViewModel? _subscribedVm;
    private INotifyPropertyChanged? _subscribedNotifier;

    /// <summary>
    /// Binds the catalogue to one view; no view model is set here.
    /// </summary>
    internal DesktopInspectorCatalogue(ControlInspectorView view)
    {
        _view = view;
    }

    // -- Shared frameworks (§2.2) ---------------------------------------

    /// <summary>
    /// Identity, placement, decoration and visibility, defined once for every
    /// control. These are the widgets previously duplicated in each
    /// control-specific property list.
    /// </summary>
    internal DesktopInspectorEntry[] SharedProperties(
        DesignerControlViewModel c, bool designerMode)
    {
        // Identity rows come first, and each later row is appended in the order built here; the
        // projections at the end of this method may reorder the list.
        var identity = new List<DesktopInspectorEntry>
        {
            new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Name"), "TextBox", c.Name,
                rev =>
                {
                    // When the view model handles renames semantically, the edit is not applied
                    // here. The name field is reset to the control's current name, the raw
                    // requested text goes to RequestDesignerControlRename, and no local undo is
                    // pushed on this path.
                    if (_subscribedVm?.UsesSemanticDesignerRename ?? false)
                    {
                        _view.ResetNameField(c);
                        _subscribedVm.RequestDesignerControlRename(c.Name, rev);
                        return;
                    }
                    var old = c.Name;
                    // Otherwise the text is normalised by TelsarenIdentifierNameRules with
                    // "Control" as the fallback argument, and the undo check compares against
                    // c.Name read back after the assignment.
                    var name = TelsarenIdentifierNameRules.Normalise(rev, "Control");
                    c.Name = name;
                    if (old != c.Name) _subscribedVm?.PushPropertyUndoAction(() => c.Name = old, () => c.Name = name);
                })),
            new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Scope"), "TextBox", c.Scope,
                v =>
                {
                    // Scope is stored as typed, without normalisation; undo is recorded only for a
                    // real change.
                    var old = c.Scope;
                    c.Scope = v;
                    if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Scope = old, () => c.Scope = v);
                }))
        };

        // The parent row is read-only and appears only in designer mode when the control names a
        // parent. If a parent control with that name is found, matched ignoring case, the label
        // takes that parent's back brush; otherwise this code leaves it uncoloured.
        if (designerMode && !string.IsNullOrWhiteSpace(c.ParentControlName))
        {
            var parent = _view.Readonly("Parent control", c.ParentControlName);
            if (_view.FindParentControl(p => p.Name.Equals(c.ParentControlName, StringComparison.OrdinalIgnoreCase)) is { } pc)
                _view.ColourLabelByBrush(parent, pc.BackBrush);
            // Pairs the ReadOnlyText descriptor with the label built above.
            identity.Add(new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("Parent control"), "ReadOnlyText", c.ParentControlName), parent));
        }
        // Position, size and caption rows exist only in designer mode; outside it the rail goes
        // from name and scope straight to the border rows.
        if (designerMode)
        {
            // X and Y are stored as given; undo is pushed only when the new value differs from the
            // old one.
            identity.Add(new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("X"), "NumericUpDown", c.X, (double v) =>
            {
                var old = c.X;
                c.X = v;
                if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.X = old, () => c.X = v);
            })));
            identity.Add(new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("Y"), "NumericUpDown", c.Y, (double v) =>
            {
                var old = c.Y;
                c.Y = v;
                if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Y = old, () => c.Y = v);
            })));
            identity.Add(new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("W"), "NumericUpDown", c.Width, (double v) =>
            {
                var old = c.Width;
                // Width passes through CoerceDesignerWidth first, and both the assignment and the
                // redo use the coerced value, so undo and redo replay what was actually stored. No
                // undo is recorded when coercion leaves the width unchanged.
                var next = c.CoerceDesignerWidth(v);
                c.Width = next;
                if (old != next) _subscribedVm?.PushPropertyUndoAction(() => c.Width = old, () => c.Width = next);
            })));
            identity.Add(new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("H"), "NumericUpDown", c.Height, (double v) =>
            {
                var old = c.Height;
                // Height follows the same coerce-then-compare rule as width, through
                // CoerceDesignerHeight.
                var next = c.CoerceDesignerHeight(v);
                c.Height = next;
                if (old != next) _subscribedVm?.PushPropertyUndoAction(() => c.Height = old, () => c.Height = next);
            })));
            identity.Add(new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("Caption"), "TextBox", c.Caption,
                v =>
                {
                    var old = c.Caption;
                    c.Caption = v;
                    if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Caption = old, () => c.Caption = v);
                })));
            identity.Add(new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("Caption visible"), "CheckBox", c.ShowCaption, (bool v) =>
            {
                var old = c.ShowCaption;
                c.ShowCaption = v;
                if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.ShowCaption = old, () => c.ShowCaption = v);
            })));
        }
        // Border thickness and corner radius are not set directly. ChangeDesignerTypography
        // receives a one-control list, the property name, a getter and a setter, so the view model
        // applies the change; with no view model the edit has no effect.
        identity.Add(new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("Border thickness"), "NumericUpDown", c.BorderThickness,
            (int v) => _subscribedVm?.ChangeDesignerTypography([c], nameof(DesignerControlViewModel.BorderThickness), x => x.BorderThickness, (x, value) => x.BorderThickness = value, v))));
        identity.Add(new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("Corner radius"), "NumericUpDown", c.CornerRadius,
            (int v) => _subscribedVm?.ChangeDesignerTypography([c], nameof(DesignerControlViewModel.CornerRadius), x => x.CornerRadius, (x, value) => x.CornerRadius = value, v))));
        // Border/Panel clip children to rounded bounds; surface it so the
        // round-cornered (and outline-only) Panels of a dense UI aren't a mystery.
        if (c.Type == DesignerControlType.Border || c.Type == DesignerControlType.Panel)
            identity.Add(new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("Clip contents"), "CheckBox", c.ClipContents, (bool v) =>
            {
                // The descriptor's setter records undo for a real change, and the same entry also
                // carries a view checkbox bound directly to c.ClipContents.
                var old = c.ClipContents;
                c.ClipContents = v;
                if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.ClipContents = old, () => c.ClipContents = v);
            }), _view.CheckBox("Clip contents", () => c.ClipContents, v => c.ClipContents = v)));
        // Shape rows for Border and Divider are appended after the identity rows. Panel layout
        // owners then get their layout rows projected in, and finally a TextBox Reset row is
        // renamed and moved to the front; the two projections run in that order.
        return DesktopInspectorCatalogue.ProjectPeerControlFamilies(ProjectPanelLayoutProperties(c, [.. identity, .. ShapeProperties(c)]));
    }

    /// <summary>Border and Divider are geometry-first design primitives. These
    /// plural kinds expose shape and pair transactionally with trim actions.</summary>
    internal DesktopInspectorEntry[] ShapeProperties(DesignerControlViewModel c)
    {
        // Only Border and Divider have shape rows; every other type gets an empty array, which
        // callers can spread without any special case.
        return c.Type switch
        {
            DesignerControlType.Border =>
            [
                new DesktopInspectorEntry(new ObjectPropertyDescriptor(
                    TelsarenPlatform.String("Visible"), "CheckBox", c.BorderVisible,
                    help: TelsarenPlatform.String("Keeps border geometry and trimming available when hidden.")),
                    _view.CheckBox("Visible", () => c.BorderVisible, v =>
                    {
                        // This row's setter lives in the view checkbox rather than in the
                        // descriptor; undo is recorded only for a real change.
                        var old = c.BorderVisible;
                        c.BorderVisible = v;
                        if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.BorderVisible = old, () => c.BorderVisible = v);
                    })),
                new DesktopInspectorEntry(new ObjectPropertyDescriptor(
                    TelsarenPlatform.String("Stroke thickness"), "NumericUpDown", c.StrokeThickness,
                    help: TelsarenPlatform.String("The painted border does not inflate the element's layout box.")),
                    _view.NumericUpDown("Stroke thickness", () => c.StrokeThickness, v =>
                    {
                        var old = c.StrokeThickness;
                        // A negative stroke is clamped to 0. Undo is skipped when the stored value
                        // moved by 0.001 or less; for example, old 2.0 and new 2.0005 records
                        // nothing.
                        var next = Math.Max(0d, v);
                        c.StrokeThickness = next;
                        if (Math.Abs(old - next) > 0.001) _subscribedVm?.PushPropertyUndoAction(() => c.StrokeThickness = old, () => c.StrokeThickness = next);
                    }))
            ],
            DesignerControlType.Divider =>
            [
                new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("Orientation"), "ComboBox",
                    ["Vertical", "Horizontal"], c.Orientation),
                    _view.ComboBox("Orientation", ["Vertical", "Horizontal"], () => c.Orientation, v =>
                    {
                        var old = c.Orientation;
                        // The new orientation is normalised with Vertical as the fallback, and the
                        // old one is normalised the same way before comparing, so an old value
                        // that normalises to the chosen orientation records no undo. Undo still
                        // restores the raw old string.
                        var next = DesignerControlViewModel.NormaliseOrientation(v, "Vertical");
                        c.Orientation = next;
                        if (!string.Equals(
                                DesignerControlViewModel.NormaliseOrientation(old, "Vertical"), next, StringComparison.Ordinal))
                        {
                            _subscribedVm?.PushPropertyUndoAction(() => c.Orientation = old, () => c.Orientation = next);
                        }
                    })),
                new DesktopInspectorEntry(new ObjectPropertyDescriptor(
                    TelsarenPlatform.String("Thickness"), "NumericUpDown", c.Thickness,
                    help: TelsarenPlatform.String("Authored design width of the vertical rule.")),
                    _view.NumericUpDown("Thickness", () => c.Thickness, v =>
                    {
                        var old = c.Thickness;
                        // Divider thickness goes through CoerceSeparatorThickness, and changes of
                        // 0.001 or less record no undo.
                        var next = ControlInspectorView.CoerceSeparatorThickness(v);
                        c.Thickness = next;
                        if (Math.Abs(old - next) > 0.001) _subscribedVm?.PushPropertyUndoAction(() => c.Thickness = old, () => c.Thickness = next);
                    }))
            ],
            _ => []
        };
    }

    /// <summary>Shown for controls on a <see cref="XmlLayoutType.Grid"/> panel:
    /// the address into its grid, edited as the authored 1-based numbers. The attached
    /// properties live on the PARENT panel, so the view rebinds this rail when the
    /// parent laysout (see <c>RefreshSharedGridPlacement</c>).</summary>
    internal DesktopInspectorEntry[] GridPlacementProperties(DesignerControlViewModel c)
    {
        // The row and column editors clamp to at least 1 and then call
        // SyncGridAttachedPropertyFromCoordinate so the attached property follows the coordinate;
        // the span editors only clamp and store. All four steppers are bounded 1 to 999.
        var placement = new[]
        {
            _view.IntStepper("Grid row", c.GridRow, 1, 999, v => { c.GridRow = Math.Max(1, v); c.SyncGridAttachedPropertyFromCoordinate(); }),
            _view.IntStepper("Grid column", c.GridColumn, 1, 999, v => { c.GridColumn = Math.Max(1, v); c.SyncGridAttachedPropertyFromCoordinate(); }),
            _view.IntStepper("Grid row span", c.GridRowSpan, 1, 999, v => c.GridRowSpan = Math.Max(1, v)),
            _view.IntStepper("Grid column span", c.GridColumnSpan, 1, 999, v => c.GridColumnSpan = Math.Max(1, v)),
        };
        // "Span" kept as a defaulted alias of row span for older projects
        // (XmlLiveWindow mirrors Span ↔ GridRowSpan at round-trip).
        var alias = new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("Span (legacy)"), "NumericUpDown", c.Span), _view.NumericUpDown("Span (legacy)", () => c.Span, v => c.Span = Math.Max(0, (int)Math.Round(v))));
        // Controls outside a grid panel get only their shape rows. Inside one they get placement,
        // the legacy Span alias (rounded to the nearest integer, never below 0) and then shape
        // rows. Every returned row is retagged More, replacing any tag it had.
        return (c.IsInGridPanel
            ? [.. placement, alias, ..ShapeProperties(c)]
            : ShapeProperties(c))
                .Select(entry => entry with { BackgroundTag = "More" })
                .ToArray();
    }

    /// <summary>
    /// Rebuilds the shared rail for controls that own a panel layout. Contextual rows for the
    /// current layout (tab selection, grid size), spacing and colours go first, and shared rows for
    /// panel-owned members are removed so they do not appear twice. Other controls pass through
    /// unchanged.
    /// </summary>
    private DesktopInspectorEntry[] ProjectPanelLayoutProperties(
        DesignerControlViewModel c,
        DesktopInspectorEntry[] sharedEntries)
    {
        if (!DesignerSupport.IsPanelLayoutOwner(c.Type))
            return sharedEntries;

        // Layout is normalised once so the Tab and Grid checks below compare against canonical
        // values.
        string layout = DesignerSupport.NormalisePanelLayout(c.Layout);
        // The tab selector exists only for Tab layout. Its choices pass through EmptyChoice, and a
        // selection goes through selectPanelTab, which maps the choice to a tab title and index.
        var tab = layout == XmlLayoutType.Tab
            ? new[]
            {
                new DesktopInspectorEntry(new ObjectPropertyDescriptor(TelsarenPlatform.String("Selected tab"), "ComboBox",
                    EmptyChoice(c.TabSelectorChoices), c.PanelTabSelectorText),
                    _view.ComboBox("Selected tab", EmptyChoice(c.TabSelectorChoices), () => c.PanelTabSelectorText,
                        v => selectPanelTab(c, v)) with { BackgroundTag = "Tabs" })
            }
            : [];
        // Grid row and column count steppers appear only for Grid layout, bounded 1 to 999.
        var grid = layout != XmlLayoutType.Grid
            ? Array.Empty<DesktopInspectorEntry>()
            : new[]
            {
                numeric("Grid rows", "PanelGridRowCount", c.PanelGridRowCount, 1, 999),
                numeric("Grid columns", "PanelGridColumnCount", c.PanelGridColumnCount, 1, 999)
            }.Select(entry => entry with { BackgroundTag = "Grid" }).ToArray();
        // Padding and child spacing are shown for every panel layout, bounded 0 to 999, so the
        // projected list is never empty.
        var spacing = new[]
        {
            numeric("Padding", "Padding", c.Padding, 0, 999),
            numeric("Child spacing", "Spacing", c.Spacing, 0, 999)
        }.Select(entry => entry with { BackgroundTag = "Spacing" }).ToArray();
        // Background and border colour are edited as plain text and committed through
        // SetApplicationControlPanelLayout by member name.
        var appearance = new[]
        {
            text("Background colour", "Colour", c.Colour, v => c.Colour = v),
            text("Border colour", "BorderColour", c.BorderColour, v => c.BorderColour = v)
        }.Select(entry => entry with { BackgroundTag = "Appearance" }).ToArray();

        // Panel-owned layout/style/tab-selection members move out of the
        // identity rail into the curated, contextual Navigation rail above
        // (§2.2.1) — instead of stacking twice in the one property surface.
        var panelMembers = DesignerSupport.PanelLayoutMemberNames;
        // A shared row is kept unless its SourceReferenceId is a string naming a panel layout
        // member; rows without a string id are always kept.
        var rail = sharedEntries.Where(entry =>
                entry.Descriptor.SourceReferenceId is not string member
                || !panelMembers.Contains(member))
            .ToArray();

        // Projected order: tab, grid, spacing, appearance, then the remaining shared rows.
        var projected = tab.Concat(grid).Concat(spacing).Concat(appearance).Concat(rail).ToArray();
        // Spacing rows always precede the rail, so the first row carries the layout-mode concept
        // only if one of the projected rows does. Otherwise the shared Layout row, if the filter
        // above kept it, is moved to the top and removed from its old place.
        if (projected.Length == 0 || projected[0].Descriptor.PrimaryConcept != PresentationConcepts.LayoutMode)
        {
            // FirstOrDefault yields a default entry when nothing matches, and a null Descriptor on
            // that result means no Layout row was found.
            var layoutProperty = rail.FirstOrDefault(entry =>
                entry.Descriptor.SourceReferenceId as string == "Layout");
            if (layoutProperty.Descriptor is not null)
                projected = [layoutProperty, .. projected.Where(entry => entry.Descriptor.SourceReferenceId as string != "Layout")];
        }
        return projected;

        // Builds an integer stepper row for a panel member. On change it reads the member's
        // current value from c, hands old and new values to SetApplicationControlPanelLayout, and
        // passes a description built from the label, for example "Update Panel1 grid rows" for
        // label "Grid rows" on a control named Panel1.
        DesktopInspectorEntry numeric(string label, string member, int value, int minimum, int maximum) =>
            new(new ObjectPropertyDescriptor(TelsarenPlatform.String(label), "IntStepper", value),
                _view.IntStepper(label, value, minimum, maximum,
                    next =>
                    {
                        // The previous value is read at edit time, not build time, and any member
                        // name other than the three listed falls through to Spacing.
                        int previous = member switch
                        {
                            "PanelGridRowCount" => c.PanelGridRowCount,
                            "PanelGridColumnCount" => c.PanelGridColumnCount,
                            "Padding" => c.Padding,
                            _ => c.Spacing
                        };
                        _subscribedVm?.SetApplicationControlPanelLayout(
                            c.Name,
                            member,
                            previous,
                            next,
                            $"Update {c.Name} {label.ToLowerInvariant()}");
                    }) with { BackgroundTag = designerOptionTag(member) });

        // Text rows differ from numeric ones: both the displayed getter and the previous value
        // passed on commit are the value captured when the rail was built, not a fresh read of c.
        DesktopInspectorEntry text(string label, string member, string value, Action<string> apply) =>
            new(new ObjectPropertyDescriptor(TelsarenPlatform.String(label), "TextBox", value),
                _view.TextBox(label,
                    () => value,
                    candidate =>
                    {
                        _subscribedVm?.SetApplicationControlPanelLayout(
                            c.Name,
                            member,
                            value,
                            candidate,
                            $"Update {c.Name} {label.ToLowerInvariant()}");
                    }) with { BackgroundTag = "Appearance" });

        // Maps panel members to their background group; any other member gets a null tag.
        static string? designerOptionTag(string member) => member switch
        {
            "PanelGridRowCount" or "PanelGridColumnCount" => "Grid",
            "Padding" or "Spacing" => "Spacing",
            _ => null
        };

        // Resolves a selector choice to a tab. Choices are offset by one from PanelTabTitles, so
        // choice index i (i > 0) maps to title i - 1; with titles [General, Advanced], the choice
        // at index 2 selects Advanced at index 1. Choice 0, or text not among the choices, is kept
        // as typed and looked up among the titles by text.
        static void selectPanelTab(
            DesignerControlViewModel owner,
            string requested)
        {
            string previous = owner.PanelTabSelectorText;
            int ordinal = owner.PanelTabSelectorChoices.IndexOf(requested);
            // The title is used only when the offset index falls inside PanelTabTitles; otherwise
            // the requested text is stored as it is.
            string text = ordinal > 0 && ordinal - 1 < owner.PanelTabTitles.Count
                ? owner.PanelTabTitles[ordinal - 1]
                : requested;
            owner.PanelTabSelectorText = text;
            // For choice 0 or an unknown choice the index comes from a title lookup, which gives
            // -1 when no title matches, and SelectedPanelTabIndex is then left unchanged.
            int selected = ordinal <= 0
                ? owner.PanelTabTitles.IndexOf(text)
                : ordinal - 1;
            if (selected >= 0)
                owner.SelectedPanelTabIndex = selected;
            // Undo is recorded on the owner itself and only when the selector text changed. Undo
            // restores the text and recomputes the old index with the same choice-or-title rule;
            // redo reapplies the text and the index computed above.
            if (!string.Equals(previous, owner.PanelTabSelectorText, StringComparison.Ordinal))
            {
                owner.PushPropertyUndoAction(
                    () =>
                    {
                        owner.PanelTabSelectorText = previous;
                        int previousIndex = owner.PanelTabSelectorChoices.IndexOf(previous);
                        owner.SelectedPanelTabIndex = previousIndex <= 0
                            ? owner.PanelTabTitles.IndexOf(previous)
                            : previousIndex - 1;
                    },
                    () =>
                    {
                        owner.PanelTabSelectorText = text;
                        owner.SelectedPanelTabIndex = selected;
                    });
            }
        }
    }

    /// <summary>
    /// Finds the first row whose primary concept is Reset. If there is none, or it is not a TextBox
    /// row, the list is returned unchanged. A TextBox Reset row is relabelled "Reset name" and
    /// moved to the front, and every other Reset row is dropped from the rest.
    /// </summary>
    private static DesktopInspectorEntry[] ProjectPeerControlFamilies(
        DesktopInspectorEntry[] entries)
    {
        var reset = entries.FirstOrDefault(entry => entry.Descriptor.PrimaryConcept == "Reset");
        // A default entry with a null Descriptor means no Reset row was found.
        if (reset.Descriptor is null)
            return entries;

        if (string.Equals(reset.Descriptor.ControlKind, "TextBox", StringComparison.Ordinal))
        {
            var named = reset with { Descriptor = reset.Descriptor with { Label = TelsarenPlatform.String("Reset name") } };
            return [named, .. entries.Where(entry => entry.Descriptor.PrimaryConcept != "Reset")];
        }

        return entries;
    }

    // -- Intrinsic member properties driven by the data descriptor -------------

    internal DesktopInspectorEntry[] DescriptorRows(
        DesignerControlViewModel c,
        IEnumerable<DesktopInspectorEntry> shared)
    {
        // Arms are tested top to bottom, so Label, Button, ToggleButton and Link match before the
        // guarded ComboBox and chooser arms, and those match before the text-field types. Most
        // arms forward a fixed list of member names to IntrinsicRows, whose row order follows the
        // list; any type not listed gets no rows.
        return c.Type switch
        {
            DesignerControlType.Label => LabelRows(c),
            DesignerControlType.Button or DesignerControlType.ToggleButton => ButtonRows(c),
            DesignerControlType.Link
                => LabelRows(c),
            _ when UsesSelectorOptionsEditor(c.Type)
                => IntrinsicRows(c, ["Options"]),
            _ when UsesSelectionRuleEditor(c.Type)
                => IntrinsicRows(c, ["Minimum", "Maximum"]),
            DesignerControlType.TextBox or DesignerControlType.TextArea
                or DesignerControlType.SearchBox or DesignerControlType.PasswordBox
                => FieldRows(c),
            DesignerControlType.TextEditor
                => IntrinsicRows(c, ["Placeholder", "Read only"]),
            DesignerControlType.TokenField
                => TokenRows(c, type => type == typeof(RichEditorControl)),
            DesignerControlType.NumberBox
                => NumberRows(c),
            DesignerControlType.CheckBox
                => IntrinsicRows(c, ["Checked"]),
            DesignerControlType.TextEditorToolbar
                => IntrinsicRows(c, ["Font family", "Font size"]),
            DesignerControlType.ScrollView
                => IntrinsicRows(c, ["Horizontal scrollbar", "Vertical scrollbar", "Offset X", "Offset Y"]),
            DesignerControlType.HSplitter or DesignerControlType.VSplitter
                => IntrinsicRows(c, ["Orientation", "Thickness", "Minimum before area", "Minimum after area"]),
            DesignerControlType.Spinner => IntrinsicRows(c, ["Value"]),
            DesignerControlType.ChoiceCloud
                => IntrinsicRows(c, ["Choices", "Minimum", "Maximum", "Selection join"]),
            DesignerControlType.ChoiceRadioGroup
                => IntrinsicRows(c, ["Choices", "Value join", "Selection join", "Collapse radios"]),
            DesignerControlType.PdfViewer
                => IntrinsicRows(c, ["Resource name", "Toolbar", "Download button", "Zoom mode", "Zoom"]),
            DesignerControlType.HTMLViewer
                => IntrinsicRows(c, ["Content", "Base URL", "Download policy", "Style sheet", "User agent", "Bridge enabled", "Open links in browser", "Use theme colours"]),
            _ => []
        };
    }

    // -- Intrinsic member builders ------------------------------------------------

    /// <summary>Member editors over the control's typed intrinsic properties. Every
    /// edit pushes a property undo action.</summary>
    internal DesktopInspectorEntry[] IntrinsicRows(DesignerControlViewModel c, params string[] memberNames)
    {
        // Rows are produced in the order of memberNames. A name with no matching case, or whose
        // when-guard does not hold for c.Type, adds no row and raises no error; a repeated name
        // adds its row twice.
        var rows = new List<DesktopInspectorEntry>();
        foreach (var name in memberNames)
        {
            switch (name)
            {
                case "Minimum":
                    // A new minimum is capped at Maximum, and Value is pulled inside the new
                    // range. Example: Min 0, Max 100, Value 5, new Min 150 gives Min 100 and Value
                    // 100. Undo restores both the old minimum and the original Value, redo
                    // re-clamps that original Value, and undo is pushed even when nothing changed.
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Minimum"), "NumericUpDown", c.Minimum), _view.NumericUpDown("Minimum", () => c.Minimum, v =>
                    {
                        var oldMin = c.Minimum;
                        var originalValue = c.Value;
                        v = Math.Min(v, c.Maximum);
                        c.Minimum = v;
                        c.Value = Math.Clamp(c.Value, v, c.Maximum);
                        _subscribedVm?.PushPropertyUndoAction(() => { c.Minimum = oldMin; c.Value = originalValue; }, () => { c.Minimum = v; c.Value = Math.Clamp(originalValue, v, c.Maximum); });
                    })));
                    break;
                case "Maximum":
                    // Mirrors Minimum: the new maximum is raised to at least Minimum and Value is
                    // clamped into the range. For example, Min 10, Value 50, new Max 5 gives Max
                    // 10 and Value 10, and undo brings back 50.
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Maximum"), "NumericUpDown", c.Maximum), _view.NumericUpDown("Maximum", () => c.Maximum, v =>
                    {
                        var oldMax = c.Maximum;
                        var originalValue = c.Value;
                        v = Math.Max(v, c.Minimum);
                        c.Maximum = v;
                        c.Value = Math.Clamp(c.Value, c.Minimum, v);
                        _subscribedVm?.PushPropertyUndoAction(() => { c.Maximum = oldMax; c.Value = originalValue; }, () => { c.Maximum = v; c.Value = Math.Clamp(originalValue, c.Minimum, v); });
                    })));
                    break;
                case "Value":
                    if (c.Type == DesignerControlType.GradientBar)
                    {
                        // GradientBar is a colour gradient — Value is not a real
                        // property of the widget. Swallowed.
                        break;
                    }
                    // The value is committed through CommitValue rather than set directly. Undo
                    // compares the old value with the requested v, not with what CommitValue
                    // stored, and the control is marked as designer-changed after every commit,
                    // whether or not it changed.
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Value"), "NumericUpDown", c.Value), _view.NumericUpDown("Value", () => c.Value, v => { var old = c.Value; c.CommitValue(v); { if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.CommitValue(old), () => c.CommitValue(v)); _view.MarkControlDesignerChanged(c); } })));
                    break;
                case "Choices" when c.Type is DesignerControlType.ChoiceCloud or DesignerControlType.ChoiceRadioGroup:
                {
                    // Choices are shown as one text produced by SerialiseChoices, under a control
                    // kind built from the type name, such as ChoiceCloudChoices. The row gets a
                    // fresh ObservableObject and a one-descriptor list, and no setter is attached
                    // here.
                    var descriptor = new ObjectPropertyDescriptor(
                        TelsarenPlatform.String("Choices"),
                        $"{c.Type}Choices",
                        Value: _view.SerialiseChoices(c.Choices));
                    rows.Add(new(descriptor, new ObservableObject(), TelsarenPlatform.String("Choices"), [descriptor]));
                    break;
                }
                case "Pressed":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Pressed"), "CheckBox", c.Pressed, (bool value) =>
                    {
                        var old = c.Pressed;
                        c.Pressed = value;
                        if (old != value) _subscribedVm?.PushPropertyUndoAction(() => c.Pressed = old, () => c.Pressed = value);
                    })));
                    break;
                case "Align":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Align"), "TextBox", c.TextAlign, v => { var old = c.TextAlign; c.TextAlign = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.TextAlign = old, () => c.TextAlign = v); })));
                    break;
                case "Icon":
                    // An empty asset is shown as (None), and (None) maps back to empty. Choosing
                    // the current asset returns early without undo. A non-empty asset also sets
                    // Symbol to None, so undo and redo restore asset and symbol together; clearing
                    // the asset leaves Symbol as it was.
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Icon"), "TextBox", string.IsNullOrEmpty(c.IconAsset) ? "(None)" : c.IconAsset, (string value) =>
                    {
                        var old = c.IconAsset;
                        var oldSymbol = c.Symbol;
                        var asset = value == "(None)" ? "" : value;
                        if (old == asset) return;
                        c.IconAsset = asset;
                        if (asset.Length > 0) c.Symbol = "None";
                        var newSymbol = c.Symbol;
                        _subscribedVm?.PushPropertyUndoAction(
                            () => { c.IconAsset = old; c.Symbol = oldSymbol; },
                            () => { c.IconAsset = asset; c.Symbol = newSymbol; });
                    })));
                    break;
                case "Icon position":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Icon position"), "TextBox", c.SymbolPosition, v => { var old = c.SymbolPosition; c.SymbolPosition = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.SymbolPosition = old, () => c.SymbolPosition = v); })));
                    break;
                case "Icon size":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Icon size"), "NumericUpDown", c.IconSize, (double v) => { var old = c.IconSize; c.IconSize = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.IconSize = old, () => c.IconSize = v); })));
                    break;
                case "Background colour":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Background colour"), "CheckBox", c.HasBackgroundColour, (bool v) => { var old = c.HasBackgroundColour; c.HasBackgroundColour = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.HasBackgroundColour = old, () => c.HasBackgroundColour = v); })));
                    break;
                case "Text colour":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Text colour"), "CheckBox", c.HasTextColour, (bool v) => { var old = c.HasTextColour; c.HasTextColour = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.HasTextColour = old, () => c.HasTextColour = v); })));
                    break;
                case "Maximum characters":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Maximum characters"), "NumericUpDown", c.MaximumCharactersAllowed, (int v) => { var old = c.MaximumCharactersAllowed; c.MaximumCharactersAllowed = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.MaximumCharactersAllowed = old, () => c.MaximumCharactersAllowed = v); })));
                    break;
                case "Accept tabs":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Accept tabs"), "CheckBox", c.AcceptTabs, (bool v) => { var old = c.AcceptTabs; c.AcceptTabs = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.AcceptTabs = old, () => c.AcceptTabs = v); })));
                    break;
                case "Wrap text":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Wrap text"), "CheckBox", c.WrapText, (bool v) => { var old = c.WrapText; c.WrapText = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.WrapText = old, () => c.WrapText = v); })));
                    break;
                case "Input mask":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Input mask"), "TextBox", c.InputMask, v => { var old = c.InputMask; c.InputMask = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.InputMask = old, () => c.InputMask = v); })));
                    break;
                case "Character case":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Character case"), "TextBox", c.CharacterCase, v =>
                    {
                        var old = c.CharacterCase;
                        // The typed text is normalised by NormaliseCharacterCase before it is
                        // stored and compared, so text that normalises to the current value
                        // records no undo; redo normalises v again.
                        c.CharacterCase = ControlInspectorView.NormaliseCharacterCase(v);
                        if (old != c.CharacterCase) _subscribedVm?.PushPropertyUndoAction(() => c.CharacterCase = old, () => c.CharacterCase = ControlInspectorView.NormaliseCharacterCase(v));
                    })));
                    break;
                case "Password":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Password"), "CheckBox", c.Password, (bool v) => { var old = c.Password; c.Password = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Password = old, () => c.Password = v); })));
                    break;
                case "Auto complete":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Auto complete"), "CheckBox", c.AutoComplete, (bool v) => { var old = c.AutoComplete; c.AutoComplete = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.AutoComplete = old, () => c.AutoComplete = v); })));
                    break;
                case "Sorted":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Sorted"), "CheckBox", c.Sorted, (bool v) => { var old = c.Sorted; c.Sorted = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Sorted = old, () => c.Sorted = v); })));
                    break;
                case "Options":
                    // A combo box's options are its rows, one per line.
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Options"), "TextBox", c.InitialRows, v => { var old = c.InitialRows; c.InitialRows = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.InitialRows = old, () => c.InitialRows = v); })));
                    break;
                case "Clear button":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Clear button"), "CheckBox", c.HasClearButton, (bool v) => { var old = c.HasClearButton; c.HasClearButton = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.HasClearButton = old, () => c.HasClearButton = v); })));
                    break;
                case "Multiline":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Multiline"), "CheckBox", c.Multiline, (bool v) => { var old = c.Multiline; c.Multiline = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Multiline = old, () => c.Multiline = v); })));
                    break;
                case "Tags have close button":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Tags have close button"), "CheckBox", c.TagsHaveCloseButton, (bool v) => { var old = c.TagsHaveCloseButton; c.TagsHaveCloseButton = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.TagsHaveCloseButton = old, () => c.TagsHaveCloseButton = v); })));
                    break;
                case "Parse on comma":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Parse on comma"), "CheckBox", c.ParseOnComma, (bool v) => { var old = c.ParseOnComma; c.ParseOnComma = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.ParseOnComma = old, () => c.ParseOnComma = v); })));
                    break;
                case "Allow duplicates":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Allow duplicates"), "CheckBox", c.AllowDuplicates, (bool v) => { var old = c.AllowDuplicates; c.AllowDuplicates = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.AllowDuplicates = old, () => c.AllowDuplicates = v); })));
                    break;
                case "Maximum tags":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Maximum tags"), "NumericUpDown", c.MaximumTags, (int v) => { var old = c.MaximumTags; c.MaximumTags = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.MaximumTags = old, () => c.MaximumTags = v); })));
                    break;
                case "Suggestion minimum length":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Suggestion minimum length"), "NumericUpDown", c.SuggestionMinimumLength, (int v) => { var old = c.SuggestionMinimumLength; c.SuggestionMinimumLength = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.SuggestionMinimumLength = old, () => c.SuggestionMinimumLength = v); })));
                    break;
                case "Checked":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Checked"), "CheckBox", c.Checked, (bool v) => { var old = c.Checked; c.Checked = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Checked = old, () => c.Checked = v); })));
                    break;
                case "Resource name" when c.Type == DesignerControlType.PdfViewer:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Resource name"), "TextBox", c.PdfResourceName, v =>
                    {
                        var old = c.PdfResourceName;
                        c.PdfResourceName = v;
                        if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.PdfResourceName = old, () => c.PdfResourceName = v);
                    })));
                    break;
                case "Toolbar" when c.Type == DesignerControlType.PdfViewer:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Toolbar"), "CheckBox", c.PdfShowToolbar, (bool v) =>
                    {
                        var old = c.PdfShowToolbar;
                        c.PdfShowToolbar = v;
                        if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.PdfShowToolbar = old, () => c.PdfShowToolbar = v);
                    })));
                    break;
                case "Download button" when c.Type == DesignerControlType.PdfViewer:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Download button"), "CheckBox", c.PdfShowDownloadButton, (bool v) =>
                    {
                        var old = c.PdfShowDownloadButton;
                        c.PdfShowDownloadButton = v;
                        if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.PdfShowDownloadButton = old, () => c.PdfShowDownloadButton = v);
                    })));
                    break;
                case "Zoom" when c.Type == DesignerControlType.PdfViewer:
                    // PDF zoom goes through the view's SetPdfZoomWithUndo with a one-control list
                    // instead of the inline undo pattern.
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Zoom"), "NumericUpDown", c.PdfZoom, (double v) => _view.SetPdfZoomWithUndo([c], v))));
                    break;
                case "Zoom mode" when c.Type == DesignerControlType.PdfViewer:
                    // The zoom mode is stored exactly as chosen, without normalisation.
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Zoom mode"), "ComboBox", ["FitPage", "FitWidth", "Percent"], c.PdfZoomMode, v =>
                    {
                        var old = c.PdfZoomMode;
                        c.PdfZoomMode = v;
                        if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.PdfZoomMode = old, () => c.PdfZoomMode = v);
                    })));
                    break;
                case "Content" when c.Type == DesignerControlType.HTMLViewer:
                    // For an HTML viewer the Content name yields two rows: Content editing Source,
                    // and HTML editing Html.
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Content"), "TextBox", c.Source, v => { var old = c.Source; c.Source = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Source = old, () => c.Source = v); })));
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("HTML"), "TextBox", c.Html, v => { var old = c.Html; c.Html = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Html = old, () => c.Html = v); })));
                    break;
                case "Base URL" when c.Type == DesignerControlType.HTMLViewer:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Base URL"), "TextBox", c.BaseURL, v => { var old = c.BaseURL; c.BaseURL = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.BaseURL = old, () => c.BaseURL = v); })));
                    break;
                case "Download policy" when c.Type == DesignerControlType.HTMLViewer:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Download policy"), "ComboBox", ["Token gated", "Excluded", "All"], c.DownloadPolicy, v =>
                    {
                        var old = c.DownloadPolicy;
                        // The chosen policy is normalised before it is stored and compared; undo
                        // restores the raw old value.
                        var next = DesignerControlViewModel.NormaliseHTMLViewerDownloadPolicy(v);
                        c.DownloadPolicy = next;
                        if (old != next) _subscribedVm?.PushPropertyUndoAction(() => c.DownloadPolicy = old, () => c.DownloadPolicy = next);
                    })));
                    break;
                case "Style sheet" when c.Type == DesignerControlType.HTMLViewer:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Style sheet"), "TextBox", c.UserStyleSheet, v => { var old = c.UserStyleSheet; c.UserStyleSheet = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.UserStyleSheet = old, () => c.UserStyleSheet = v); })));
                    break;
                case "User agent" when c.Type == DesignerControlType.HTMLViewer:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("User agent"), "TextBox", c.UserAgent, v => { var old = c.UserAgent; c.UserAgent = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.UserAgent = old, () => c.UserAgent = v); })));
                    break;
                case "Bridge enabled" when c.Type == DesignerControlType.HTMLViewer:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Bridge enabled"), "CheckBox", c.BridgeEnabled, (bool v) => { var old = c.BridgeEnabled; c.BridgeEnabled = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.BridgeEnabled = old, () => c.BridgeEnabled = v); })));
                    break;
                case "Open links in browser" when c.Type == DesignerControlType.HTMLViewer:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Open links in browser"), "CheckBox", c.OpenLinksInBrowser, (bool v) => { var old = c.OpenLinksInBrowser; c.OpenLinksInBrowser = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.OpenLinksInBrowser = old, () => c.OpenLinksInBrowser = v); })));
                    break;
                case "Use theme colours" when c.Type == DesignerControlType.HTMLViewer:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Use theme colours"), "CheckBox", c.UseThemeColours, (bool v) => { var old = c.UseThemeColours; c.UseThemeColours = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.UseThemeColours = old, () => c.UseThemeColours = v); })));
                    break;
                case "Increment":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Increment"), "NumericUpDown", c.Increment, (double v) => { var old = c.Increment; c.Increment = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Increment = old, () => c.Increment = v); })));
                    break;
                case "Decimal places":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Decimal places"), "NumericUpDown", c.DecimalPlaces, (int v) => { var old = c.DecimalPlaces; c.DecimalPlaces = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.DecimalPlaces = old, () => c.DecimalPlaces = v); })));
                    break;
                case "Group thousands":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Group thousands"), "CheckBox", c.UseGroupingSeparators, (bool v) => { var old = c.UseGroupingSeparators; c.UseGroupingSeparators = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.UseGroupingSeparators = old, () => c.UseGroupingSeparators = v); })));
                    break;
                case "Up/down buttons":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Up/down buttons"), "CheckBox", c.HasUpDownButtons, (bool v) => { var old = c.HasUpDownButtons; c.HasUpDownButtons = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.HasUpDownButtons = old, () => c.HasUpDownButtons = v); })));
                    break;
                case "Placeholder":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Placeholder"), "TextBox", c.PlaceholderText, v => { var old = c.PlaceholderText; c.PlaceholderText = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.PlaceholderText = old, () => c.PlaceholderText = v); })));
                    break;
                case "Read only":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Read only"), "CheckBox", c.ReadOnly, (bool v) => { var old = c.ReadOnly; c.ReadOnly = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.ReadOnly = old, () => c.ReadOnly = v); })));
                    break;
                case "Text alignment":
                    // This editor offers only Left and Right, and any stored alignment other than
                    // TextAlignRight is shown as Left. The choice is parsed with
                    // ParseTextAlignment, and the undo check uses the parsed result.
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Text alignment"), "ComboBox", ["Left", "Right"], c.TextAlignment == DesignerControlViewModel.TextAlignRight ? "Right" : "Left", v =>
                    {
                        var old = c.TextAlignment;
                        c.TextAlignment = ControlInspectorView.ParseTextAlignment(v);
                        if (old != c.TextAlignment) _subscribedVm?.PushPropertyUndoAction(() => c.TextAlignment = old, () => c.TextAlignment = ControlInspectorView.ParseTextAlignment(v));
                    })));
                    break;
                case "Indeterminate":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Indeterminate"), "CheckBox", c.Indeterminate, (bool v) => { var old = c.Indeterminate; c.Indeterminate = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Indeterminate = old, () => c.Indeterminate = v); })));
                    break;
                case "Tick frequency":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Tick frequency"), "NumericUpDown", c.TickFrequency, (double v) => { var old = c.TickFrequency; c.TickFrequency = v; if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.TickFrequency = old, () => c.TickFrequency = v); })));
                    break;
                case "Tick placement":
                    // Choices are the names of the TickPlacement enum. Old and new values are both
                    // normalised before comparing, so an old value that normalises to the new one
                    // records no undo.
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Tick placement"), "ComboBox", Enum.GetNames<TickPlacement>(), c.TickPlacement, v =>
                    {
                        var old = c.TickPlacement;
                        var next = DesignerControlViewModel.NormaliseTickPlacement(v);
                        c.TickPlacement = next;
                        if (!string.Equals(DesignerControlViewModel.NormaliseTickPlacement(old), next, StringComparison.Ordinal)) _subscribedVm?.PushPropertyUndoAction(() => c.TickPlacement = old, () => c.TickPlacement = next);
                    })));
                    break;
                // Gradient bars and scroll views normalise orientation with Horizontal as the
                // fallback, and the old value is normalised the same way for the comparison.
                case "Orientation" when c.Type is DesignerControlType.GradientBar or DesignerControlType.ScrollView:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Orientation"), "ComboBox", ["Horizontal", "Vertical"], c.Orientation, v =>
                    {
                        var old = c.Orientation;
                        var next = DesignerControlViewModel.NormaliseOrientation(v, "Horizontal");
                        c.Orientation = next;
                        if (!string.Equals(DesignerControlViewModel.NormaliseOrientation(old, "Horizontal"), next, StringComparison.Ordinal)) _subscribedVm?.PushPropertyUndoAction(() => c.Orientation = old, () => c.Orientation = next);
                    })));
                    break;
                // Here a Divider's orientation is normalised with Horizontal as the fallback, the
                // same rule as gradient bars.
                case "Orientation" when c.Type == DesignerControlType.Divider:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Orientation"), "ComboBox", ["Horizontal", "Vertical"], c.Orientation, v =>
                    {
                        var old = c.Orientation;
                        var next = DesignerControlViewModel.NormaliseOrientation(v, "Horizontal");
                        c.Orientation = next;
                        if (!string.Equals(DesignerControlViewModel.NormaliseOrientation(old, "Horizontal"), next, StringComparison.Ordinal)) _subscribedVm?.PushPropertyUndoAction(() => c.Orientation = old, () => c.Orientation = next);
                    })));
                    break;
                case "Orientation" when c.Type is DesignerControlType.HSplitter or DesignerControlType.VSplitter:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Orientation"), "ComboBox", ["Vertical", "Horizontal"], c.Orientation, v =>
                    {
                        // The whole designer shape is captured before and after
                        // ApplySplitterDesignerOrientation, so undo and redo restore everything
                        // that call changed, not only the orientation string. Choosing the current
                        // orientation returns without touching anything.
                        var oldState = ControlInspectorView.CaptureSplitterDesignerShape(c);
                        var next = DesignerControlViewModel.NormaliseOrientation(v, "Vertical");
                        if (string.Equals(oldState.Orientation, next, StringComparison.Ordinal)) return;
                        ControlInspectorView.ApplySplitterDesignerOrientation(c, next);
                        var newState = ControlInspectorView.CaptureSplitterDesignerShape(c);
                        _subscribedVm?.PushPropertyUndoAction(
                            () => ControlInspectorView.RestoreSplitterDesignerShape(c, oldState),
                            () => ControlInspectorView.RestoreSplitterDesignerShape(c, newState));
                    })));
                    break;
                case "Thickness" when c.Type == DesignerControlType.Divider:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Thickness"), "NumericUpDown", c.Thickness, (double v) =>
                    {
                        var old = c.Thickness;
                        // Divider thickness here uses the same separator coercion and 0.001
                        // tolerance as the shape rail.
                        var next = ControlInspectorView.CoerceSeparatorThickness(v);
                        c.Thickness = next;
                        if (Math.Abs(old - next) > 0.001) _subscribedVm?.PushPropertyUndoAction(() => c.Thickness = old, () => c.Thickness = next);
                    })));
                    break;
                case "Thickness" when c.Type is DesignerControlType.HSplitter or DesignerControlType.VSplitter:
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Thickness"), "NumericUpDown", c.Thickness, (double v) =>
                    {
                        var old = c.Thickness;
                        // Splitters use CoerceSplitterThickness, separate from the Divider
                        // coercion; changes of 0.001 or less record no undo.
                        var next = ControlInspectorView.CoerceSplitterThickness(v);
                        c.Thickness = next;
                        if (Math.Abs(old - next) > 0.001) _subscribedVm?.PushPropertyUndoAction(() => c.Thickness = old, () => c.Thickness = next);
                    })));
                    break;
                case "Minimum before area":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Minimum before area"), "NumericUpDown", c.MinimumBeforeArea, (double v) =>
                    {
                        var old = c.MinimumBeforeArea;
                        // Minimum areas are clamped to 0 or more, with the same 0.001 undo
                        // tolerance.
                        var next = Math.Max(0d, v);
                        c.MinimumBeforeArea = next;
                        if (Math.Abs(old - next) > 0.001) _subscribedVm?.PushPropertyUndoAction(() => c.MinimumBeforeArea = old, () => c.MinimumBeforeArea = next);
                    })));
                    break;
                case "Minimum after area":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Minimum after area"), "NumericUpDown", c.MinimumAfterArea, (double v) =>
                    {
                        var old = c.MinimumAfterArea;
                        var next = Math.Max(0d, v);
                        c.MinimumAfterArea = next;
                        if (Math.Abs(old - next) > 0.001) _subscribedVm?.PushPropertyUndoAction(() => c.MinimumAfterArea = old, () => c.MinimumAfterArea = next);
                    })));
                    break;
                case "Snap To Ticks":
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Snap To Ticks"), "CheckBox", c.SnapToTicks, (bool v) => {
                        var old = c.SnapToTicks;
                        c.SnapToTicks = v;
                        if (old != v) _subscribedVm?.PushPropertyUndoAction(
                            () => c.SnapToTicks = old,
                            () => c.SnapToTicks = v);
                    })));
                    break;
                case "Vertical grip" when c.Type == DesignerControlType.Slider:
                    // Vertical grip is offered only for sliders and, like border thickness, is
                    // routed through ChangeDesignerTypography, so it takes effect only when a view
                    // model is set.
                    rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Vertical grip"), "CheckBox", c.SliderVerticalGrip), _view.CheckBox("Vertical grip", () => c.SliderVerticalGrip,
                        v => _subscribedVm?.ChangeDesignerTypography([c], nameof(DesignerControlViewModel.SliderVerticalGrip), control => control.SliderVerticalGrip, (control, value) => control.SliderVerticalGrip = value, v))));
                    break;
            }
        }
        return [.. rows];
    }

    // -- Member editors -------------------------------------------------

    /// <summary>Long-form text, rich text, tokens, number cues, scroll extents.</summary>

    internal DesktopInspectorEntry[] FieldRows(DesignerControlViewModel c)
    {
        // Text-field types share one member list, and IntrinsicRows emits their rows in this
        // order.
        return IntrinsicRows(c,
            "Placeholder", "Read only", "Maximum characters", "Text alignment", "Accept tabs", "Wrap text",
            "Input mask", "Character case", "Password", "Auto complete", "Sorted", "Clear button");
    }

    /// <summary>
    /// Token fields get rows for tag-editing behaviour only.
    /// </summary>
    internal DesktopInspectorEntry[] TokenRows(DesignerControlViewModel c,
        Func<Type, bool> isRich)
    {
        return IntrinsicRows(c, "Multiline", "Tags have close button", "Parse on comma",
            "Allow duplicates", "Maximum tags", "Suggestion minimum length");
    }

    /// <summary>
    /// Number boxes reuse the field rows for placeholder, read-only state and alignment, then add
    /// numeric formatting rows.
    /// </summary>
    internal DesktopInspectorEntry[] NumberRows(DesignerControlViewModel c)
    {
        return IntrinsicRows(c,
            "Placeholder", "Read only", "Text alignment", "Increment", "Decimal places", "Group thousands", "Up/down buttons");
    }

    /// <summary>
    /// Buttons and toggle buttons share one list, so Pressed is offered for both.
    /// </summary>
    internal DesktopInspectorEntry[] ButtonRows(DesignerControlViewModel c)
    {
        return IntrinsicRows(c, "Pressed", "Align", "Icon", "Icon position", "Icon size", "Background colour", "Text colour");
    }

    /// <summary>
    /// Rows for labels and links: Text first, URL only for a Link, then multiline, ellipsis and a
    /// three-way alignment.
    /// </summary>
    internal DesktopInspectorEntry[] LabelRows(DesignerControlViewModel c)
    {
        var rows = new List<DesktopInspectorEntry>
        {
            new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Text"), "TextBox", c.Text, v =>
            {
                var old = c.Text;
                c.Text = v;
                if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Text = old, () => c.Text = v);
            }))
        };
        if (c.Type == DesignerControlType.Link)
        {
            rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("URL"), "TextBox", c.Url, v =>
            {
                var old = c.Url;
                c.Url = v;
                if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Url = old, () => c.Url = v);
            })));
        }
        rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Multiline"), "CheckBox", c.Multiline, (bool v) =>
        {
            // Multiline is applied through the view's ApplyLabelMultilineChange rather than
            // inline, and this method pushes no undo for it.
            _view.ApplyLabelMultilineChange(c, v);
        })));
        rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Ellipsis"), "CheckBox", c.Ellipsis, (bool v) =>
        {
            var old = c.Ellipsis;
            c.Ellipsis = v;
            if (old != v) _subscribedVm?.PushPropertyUndoAction(() => c.Ellipsis = old, () => c.Ellipsis = v);
        })));
        // Unlike the field editor, labels offer Centre. TextAlignRight and TextAlignCentre map to
        // their names, and any other stored value is shown as Left.
        rows.Add(new(new ObjectPropertyDescriptor(TelsarenPlatform.String("Text alignment"), "ComboBox", ["Left", "Right", "Centre"],
            c.TextAlignment switch { DesignerControlViewModel.TextAlignRight => "Right", DesignerControlViewModel.TextAlignCentre => "Centre", _ => "Left" }, v =>
        {
            var old = c.TextAlignment;
            c.TextAlignment = ControlInspectorView.ParseTextAlignment(v);
            if (old != c.TextAlignment) _subscribedVm?.PushPropertyUndoAction(() => c.TextAlignment = old, () => c.TextAlignment = ControlInspectorView.ParseTextAlignment(v));
        })));
        return [.. rows];
    }

    /// <summary>
    /// Types that DescriptorRows edits through Minimum and Maximum rows.
    /// </summary>
    internal static bool UsesSelectionRuleEditor(string type) =>
        type == DesignerControlType.NumericChooser
        || type == DesignerControlType.DateChooser
        || type == DesignerControlType.MultiRowItemStack;

    /// <summary>
    /// Only the ComboBox type gets the Options editor.
    /// </summary>
    internal static bool UsesSelectorOptionsEditor(string type) =>
        type == DesignerControlType.ComboBox;
}
