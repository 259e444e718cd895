/*
 * Builds the flat, ordered list of inspector rows for the current designer selection: one control,
 * several controls, or, with nothing selected, the window or container document itself. Resolve
 * constructs an instance, picks one Build method by selection count, validates the rows it
 * produced and reorders them within each section. The Build methods call the Add helpers, which
 * set the current section state and funnel into Record, where each row gets its section id, owner,
 * descriptor and value reader. Row order depends on call order because Record stamps each row from
 * the running ordinal and whatever section header was set last.
 */
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed partial class DesktopInspectorCatalogue
{
    /// <summary>
    /// View used by Record to format themed typography values for single-selection readers.
    /// </summary>
    private readonly ControlInspectorView _view;
    /// <summary>
    /// Every row's reader and value setter targets this view model, which is captured once at
    /// construction.
    /// </summary>
    private readonly ItemTabViewModel _subscribedVm;
    /// <summary>
    /// Rows in creation order, which Resolve later groups and reorders.
    /// </summary>
    private readonly List<DesktopInspectorEntry> _entries = [];
    /// <summary>
    /// Set by the section-header helpers; true makes Record keep the raw section name and skip the
    /// property-source lookup.
    /// </summary>
    private bool _custom;
    /// <summary>
    /// Incremented once per recorded row, so it numbers rows in the order the Build methods add
    /// them.
    /// </summary>
    private int _ordinal;
    /// <summary>
    /// _sectionRole must be set before the first row is recorded, because it becomes the first
    /// segment of every owner id.
    /// </summary>
    private string _sectionRole = "", _section = "Identity";
    /// <summary>
    /// The shared base type of the whole selection, or null when nothing is selected or the
    /// selected controls resolve to different bases.
    /// </summary>
    private readonly string? _type;

    private DesktopInspectorCatalogue(ControlInspectorView view, ItemTabViewModel vm)
    {
        _view = view;
        _subscribedVm = vm;
        var targets = vm.SelectedDesignerControls.ToArray();
        // Null in both the empty and the mixed case, e.g. a Button and a Label together; two
        // controls whose base chains both end at Button give "Button".
        _type = targets.Length != 0 && targets.All(control =>
            ResolveBase(control, vm) == ResolveBase(targets[0], vm))
            ? ResolveBase(targets[0], vm) : null;
    }

    /// <summary>
    /// Entry point that returns the finished rows; a new instance is built on every call, so no
    /// state carries over between selections.
    /// </summary>
    internal static IReadOnlyList<DesktopInspectorEntry> Resolve(
        ControlInspectorView view, ItemTabViewModel vm)
    {
        var catalogue = new DesktopInspectorCatalogue(view, vm);
        var targets = vm.SelectedDesignerControls.ToArray();
        // Components skip the target check, so only controls must resolve to a base type the
        // validator accepts.
        foreach (var target in targets)
            if (!target.IsComponent) DesktopInspectorTargets.Validate(ResolveBase(target, vm));
        // A count of zero falls to the default branch and shows the window or container document.
        switch (targets.Length)
        {
            case 1: catalogue.BuildControlInspector(targets[0]); break;
            case > 1: catalogue.BuildMultiControlInspector(targets); break;
            default: catalogue.BuildWindowInspector(); break;
        }
        // Descriptor and binding validation runs after building and before ordering, so a bad
        // editor id or binding is caught even for rows that would sort last.
        InspectorDescriptor.ValidateAll(catalogue._entries.Select(entry => entry.Descriptor),
            DesktopInspectorEditors.Ids);
        foreach (var row in catalogue._entries)
            DesktopInspectorEditors.Validate(row.Binding);
        // GroupBy keeps sections in the order their first row was added, so the Build methods also
        // decide section order.
        return catalogue._entries.GroupBy(entry => entry.Descriptor.SectionId)
                                 .SelectMany(group => OrderSection(group.ToArray(), catalogue._type))
                                 .ToArray();
    }
    /// <summary>
    /// Maps a control to the built-in type it ultimately derives from, following project-declared
    /// Base names.
    /// </summary>
    private static string ResolveBase(DesignerControlViewModel control, ItemTabViewModel vm)
    {
        var current = control.BaseControlType;
        // Components and built-in types need no chain walk and are only canonicalised.
        if (control.IsComponent || DesktopInspectorTargets.BuiltIns.Contains(current))
            return DesignerControlViewModel.CanonicaliseBuiltInControlType(current) ?? current;
        // A missing view model or missing project-control provider yields an empty list instead of
        // failing.
        var projectControls = vm?.GetProjectControls?.Invoke() ?? [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The loop ends at a built-in name, or when a name repeats: for A based on B and B based
        // on A it stops back at A and returns A.
        while (seen.Add(current) && !DesktopInspectorTargets.BuiltIns.Contains(current))
        {
            var declaration = projectControls.FirstOrDefault(type =>
                type.Name.Equals(current, StringComparison.OrdinalIgnoreCase));
            // A declaration with a blank Base ends the walk at the current name, e.g. FancyButton
            // based on MyButton based on Button returns Button.
            if (string.IsNullOrWhiteSpace(declaration.Base)) break;
            current = declaration.Base;
        }
        return DesignerControlViewModel.CanonicaliseBuiltInControlType(current) ?? current;
    }

    /// <summary>
    /// Reorders one section's rows while leaving the rows the type owns in their original slots.
    /// </summary>
    private static IEnumerable<DesktopInspectorEntry> OrderSection(
        DesktopInspectorEntry[] entries, string? type)
    {
        // Custom sections, judged by their first row, and sections with fewer than two rows keep
        // creation order.
        if (entries.Length < 2 || entries[0].Descriptor.IsCustom) return entries;
        // Rows not owned by the type are sorted by their descriptor Order and then dealt back into
        // the slots that such rows held before.
        var shared = entries.Where(entry => !DesktopInspectorDocumentBindings.IsOwn(
            entry.Descriptor.BindingId, type))
            .OrderBy(entry => entry.Descriptor.Order)
            .ToArray();
        // ToArray runs the Select once, so index advances exactly once per shared slot. For [own
        // X, B(order 5), own Y, A(order 2)] the result is [X, A, Y, B].
        var index = 0;
        return entries.Select(entry =>
            DesktopInspectorDocumentBindings.IsOwn(entry.Descriptor.BindingId, type)
                ? entry : shared[index++]).ToArray();
    }

    /// <summary>
    /// Takes the shared field definition and, through a record with-expression, overrides only its
    /// label when one is given.
    /// </summary>
    private static InspectorField Field(string id, string? label = null)
    {
        var field = DesktopInspectorFields.Get(id);
        return label is null ? field : field with { Label = label };
    }

    /// <summary>
    /// Header rows use "header" as both editor and binding id, so several headers in one section
    /// share the same descriptor id.
    /// </summary>
    private void AddHeader(string text) => Record("header", "header", text,
        new DesktopInspectorEditorBinding<string>("header", text));

    /// <summary>
    /// Adds no row; it only changes the section that later Record calls use.
    /// </summary>
    private void AddSectionHeader(string text) { _section = text; _custom = false; }

    private void AddCustomSectionHeader(string text) { _section = text; _custom = true; }

    /// <summary>
    /// Builds one row from the current section state and appends it. Every Add helper ends up here.
    /// </summary>
    private void Record(
        string editorId, string bindingId, string label,
        IDesktopInspectorEditorBinding binding,
        string? member = null, string[]? choices = null, string? help = null)
    {
        // A built-in row's section can differ from the current header, because
        // InspectorPresentation places it by type, label concept and whether the editor is a
        // colour editor.
        var sectionId = _custom ? _section : InspectorPresentation.Section(
            _type, InspectorPresentation.Concept(label), _section,
            editorId.Contains("Colour", StringComparison.Ordinal));
        // Owner has the form role:custom|builtin:section, e.g. "window:builtin:Appearance", and
        // prefixing bindingId to it gives the descriptor id.
        var owner = $"{_sectionRole}:{(_custom ? "custom" : "builtin")}:{sectionId}";
        // A property source is looked up only for built-in rows with a member. With no shared type
        // the lookup falls back to "Window" for the window role and "Control" for the container
        // and control roles.
        var descriptor = new InspectorDescriptor(
            owner + ":" + bindingId, owner, sectionId,
            InspectorPresentation.Label(label, false), editorId, bindingId,
            _ordinal++, member, choices, help, _custom,
            member is null || _custom ? null : InspectorPropertySource.Resolve(
                _type ?? (_sectionRole == "window" ? "Window" : "Control"), member));
        // The default reader comes from the document bindings. A single-selection row whose field
        // defines ReadValue replaces it below.
        Func<object?> read = DesktopInspectorDocumentBindings.Reader(bindingId, _subscribedVm);
        var targets = _subscribedVm.SelectedDesignerControls.ToArray();
        // The replacement readers call sharedRead on the first selected control each time the row
        // is read, not when the row is built.
        if (targets.Length == 1 && DesktopInspectorFields
            .TryGet(bindingId, out var field) && field?.ReadValue is { } sharedRead)
            read = field.ModelMember switch
            {
                nameof(DesignerControlViewModel.TextAlignment) =>
                    () => ControlInspectorView.FormatTextAlignment(
                        (int)sharedRead(targets[0])!),
                nameof(DesignerControlViewModel.VerticalTextAlignment) =>
                    () => ControlInspectorView.FormatVerticalTextAlignment(
                        (int)sharedRead(targets[0])!),
                _ => () => _view.EffectiveThemeTypography(
                    targets[0], field.ModelMember, sharedRead(targets[0])),
            };
        // Each entry keeps the role that was active when it was recorded, alongside the binding
        // and reader.
        _entries.Add(new DesktopInspectorEntry(descriptor, _sectionRole, binding, read));
    }

    /// <summary>
    /// Lists the document's own settings when no control is selected, and hands container files to
    /// BuildContainerInspector.
    /// </summary>
    private void BuildWindowInspector()
    {
        // Without a view model no rows are produced, and Resolve returns an empty list.
        if (_subscribedVm is not { } vm) return;
        _sectionRole = "window";

        // Container file: show editable ContainerControl properties
        if (vm.IsContainerFile)
        {
            BuildContainerInspector(vm);
            return;
        }

        // The header is recorded after the role is set, so its owner id starts with "window".
        AddHeader("Window");

        AddSectionHeader("Identity");
        AddStringRow(Field("document.DesignerWindowTitle"), vm.DesignerWindowTitle, v =>
        {
            // Every setter in this method follows the same pattern: read the old value, assign the
            // new one, and push an undo/redo pair only when the value changed, so re-entering the
            // same value adds nothing to the undo stack.
            var old = vm.DesignerWindowTitle; vm.DesignerWindowTitle = v;
            if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowTitle = old,
                                                       () => vm.DesignerWindowTitle = v);
        }, false, null, 0, null);

        // Each numeric row passes the view-model member name last, which Record uses to look up
        // the property source.
        AddSectionHeader("Positioning");
        AddNumericRow(Field("document.DesignerWindowLeft"), vm.DesignerWindowLeft,
            v => { var old = vm.DesignerWindowLeft; vm.DesignerWindowLeft = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowLeft = old,
                                                              () => vm.DesignerWindowLeft = v); },
            "DesignerWindowLeft");
        AddNumericRow(Field("document.DesignerWindowTop"), vm.DesignerWindowTop,
            v => { var old = vm.DesignerWindowTop; vm.DesignerWindowTop = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowTop = old,
                                                              () => vm.DesignerWindowTop = v); },
            "DesignerWindowTop");
        AddNumericRow(Field("document.DesignerWindowWidth"), vm.DesignerWindowWidth,
            v => { var old = vm.DesignerWindowWidth; vm.DesignerWindowWidth = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowWidth = old,
                                                              () => vm.DesignerWindowWidth = v); },
            "DesignerWindowWidth");
        AddNumericRow(Field("document.DesignerWindowHeight"), vm.DesignerWindowHeight,
            v => { var old = vm.DesignerWindowHeight; vm.DesignerWindowHeight = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowHeight = old,
                                                              () => vm.DesignerWindowHeight = v); },
            "DesignerWindowHeight");

        // These rows pass a plain setter and the member name to AddWindowSizeConstraintRow.
        AddSectionHeader("Size Constraints");
        AddWindowSizeConstraintRow("MaximumWidth", vm.DesignerWindowMaximumWidth,
            "DesignerWindowMaximumWidth", v => vm.DesignerWindowMaximumWidth = v);
        AddWindowSizeConstraintRow("MaximumHeight", vm.DesignerWindowMaximumHeight,
            "DesignerWindowMaximumHeight", v => vm.DesignerWindowMaximumHeight = v);
        AddWindowSizeConstraintRow("MinimumWidth", vm.DesignerWindowMinimumWidth,
            "DesignerWindowMinimumWidth", v => vm.DesignerWindowMinimumWidth = v);
        AddWindowSizeConstraintRow("MinimumHeight", vm.DesignerWindowMinimumHeight,
            "DesignerWindowMinimumHeight", v => vm.DesignerWindowMinimumHeight = v);

        AddSectionHeader("Appearance");
        AddWindowBackgroundColourRow(vm);
        AddBoolRow(Field("document.DesignerWindowFullScreen"), vm.DesignerWindowFullScreen,
            v => { var old = vm.DesignerWindowFullScreen; vm.DesignerWindowFullScreen = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowFullScreen = old,
                                                              () => vm.DesignerWindowFullScreen = v); });
        AddBoolRow(Field("document.DesignerWindowHasBackgroundColour"), vm.DesignerWindowHasBackgroundColour,
            v => { var old = vm.DesignerWindowHasBackgroundColour; vm.DesignerWindowHasBackgroundColour = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowHasBackgroundColour = old,
                                                              () => vm.DesignerWindowHasBackgroundColour = v); });
        AddBoolRow(Field("document.DesignerWindowHasCloseButton"), vm.DesignerWindowHasCloseButton,
            v => { var old = vm.DesignerWindowHasCloseButton; vm.DesignerWindowHasCloseButton = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowHasCloseButton = old,
                                                              () => vm.DesignerWindowHasCloseButton = v); });
        AddBoolRow(Field("document.DesignerWindowHasResizeButton"), vm.DesignerWindowHasResizeButton,
            v => { var old = vm.DesignerWindowHasResizeButton; vm.DesignerWindowHasResizeButton = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowHasResizeButton = old,
                                                              () => vm.DesignerWindowHasResizeButton = v); });
        AddBoolRow(Field("document.DesignerWindowMaximisable"), vm.DesignerWindowMaximisable,
            v => { var old = vm.DesignerWindowMaximisable; vm.DesignerWindowMaximisable = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowMaximisable = old,
                                                              () => vm.DesignerWindowMaximisable = v); });
        AddBoolRow(Field("document.DesignerWindowMinimisable"), vm.DesignerWindowMinimisable,
            v => { var old = vm.DesignerWindowMinimisable; vm.DesignerWindowMinimisable = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowMinimisable = old,
                                                              () => vm.DesignerWindowMinimisable = v); });
        // The last argument clamps input to the 0 to 1 range, e.g. 1.4 becomes 1.0 and -0.2
        // becomes 0.0.
        AddDoubleRow(Field("document.DesignerWindowOpacity"), vm.DesignerWindowOpacity,
            v => { var old = vm.DesignerWindowOpacity; vm.DesignerWindowOpacity = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowOpacity = old,
                                                              () => vm.DesignerWindowOpacity = v); },
            "0.0 to 1.0", "Opacity from 0.0 (transparent) to 1.0 (opaque).",
            v => Math.Clamp(v, 0d, 1d));
        AddBoolRow(Field("document.DesignerWindowResizeable"), vm.DesignerWindowResizeable,
            v => { var old = vm.DesignerWindowResizeable; vm.DesignerWindowResizeable = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowResizeable = old,
                                                              () => vm.DesignerWindowResizeable = v); });
        AddBoolRow(Field("document.DesignerWindowStayInFront"), vm.DesignerWindowStayInFront,
            v => { var old = vm.DesignerWindowStayInFront; vm.DesignerWindowStayInFront = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowStayInFront = old,
                                                              () => vm.DesignerWindowStayInFront = v); });
        AddBoolRow(Field("document.DesignerWindowTitleBarVisible"), vm.DesignerWindowTitleBarVisible,
            v => { var old = vm.DesignerWindowTitleBarVisible; vm.DesignerWindowTitleBarVisible = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowTitleBarVisible = old,
                                                              () => vm.DesignerWindowTitleBarVisible = v); });
        AddBoolRow(Field("document.DesignerWindowTransparentBackground"), vm.DesignerWindowTransparentBackground,
            v => { var old = vm.DesignerWindowTransparentBackground; vm.DesignerWindowTransparentBackground = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowTransparentBackground = old,
                                                              () => vm.DesignerWindowTransparentBackground = v); });

        // Available menu bars are fetched before the section header is set, so that header is only
        // applied to the combo row that follows.
        var menuBars = vm.GetAvailableMenuBars();
        AddSectionHeader("Menu Bar");
        // Empty names are shown as "(None)", and the setter maps "(None)" back to an empty string,
        // so clearing the menu bar stores "".
        var menuBarChoices = menuBars.Select(n => string.IsNullOrEmpty(n) ? "(None)" : n).ToArray();
        var currentMenuName = string.IsNullOrEmpty(vm.DesignerMenuBar) ? "(None)" : vm.DesignerMenuBar;
        AddComboRow(Field("document.DesignerMenuBar"), currentMenuName, menuBarChoices, v =>
        {
            var newMenu = v == "(None)" ? "" : v;
            var oldMenu = vm.DesignerMenuBar; vm.DesignerMenuBar = newMenu;
            if (oldMenu != newMenu)
                vm.PushPropertyUndoAction(() => vm.DesignerMenuBar = oldMenu,
                                            () => vm.DesignerMenuBar = newMenu);
        });

        // Same mapping as the menu bar: "(None)" in the list stands for an empty toolbar name in
        // the view model.
        var toolbars = vm.GetAvailableToolbars();
        AddSectionHeader("Toolbar");
        var toolbarChoices = toolbars.Select(name => string.IsNullOrEmpty(name) ? "(None)" : name).ToArray();
        var currentToolbarName = string.IsNullOrEmpty(vm.DesignerToolbar) ? "(None)" : vm.DesignerToolbar;
        AddComboRow(Field("document.DesignerToolbar"), currentToolbarName, toolbarChoices, value =>
                {
                    var newToolbar = value == "(None)" ? "" : value;
                    var oldToolbar = vm.DesignerToolbar; vm.DesignerToolbar = newToolbar;
                    if (oldToolbar != newToolbar)
                        vm.PushPropertyUndoAction(() => vm.DesignerToolbar = oldToolbar,
                                                    () => vm.DesignerToolbar = newToolbar);
                });
    }

    /// <summary>
    /// Container documents expose only size, background colour and clip-contents rows, with the
    /// same undo pattern as the window rows.
    /// </summary>
    private void BuildContainerInspector(ItemTabViewModel vm)
    {
        // The role is overwritten to "container", so owner ids differ from the window rows that
        // share the same bindings, and the property-source fallback becomes "Control".
        _sectionRole = "container";
        AddHeader("ContainerControl");

        AddSectionHeader("Size");
        AddNumericRow(Field("document.DesignerWindowWidth"), vm.DesignerWindowWidth,
            v => { var old = vm.DesignerWindowWidth; vm.DesignerWindowWidth = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowWidth = old,
                                                              () => vm.DesignerWindowWidth = v); },
            "DesignerWindowWidth");
        AddNumericRow(Field("document.DesignerWindowHeight"), vm.DesignerWindowHeight,
            v => { var old = vm.DesignerWindowHeight; vm.DesignerWindowHeight = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerWindowHeight = old,
                                                              () => vm.DesignerWindowHeight = v); },
            "DesignerWindowHeight");

        // The section named after the header text holds the container-specific rows.
        AddSectionHeader("ContainerControl");
        AddContainerBackgroundColourRow(vm);
        AddBoolRow(Field("document.DesignerContainerClipContents"), vm.DesignerContainerClipContents,
            v => { var old = vm.DesignerContainerClipContents; vm.DesignerContainerClipContents = v;
                   if (old != v) vm.PushPropertyUndoAction(() => vm.DesignerContainerClipContents = old,
                                                              () => vm.DesignerContainerClipContents = v); });
    }
}
