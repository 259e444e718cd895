/*
 * Generates source text in the project's own language from designer data: a toolbar module with a
 * shared Create function and per-window factories, the property declarations and initialisation
 * body for a window or container layout, a setter helper spliced into a class before its last End
 * Class, and per-owner menu bar factories that wire handlers. Deserialised toolbar and layout data
 * flows through emitter methods that append lines to a StringBuilder. Toolbar item and menu
 * variable names come from a static name set and counter that ResetGeneratedVariableNames clears
 * before each toolbar module, so names stay unique within one module. A failure while reading
 * toolbar or layout XML yields an empty string instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.XPath;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.WorkerProtocol;

namespace Telsaren.Studio.Models;

public partial class TelsarenSolution
{
    // ── Toolbar code generation ───────────────────────────────────────────────

    /// <summary>
    /// Generates the module source that builds the toolbar described by <paramref name="file"/>.
    /// </summary>
    private static string GenerateToolbarModule(SourceFile file, TelsarenProject project)
    {
        // A toolbar file with no layout text produces no module at all.
        if (string.IsNullOrWhiteSpace(file.Layout)) return "";

        // Any exception from deserialising or emitting is caught and the whole result becomes an
        // empty string, so a partly built module is never returned.
        try
        {
            var doc = ToolbarSerializer.Deserialize(file.Layout, file.Name);
            // Clears the shared name set and reserves "tb" (ignoring case), so no item variable
            // can collide with the toolbar variable declared below; this must run before any
            // EmitToolbarItem call.
            ResetGeneratedVariableNames("tb");
            var sb = new System.Text.StringBuilder();

            sb.AppendLine($"Module {file.Name}");
            sb.AppendLine();
            sb.AppendLine("  Shared Function Create() As Toolbar");
            sb.AppendLine("    Var tb As New Toolbar");

            // Toolbar-level properties are written only when they differ from their defaults; a
            // visible toolbar with Default density, Default label position and Whenneeded overflow
            // gets no property lines.
            if (!doc.Visible) sb.AppendLine("    tb.Visible = False");
            if (doc.Density != ToolbarDensity.Default) sb.AppendLine($"    tb.Density = ToolbarDensity.{doc.Density}");
            if (doc.LabelPosition != ToolbarLabelPosition.Default) sb.AppendLine($"    tb.LabelPosition = ToolbarLabelPosition.{doc.LabelPosition}");
            if (doc.OverflowButtonVisibility != ToolbarOverflowButtonVisibility.Whenneeded) sb.AppendLine($"    tb.OverflowButtonVisibility = ToolbarOverflowButtonVisibility.{doc.OverflowButtonVisibility}");

            // The blank line separating setup from items is written only when there is at least
            // one item.
            if (doc.Items.Count > 0) sb.AppendLine();

            // Items are emitted in document order, and each block ends with its own AddItem call
            // on tb.
            foreach (var item in doc.Items)
                EmitToolbarItem(sb, item, "tb", "    ");

            sb.AppendLine();
            sb.AppendLine("    Return tb");
            sb.AppendLine("  End Function");

            // After Create, an extra owner factory is appended for each window that uses this
            // toolbar and has handlers for it; a window with no handlers gets no factory.
            foreach (var source in GetWindowsUsingToolbar(project, file.Name))
            {
                if (!HasToolbarOwnerHandlers(doc, project, source.Name)) continue;
                EmitToolbarOwnerFactory(sb, doc, project, source.Name);
            }

            sb.AppendLine();
            sb.AppendLine("End Module");
            return sb.ToString();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Appends the statements that declare one item, set its non-default properties, build and
    /// attach any menu, and add it to the toolbar variable, followed by a blank line. A kind the
    /// switch does not list is created as a ToolbarButton.
    /// </summary>
    private static void EmitToolbarItem(System.Text.StringBuilder sb, ToolbarNode item, string toolbarVar, string indent)
    {
        // Emit the item instance.
        var typeName = item.Kind switch
        {
            ToolbarNodeKind.SegmentedButton => "ToolbarSegmentedButton",
            ToolbarNodeKind.Label => "ToolbarLabel",
            ToolbarNodeKind.SearchField => "ToolbarSearchField",
            ToolbarNodeKind.Button => "ToolbarButton",
            ToolbarNodeKind.ToggleButton => "ToolbarToggleButton",
            ToolbarNodeKind.MenuButton => "ToolbarMenuButton",
            ToolbarNodeKind.SplitButton => "ToolbarSplitButton",
            ToolbarNodeKind.Separator => "ToolbarSeparator",
            ToolbarNodeKind.FixedSpace => "ToolbarFixedSpace",
            ToolbarNodeKind.FlexibleSpace => "ToolbarFlexibleSpace",
            _ => "ToolbarButton"
        };

        // Prefers the item's Name normalised as an identifier; when that normalises to blank, the
        // name becomes the fallback prefix plus the shared counter, e.g. toolbarItem0.
        var varName = AllocateGeneratedVariableName(item.Name, "toolbarItem");
        // Only action items, labels and search fields receive their text through the constructor;
        // every other kind is created with no argument.
        var supportsActionConstructor = item.IsAction ||
            item.Kind is ToolbarNodeKind.Label or ToolbarNodeKind.SearchField;

        // Empty text also selects the parameterless form, so a label whose text is "" is created
        // bare.
        if (supportsActionConstructor &&
            !string.IsNullOrEmpty(item.Text))
        {
            sb.AppendLine($"{indent}Var {varName} As New {typeName}(\"{EscapeString(item.Text)}\")");
        }
        else
        {
            sb.AppendLine($"{indent}Var {varName} As New {typeName}");
        }

        // The Name property is written only when non-blank, and keeps the raw escaped name even
        // when the variable name was normalised or suffixed.
        if (!string.IsNullOrWhiteSpace(item.Name))
            sb.AppendLine($"{indent}{varName}.Name = \"{EscapeString(item.Name)}\"");

        if (!item.Visible)
            sb.AppendLine($"{indent}{varName}.Visible = False");

        if (!string.IsNullOrEmpty(item.Tag))
            sb.AppendLine($"{indent}{varName}.Tag = \"{EscapeString(item.Tag)}\"");

        // HasContent gates the whole group of content properties (segmented button text, enabled
        // state, tooltip, icon or symbol, overflow settings); an item without content skips all of
        // them.
        if (item.HasContent)
        {
            if (item.Kind == ToolbarNodeKind.SegmentedButton && !string.IsNullOrEmpty(item.Text))
                sb.AppendLine($"{indent}{varName}.Text = \"{EscapeString(item.Text)}\"");

            if (!item.Enabled)
                sb.AppendLine($"{indent}{varName}.Enabled = False");

            if (!string.IsNullOrEmpty(item.Tooltip))
                sb.AppendLine($"{indent}{varName}.Tooltip = \"{EscapeString(item.Tooltip)}\"");

            // An icon asset wins over a symbol, and a symbol of "None" in any case counts as
            // absent. The symbol is written unescaped as a SystemSymbol member name.
            if (item.IsAction && !string.IsNullOrEmpty(item.IconAsset))
                sb.AppendLine($"{indent}{varName}.Icon = Picture.FromAsset(\"{EscapeString(item.IconAsset)}\")");
            else if (item.IsAction &&
                     !string.IsNullOrEmpty(item.Symbol) &&
                     !item.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase))
                sb.AppendLine($"{indent}{varName}.Symbol = SystemSymbol.{item.Symbol}");

            // Overflow is written only when not Inherit, and OverflowPriority only when non-zero.
            if (item.Overflow != ToolbarItemOverflow.Inherit)
                sb.AppendLine($"{indent}{varName}.Overflow = ToolbarItemOverflow.{item.Overflow}");

            if (item.OverflowPriority != 0)
                sb.AppendLine($"{indent}{varName}.OverflowPriority = {item.OverflowPriority}");
        }

        // Pressed is written only for toggle buttons that start pressed.
        if (item.Kind == ToolbarNodeKind.ToggleButton && item.Pressed)
            sb.AppendLine($"{indent}{varName}.Pressed = True");

        // A fixed space writes its width only when it differs from 16: 16.0 writes nothing, 24.5
        // writes Width = 24.5, formatted with the invariant culture so the decimal separator is
        // always a point.
        if (item.Kind == ToolbarNodeKind.FixedSpace &&
            Math.Abs(item.Width - 16.0) > double.Epsilon)
            sb.AppendLine($"{indent}{varName}.Width = {item.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        // Labels and search fields always write their width, whatever its value.
        if (item.Kind is ToolbarNodeKind.Label or ToolbarNodeKind.SearchField)
            sb.AppendLine($"{indent}{varName}.Width = {item.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)}");

        if (item.Kind == ToolbarNodeKind.SegmentedButton)
            SegmentedButtonLayout.Emit(sb, varName, item.Segments, item.SelectionMode,
                item.AllowEmptySelection, item.EqualSegmentWidths);

        // Search field settings are always written, including defaults such as an empty
        // placeholder.
        if (item.Kind == ToolbarNodeKind.SearchField)
        {
            sb.AppendLine($"{indent}{varName}.PlaceholderText = \"{EscapeString(item.PlaceholderText)}\"");
            sb.AppendLine($"{indent}{varName}.ReadOnly = {(item.ReadOnly ? "True" : "False")}");
            sb.AppendLine($"{indent}{varName}.HasClearButton = {(item.HasClearButton ? "True" : "False")}");
            sb.AppendLine($"{indent}{varName}.MaximumCharactersAllowed = {item.MaximumCharactersAllowed}");
        }

        // A menu is emitted only when the item both says it has one and carries one. Its variable
        // derives from the item variable, e.g. saveButton gives saveButtonMenu, and goes through
        // the same allocator so it stays unique.
        if (item.HasMenu && item.Menu is not null)
        {
            var menuVarName = AllocateGeneratedVariableName(varName + "Menu", "toolbarMenu");
            EmitToolbarMenu(sb, item.Menu, menuVarName, indent);
            // The menu is fully built before it is assigned, so the item receives a complete menu.
            sb.AppendLine($"{indent}{varName}.Menu = {menuVarName}");
        }

        // ADD the fully configured item to the toolbar.
        sb.AppendLine($"{indent}{toolbarVar}.AddItem({varName})");
        // A blank line separates each item's block in the generated code.
        sb.AppendLine();
    }

    /// <summary>
    /// Declares a Menu with the root node's text, sets its name and shared menu item properties,
    /// emits its caption and action, then passes each child to EmitMenuNode with this menu variable
    /// as the parent.
    /// </summary>
    private static void EmitToolbarMenu(System.Text.StringBuilder sb, MenuNode menu, string varName, string indent)
    {
        sb.AppendLine($"{indent}Var {varName} As New Menu(\"{EscapeString(menu.Text)}\")");
        if (!string.IsNullOrWhiteSpace(menu.Name))
            sb.AppendLine($"{indent}{varName}.Name = \"{EscapeString(menu.Name)}\"");
        EmitMenuItemProperties(sb, varName, indent, menu.Tag, menu.Shortcut, menu.Role, menu.Symbol,
            menu.Checked, menu.Enabled, menu.Visible);
        EmitMenuCaptionAndAction(sb, menu, varName, indent);

        foreach (var child in menu.Children)
            EmitMenuNode(sb, child, varName, indent);
    }

    /// <summary>
    /// Starts a fresh naming scope: the fallback counter returns to 0 and the set holds only the
    /// reserved names, compared ignoring case.
    /// </summary>
    private static void ResetGeneratedVariableNames(params string[] reserved)
    {
        _generatedVariableCounter = 0;
        _generatedVariableNames = new HashSet<string>(reserved, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a name not yet in the shared set and records it there. With "tb" and "open" already
    /// taken, a preferred "open" yields "open1", then "open2". The counter advances only when the
    /// fallback prefix is used.
    /// </summary>
    private static string AllocateGeneratedVariableName(string? preferredName, string fallbackPrefix)
    {
        // Creates the set on first use when no reset has happened yet.
        _generatedVariableNames ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var baseName = TelsarenIdentifierNameRules.Normalise(preferredName ?? "", "");
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = $"{fallbackPrefix}{_generatedVariableCounter++}";

        var candidate = baseName;
        var suffix = 1;
        // Add returns false for a name already present (ignoring case), so numbered variants are
        // tried until one is new; the chosen name is stored by that same Add.
        while (!_generatedVariableNames.Add(candidate))
            candidate = $"{baseName}{suffix++}";

        return candidate;
    }

    /// <summary>
    /// Builds the generated members for a window or container: a property per control, then either
    /// a Constructor or a guarded initialiser Sub containing owner properties, menu bar and toolbar
    /// factories, control creation in parent-then-child order, event wiring for handlers the user
    /// source declares, component attachment and timer start-up, plus an optional timer cleanup Sub
    /// for windows.
    /// </summary>
    private static string GenerateLayoutCode(
        string ownerName,
        string layoutXml,
        string userSource,
        TelsarenProject project,
        IEnumerable<SourceFile> sharedCode,
        Dictionary<string, string> projectInheritanceMap,
        ProjectControlIndex projectControls,
        bool emitWindowProperties,
        string initialiserMethodName,
        string initialisedPropertyName,
        string timerCleanupMethodName,
        bool emitParameterlessConstructor,
        bool emitInitialiserHelper)
    {
        LayoutSerializer.LayoutData layout;
        try
        {
            // Declared child types must be resolved before any code below reads control types.
            layout = LayoutSerializer.Deserialize(layoutXml);
            // Resolve declared child types before generating either generic or split-source code.
            projectControls.Types.ResolveLayoutControls(layout);
        }
        catch
        {
            return ""; // Return empty if layout parse fails
        }

        var sb = new System.Text.StringBuilder();

        // Declarations.
        foreach (var c in layout.Controls)
        {
            // Only Private and Protected scopes become access prefixes; any other scope yields a
            // bare Property declaration.
            var generatedAccessor = c.Scope is "Private" or "Protected" ? c.Scope + " " : "";
            sb.AppendLine($"{generatedAccessor}Property {c.Name} As {c.ControlType}");
        }

        // Initialisation subroutine
        if (emitInitialiserHelper)
        {
            // The flag makes the initialiser run once: a second call returns at once.
            sb.AppendLine($"Private Property {initialisedPropertyName} As Boolean");
            sb.AppendLine();
            // When requested, the parameterless constructor calls Super.Constructor before the
            // initialiser, so the base object is set up first.
            if (emitParameterlessConstructor)
            {
                sb.AppendLine("Constructor()");
                sb.AppendLine("Super.Constructor()");
                sb.AppendLine($"{initialiserMethodName}()");
                sb.AppendLine("End Constructor");
                sb.AppendLine();
            }
            sb.AppendLine($"Private Sub {initialiserMethodName}()");
            sb.AppendLine($"If {initialisedPropertyName} Then Return");
            sb.AppendLine($"{initialisedPropertyName} = True");
        }
        else
        {
            // Without the helper, the initialisation body goes directly into a Constructor, closed
            // by End Constructor at the end.
            sb.AppendLine("Constructor()");
            sb.AppendLine("Super.Constructor()");
        }

        // Window / container-level properties
        if (emitWindowProperties && !string.IsNullOrEmpty(layout.Title))
            sb.AppendLine($"Me.Title = \"{EscapeString(layout.Title)}\"");

        // Left and Top are written when explicitly set or non-zero, so an explicit 0 is still
        // emitted; the value is truncated to int, e.g. 10.7 becomes 10.
        if (emitWindowProperties && (layout.HasLeft || layout.Left != 0))
            sb.AppendLine($"Me.Left = {(int)layout.Left}");
        if (emitWindowProperties && (layout.HasTop || layout.Top != 0))
            sb.AppendLine($"Me.Top = {(int)layout.Top}");
        // Width and Height apply to windows and containers alike but only when positive.
        if (layout.Width > 0)
            sb.AppendLine($"Me.Width = {(int)layout.Width}");
        if (layout.Height > 0)
            sb.AppendLine($"Me.Height = {(int)layout.Height}");

        // Size limits are window-only, written only when positive, and are not cast to int.
        if (emitWindowProperties && layout.MaximumWidth > 0)
            sb.AppendLine($"Me.MaximumWidth = {layout.MaximumWidth}");
        if (emitWindowProperties && layout.MaximumHeight > 0)
            sb.AppendLine($"Me.MaximumHeight = {layout.MaximumHeight}");
        if (emitWindowProperties && layout.MinimumWidth > 0)
            sb.AppendLine($"Me.MinimumWidth = {layout.MinimumWidth}");
        if (emitWindowProperties && layout.MinimumHeight > 0)
            sb.AppendLine($"Me.MinimumHeight = {layout.MinimumHeight}");

        // The background default depends on the owner: 0 for windows, -16777216 otherwise; a
        // colour equal to that default writes nothing.
        var defaultBackgroundColour = emitWindowProperties ? 0 : -16777216;
        if (emitWindowProperties)
        {
            // Windows always state TransparentBackground explicitly.
            sb.AppendLine($"Me.TransparentBackground = {(layout.TransparentBackground ? "True" : "False")}");
        }

        var hasExplicitBackgroundColour = layout.BackgroundColour != defaultBackgroundColour;
        if (hasExplicitBackgroundColour)
        {
            sb.AppendLine($"Me.BackgroundColour = {FormatColourLiteral(layout.BackgroundColour)}");
        }

        // HasBackgroundColour is written only when it disagrees with whether a colour line was
        // written; a non-default colour with HasBackgroundColour false therefore writes both
        // lines.
        if (emitWindowProperties && layout.HasBackgroundColour != hasExplicitBackgroundColour)
        {
            sb.AppendLine($"Me.HasBackgroundColour = {(layout.HasBackgroundColour ? "True" : "False")}");
        }

        // ClipContents is written only for non-window owners that turn it off; the window flags
        // below are written only when they differ from their usual value.
        if (!emitWindowProperties && !layout.ClipContents)
            sb.AppendLine("Me.ClipContents = False");
        if (emitWindowProperties && !layout.Resizeable)
            sb.AppendLine("Me.Resizeable = False");
        if (emitWindowProperties && !layout.HasResizeButton)
            sb.AppendLine("Me.HasResizeButton = False");
        if (emitWindowProperties && !layout.HasCloseButton)
            sb.AppendLine("Me.HasCloseButton = False");
        if (emitWindowProperties && !layout.Minimisable)
            sb.AppendLine("Me.Minimisable = False");
        if (emitWindowProperties && !layout.Maximisable)
            sb.AppendLine("Me.Maximisable = False");
        if (emitWindowProperties && !layout.FullScreen)
            sb.AppendLine("Me.FullScreen = False");
        if (emitWindowProperties && layout.StayInFront)
            sb.AppendLine("Me.StayInFront = True");
        if (emitWindowProperties && !layout.TitleBarVisible)
            sb.AppendLine("Me.TitleBarVisible = False");
        // Opacity below 1 is clamped to the range 0 to 1, so -0.2 is written as 0.
        if (emitWindowProperties && layout.Opacity < 1.0)
            sb.AppendLine($"Me.Opacity = {FormatDouble(Math.Clamp(layout.Opacity, 0.0, 1.0))}");

        if (emitWindowProperties && !string.IsNullOrEmpty(layout.MenuBar))
        {
            // The factory call is built from the menu bar name and this owner; an empty result
            // writes no assignment. The toolbar below follows the same rule.
            var factoryCall = BuildWindowMenuBarFactoryCall(layout.MenuBar, ownerName, project);
            if (!string.IsNullOrEmpty(factoryCall))
                sb.AppendLine($"Me.MenuBar = {factoryCall}");
        }

        if (emitWindowProperties && !string.IsNullOrEmpty(layout.Toolbar))
        {
            var factoryCall = BuildWindowToolbarFactoryCall(layout.Toolbar, ownerName, project);
            if (!string.IsNullOrEmpty(factoryCall))
                sb.AppendLine($"Me.Toolbar = {factoryCall}");
        }

        // Create and configure controls
        var visibleControls = layout.Controls.Where(c => !c.IsHostedChild).ToList();
        // Hosted children are kept out of top-level creation and grouped by parent name, ignoring
        // case, so each is created immediately after its parent by the writer below.
        var childrenByParent = layout.Controls
            .Where(c => c.IsHostedChild)
            .GroupBy(c => c.ParentControlName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var effectiveTabIndexes = BuildEffectiveTabIndexes(layout.Controls);

        // Project types that act as containers; children placed in them use the designer component
        // add-child method rather than AddControl.
        var inheritedAwareProjectControlTypes = CollectInheritedAwareProjectControlTypes(project, sharedCode);
        // Controls whose type inherits from the designer component base; they also consider an
        // Attached handler and receive an attach call after wiring.
        var layoutOwnerControlNames = layout.Controls
            .Where(c => IsDesignerComponentType(c.ControlType, projectInheritanceMap))
            .ToHashSet();

        foreach (var c in visibleControls)
            WriteControlInitializer(c, null);

        // Splitter-managed controls are initialised after every top-level control has been
        // written.
        EmitSplitterManagedControlInitializers(sb, layout.Controls);

        // Handler names are read from the user's source so that only handlers it declares get
        // wired.
        var handlerNames = GetHandlerDeclarations(userSource);

        // Writes one control and then its hosted children, depth-first. For a child it first
        // writes the add-to-parent line: SetChild with the name as key for splitters, the
        // add-child method for container project types, SetContent for group boxes, AddControl
        // otherwise; then splitter or root-and-parent attachment, then the control's own
        // initialiser lines.
        void WriteControlInitializer(DesignerControlViewModel control, DesignerControlViewModel? parentControl)
        {
            if (parentControl is not null)
            {
                if (parentControl.ControlType == nameof(SplitterDesignerViewModel))
                    sb.AppendLine($"{parentControl.Name}.SetChild({control.Name}, \"{EscapeString(control.Name ?? "")}\")");
                else if (inheritedAwareProjectControlTypes.Contains(parentControl.ControlType))
                    sb.AppendLine($"{parentControl.Name}.{DesignerComponent.AddChildMethodName}({control.Name})");
                else if (parentControl.ControlType.Equals(nameof(GroupBoxDesignerViewModel), StringComparison.OrdinalIgnoreCase))
                    sb.AppendLine($"{parentControl.Name}.SetContent({control.Name})");
                else
                    sb.AppendLine($"{parentControl.Name}.AddControl({control.Name})");
            }

            // A splitter attaches its descriptor to Me at top level, or to its parent when hosted.
            if (control.ControlType == nameof(SplitterDesignerViewModel))
                sb.AppendLine($"{control.Name}.{GeneratedSplitterTypeEmitter.AttachDescriptorMethodName}({(parentControl is null ? "Me" : parentControl.Name)})");
            else if (parentControl is not null && inheritedAwareProjectControlTypes.Contains(control.ControlType))
                sb.AppendLine($"{control.Name}.{DesignerComponent.AttachRootAndParentMethodName}(Me, {parentControl.Name})");

            DesignerControlViewModel.EmitInitialiser(sb, control);

            // A control without children gets null from GetValueOrDefault, which ?? turns into an
            // empty list, ending the recursion.
            foreach (var childControl in childrenByParent.GetValueOrDefault(control.Name) ?? [])
                WriteControlInitializer(childControl, control);
        }

        // A handler named control_event, e.g. okButton_Click, is wired only when the user source
        // declares it. Designer component controls check Attached first, with duplicates removed
        // ignoring case.
        foreach (var control in layout.Controls)
        {
            var eventNames = GetControlEvents(control, projectControls);
            if (layoutOwnerControlNames.Contains(control))
                eventNames = eventNames.Prepend("Attached").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            foreach (var eventName in eventNames)
            {
                var handlerName = $"{control.Name}_{eventName}";
                if (handlerNames.Contains(handlerName))
                    sb.AppendLine($"AddHandler {control.Name}.{eventName}, AddressOf {handlerName}");
            }
        }

        // Attach calls come after all handler wiring, so an Attached handler added above is
        // already registered when attach runs.
        foreach (var control in layoutOwnerControlNames)
            sb.AppendLine($"{control.Name}.{GeneratedDesignerComponentAttachMethodName}(Me)");

        // Timers are recognised by a base type of Timer in any case.
        var timerControls = layout.Controls
            .Where(c => c.BaseControlType.Equals("Timer", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Only windows with timers register a Close handler; containers get neither the handler
        // nor the cleanup Sub.
        if (emitWindowProperties && timerControls.Count > 0)
            sb.AppendLine($"AddHandler Me.Close, AddressOf {timerCleanupMethodName}");

        foreach (var timerControl in timerControls)
        {
            // Auto-start timers start at the end, after their handlers are wired.
            if (timerControl.StartsAutomatically)
                sb.AppendLine($"{timerControl.Name}.Start()");
        }

        // Closes whichever block was opened earlier, matching the helper or constructor choice.
        sb.AppendLine(emitInitialiserHelper ? "End Sub" : "End Constructor");

        if (emitWindowProperties && timerControls.Count > 0)
        {
            sb.AppendLine();
            // The cleanup Sub stops every timer in the layout, including ones that were not
            // started automatically.
            sb.AppendLine($"Private Sub {timerCleanupMethodName}()");
            foreach (var timerControl in timerControls)
                sb.AppendLine($"{timerControl.Name}.Stop()");
            sb.AppendLine("End Sub");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns project type names, compared ignoring case, that either have a container layout
    /// source in the index or whose own source counts as a container.
    /// </summary>
    private static HashSet<string> CollectInheritedAwareProjectControlTypes(
        TelsarenProject project, IEnumerable<SourceFile> sharedCode)
    {
        var types = ProjectControlTypeIndex.ForProject(project, sharedCode, null);
        return types.Sources.Keys
            .Where(type => types.FindContainerLayoutSource(type) is not null ||
                           IsContainerDesignerSource(types.Sources[type]))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A source of kind Container counts directly; otherwise layout text whose first non-whitespace
    /// characters are "&lt;Container" in any case counts.
    /// </summary>
    private static bool IsContainerDesignerSource(SourceFile source)
    {
        if (source.Kind == SourceKind.Container)
            return true;

        return !string.IsNullOrWhiteSpace(source.Layout) &&
               source.Layout.TrimStart().StartsWith("<Container", StringComparison.OrdinalIgnoreCase);
    }

    private static Dictionary<string, string> BuildProjectInheritanceMap(
        TelsarenProject project, IEnumerable<SourceFile> sharedCode)
    {
        return ProjectControlTypeIndex.ForProject(project, sharedCode, null).Inheritance;
    }

    /// <summary>
    /// Walks the base chain through the map: true on reaching the designer component base name;
    /// false at a built-in control type, a type missing from the map, a blank name, or a repeat
    /// (Add fails). A→B→base gives true; A→B→A stops on the repeat and gives false.
    /// </summary>
    private static bool IsDesignerComponentType(string controlType, IReadOnlyDictionary<string, string> inheritanceMap)
    {
        var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var currentType = controlType;
        while (!string.IsNullOrWhiteSpace(currentType) && required.Add(currentType))
        {
            if (currentType.Equals(DesignerComponentBaseTypeName, StringComparison.OrdinalIgnoreCase))
                return true;
            if (DesignerControlViewModel.CanonicaliseBuiltInControlType(currentType) != null)
                return false;
            if (!inheritanceMap.TryGetValue(currentType, out var baseType))
                return false;
            currentType = baseType;
        }

        return false;
    }

    private static string InjectInspectorBehaviourHelperCode(
        SourceFile source,
        string compiledSource,
        ProjectControlIndex projectControls,
        string sourceKey,
        Dictionary<string, List<NestedSourceSegment>> nestedSegments)
    {
        // Only user controls and containers with inspector behaviour settings get a helper;
        // anything else is returned unchanged.
        if (source.Kind is not (SourceKind.UserControl or SourceKind.Container) ||
            source.InspectorBehaviour.Count == 0)
        {
            return compiledSource;
        }

        var typeName = projectControls.Types.SourceKeys[source];
        // Keeps only properties this type declares itself, so inherited ones are left to their own
        // type's helper.
        var properties = projectControls.InspectorBehaviours.Resolve(typeName)
            .Where(property => property.DeclaringTypeName.Equals(typeName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (properties.Count == 0)
            return compiledSource;

        var methodName = InspectorBehaviourResolver.GetHelperMethodName(typeName);
        // A whole-word match of the helper name, in any case, means the source already has it, so
        // no second definition is added.
        if (System.Text.RegularExpressions.Regex.IsMatch(
            compiledSource,
            $@"\b{System.Text.RegularExpressions.Regex.Escape(methodName)}\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return compiledSource;
        }

        // RightToLeft finds the last line that starts with optional indentation and End Class,
        // placing the helper inside the final class; the captured indentation is reused for the
        // helper.
        var endClass = System.Text.RegularExpressions.Regex.Match(
            compiledSource,
            @"^([ \t]*)End\s+Class\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Multiline |
            System.Text.RegularExpressions.RegexOptions.RightToLeft);
        if (!endClass.Success)
            return compiledSource;

        var indent = endClass.Groups[1].Value;
        var helper = BuildInspectorBehaviourHelperMethod(methodName, properties, indent);
        // The insertion point is the start of that line, before its indentation, so the helper
        // sits just above End Class.
        var insertionOffset = endClass.Index;

        var emitted = new System.Text.StringBuilder(compiledSource.Length + helper.Length + 2);
        emitted.Append(compiledSource, 0, insertionOffset);
        emitted.Append(helper);
        emitted.Append(compiledSource, insertionOffset, compiledSource.Length - insertionOffset);

        // Registers the inserted helper as a generated segment for this source key, positioned by
        // its offset in the original text.
        AddGeneratedSegment(
            sourceKey,
            CreateGeneratedSegment(compiledSource, insertionOffset, helper, $"<generated: {source.Name} inspector behaviour>"),
            nestedSegments);

        return emitted.ToString();
    }

    /// <summary>
    /// Produces a Public Sub with one positional parameter per property, assigning each to Self;
    /// properties Colour As Integer and Label As String give __value0 As Integer, __value1 As
    /// String. Callers must pass values in the same order as the list.
    /// </summary>
    private static string BuildInspectorBehaviourHelperMethod(
        string methodName,
        IReadOnlyList<ResolvedInspectorProperty> properties,
        string indent)
    {
        var sb = new System.Text.StringBuilder();
        // The leading and trailing blank lines keep the helper apart from the code before it and
        // from End Class.
        sb.AppendLine();
        sb.Append($"{indent}Public Sub {methodName}(");
        for (var index = 0; index < properties.Count; index++)
        {
            if (index > 0)
                sb.Append(", ");
            sb.Append($"__value{index} As {properties[index].TypeName}");
        }

        sb.AppendLine(")");
        for (var index = 0; index < properties.Count; index++)
            sb.AppendLine($"{indent}  Self.{properties[index].Name} = __value{index}");
        sb.AppendLine($"{indent}End Sub");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Writes one helper call per declaring type among the control's resolved properties, each
    /// passing that type's values read from the control and formatted as literals.
    /// </summary>
    private static void EmitInspectorBehaviourInit(
        System.Text.StringBuilder sb,
        DesignerControlViewModel control,
        InspectorBehaviourResolver.ResolutionSession inspectorBehaviours)
    {
        var properties = inspectorBehaviours.Resolve(control.ControlType);
        if (properties.Count == 0)
            return;

        foreach (var group in properties.GroupBy(property => property.DeclaringTypeName, StringComparer.OrdinalIgnoreCase))
        {
            var groupedProperties = group.ToList();
            if (groupedProperties.Count == 0)
                continue;

            var methodName = InspectorBehaviourResolver.GetHelperMethodName(group.Key);
            var arguments = groupedProperties.Select(property =>
                InspectorBehaviourResolver.FormatLiteral(
                    property,
                    InspectorBehaviourResolver.GetValueForControl(control, property)));
            sb.AppendLine($"{control.Name}.{methodName}({string.Join(", ", arguments)})");
        }
    }

    // MARK: - Menu bar factory emission — per-handler-owner

    private static void EmitMenuBarOwnerFactory(
        System.Text.StringBuilder sb,
        MenuBarDocument document,
        TelsarenProject project,
        string ownerTypeName,
        string ownerName,
        MenuHandlerOwnerKind ownerKind)
    {
        // Appends CreateFor plus the owner type name, which builds the shared menu bar and wires
        // handlers of this owner kind and name. A handler is skipped when its node or method name
        // is blank, the owner source is not found, or that source lacks a Sub with the method
        // name.
        sb.AppendLine();
        sb.AppendLine($"  Shared Function CreateFor{ownerTypeName}(owner As {ownerTypeName}) As MenuBar");
        sb.AppendLine("    Var mb As MenuBar = Create()");
        var ownerSource = project.Sources.FirstOrDefault(s => s.Name.Equals(ownerName, StringComparison.OrdinalIgnoreCase));
        var counter = 0;
        foreach (var (node, handler) in document.GetNodeHandlers())
        {
            if (handler.OwnerKind != ownerKind) continue;
            if (!handler.OwnerName.Equals(ownerName, StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrWhiteSpace(node.Name)) continue;
            if (string.IsNullOrWhiteSpace(handler.MethodName)) continue;
            if (ownerSource is null || !HasSubDeclaration(ownerSource.Code, handler.MethodName)) continue;

            var valueType = node.IsMenu ? "Menu" : "MenuItem";
            var finder = node.IsMenu ? "FindMenu" : "FindItem";
            // The counter numbers target variables, e.g. handlerTarget0, only for handlers
            // actually written.
            var optionalVar = $"handlerTarget{counter++}";
            sb.AppendLine($"    Var {optionalVar} As {valueType} = mb.{finder}(\"{EscapeString(node.Name)}\")");
            // The generated code looks the node up by name at run time and adds the handler only
            // when the lookup finds it.
            sb.AppendLine($"    If {optionalVar} <> Nothing Then");
            sb.AppendLine($"      AddHandler {optionalVar}.{handler.EventName}, AddressOf owner.{handler.MethodName}");
            sb.AppendLine("    End If");
        }
        sb.AppendLine("    Return mb");
        sb.AppendLine("  End Function");
    }
}
