/*
 * Turns designer documents into source text for the target language. Toolbar documents become a
 * module with a shared Create function, plus one factory per window that uses the toolbar and has
 * handlers for it. Window and container layouts become control property declarations and an
 * initialiser, which is either a constructor or a guarded Sub. Inspector behaviour helpers are
 * spliced into compiled class source, and menu bars get per-owner factories that join handlers.
 * The toolbar emitters share a static table of generated variable names and a counter, which must
 * be reset before each generated function. Any failure while generating yields an empty string
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Models;

public partial class TelsarenSolution
{
    /// <summary>
    /// Builds the whole module text for one toolbar source file, using the file's name as the
    /// module name. A window's factory is emitted only when the toolbar has handlers for that
    /// window, so a toolbar without handlers produces just the Create function.
    /// </summary>
    private static string GenerateToolbarModule(SourceFile file, TelsarenProject project)
    {
        // A file with no layout text produces no module at all, not an empty module.
        if (string.IsNullOrWhiteSpace(file.Layout))
        {
            return "";
        }

        // A failure at any point, such as a layout that cannot be deserialised, discards the
        // partial text and returns an empty string.
        try
        {
            var toolbar = Telsaren.Studio.Services.ToolbarSerializer.Deserialize(file.Layout, file.Name);
            var sb = new StringBuilder();
            sb.AppendLine($"Module {file.Name}");
            sb.AppendLine();
            sb.AppendLine("  Shared Function Create() As Toolbar");
            // Passing null for the join callback builds the plain toolbar; owner factories reuse
            // the same body with a callback that joins handlers.
            EmitToolbarBody(sb, toolbar, null);
            sb.AppendLine("    Return tb");
            sb.AppendLine("  End Function");

            // Each window that uses this toolbar gets its own factory, provided it has handlers
            // for the toolbar.
            foreach (var window in GetWindowsUsingToolbar(project, file.Name))
            {
                if (!HasToolbarOwnerHandlers(toolbar, project, window.Name))
                {
                    continue;
                }

                EmitToolbarOwnerFactory(sb, toolbar, project, window.Name);
            }

            sb.AppendLine();
            sb.AppendLine("End Module");
            return sb.ToString();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The statements that build the toolbar into <c>tb</c>: its settings and each item, the item
    /// given to <paramref name="joins"/> (with its variable and its menu's) before it is added, so
    /// an owner's factory can join the owner's handlers to the typed variables.
    /// </summary>
    private static void EmitToolbarBody(StringBuilder sb, ToolbarDocument toolbar, Action<ToolbarNode, string, string?>? joins)
    {
        // Names restart for every function. Reserving "tb" (and "owner", an owner factory's
        // parameter) keeps an item or menu of that name from shadowing them; such an item becomes
        // "tb1" instead.
        ResetGeneratedVariableNames("tb", "owner");
        sb.AppendLine("    Var tb As New Toolbar");

        // Each setting is written only when it differs from its default. A non-default enum value
        // is written as the runtime enum type name followed by the document value's member name.
        if (!toolbar.Visible)
        {
            sb.AppendLine("    tb.Visible = False");
        }
        if (toolbar.Density != ToolbarDocumentDensity.Standard)
        {
            sb.AppendLine($"    tb.Density = ToolbarDensity.{toolbar.Density}");
        }
        if (toolbar.LabelPosition != ToolbarDocumentLabelPosition.Automatic)
        {
            sb.AppendLine($"    tb.LabelPosition = ToolbarLabelPosition.{toolbar.LabelPosition}");
        }
        if (toolbar.OverflowButtonVisibility != ToolbarDocumentOverflowButtonVisibility.Automatic)
        {
            sb.AppendLine($"    tb.OverflowButtonVisibility = ToolbarOverflowButtonVisibility.{toolbar.OverflowButtonVisibility}");
        }

        // The blank line separates the settings from the first item and is skipped when there are
        // no items.
        if (toolbar.Items.Count > 0)
        {
            sb.AppendLine();
        }

        foreach (var item in toolbar.Items)
        {
            EmitToolbarItem(sb, item, "tb", "    ", joins);
        }

        // A trailing blank line is always written, so the caller's Return line stands apart from
        // the body.
        sb.AppendLine();
    }

    private static void EmitToolbarItem(StringBuilder sb, ToolbarNode item, string toolbarVar, string indent, Action<ToolbarNode, string, string?>? joins = null)
    {
        // The variable name comes from the shared allocator, so two items named Save become Save
        // and Save1, and an unnamed item becomes toolbarItem followed by the counter, e.g.
        // toolbarItem0.
        string typeName = ToolbarItemTypeName(item.Kind);
        var varName = AllocateGeneratedVariableName(item.Name, "toolbarItem");
        // Only actionable items, menu or split buttons and labels take a caption constructor, and
        // only when they have text. Other kinds are built with the parameterless form.
        bool usesCaptionConstructor = item.IsAction || item.Kind is ToolbarNodeKind.MenuButton or ToolbarNodeKind.SplitButton or ToolbarNodeKind.Label;

        // Constructor with caption for actionable items.
        if (usesCaptionConstructor && !string.IsNullOrEmpty(item.Text))
        {
            sb.AppendLine($"{indent}Var {varName} As New {typeName}(\"{EscapeString(item.Text)}\")");
        }
        else
        {
            sb.AppendLine($"{indent}Var {varName} As New {typeName}");
        }

        // The Name property keeps the designer's name even when the variable had to take a suffix,
        // so runtime lookups by name still match.
        if (!string.IsNullOrWhiteSpace(item.Name))
        {
            sb.AppendLine($"{indent}{varName}.Name = \"{EscapeString(item.Name)}\"");
        }
        if (!item.Visible)
        {
            sb.AppendLine($"{indent}{varName}.Visible = False");
        }
        if (!string.IsNullOrEmpty(item.Tag))
        {
            sb.AppendLine($"{indent}{varName}.Tag = \"{EscapeString(item.Tag)}\"");
        }

        // The following properties apply only to items that have content; separators and spaces
        // skip them.
        if (item.HasContent)
        {
            // A segmented button takes its caption through the Text property because it is not
            // built with the caption constructor.
            if (item.Kind == ToolbarNodeKind.SegmentedButton && !string.IsNullOrEmpty(item.Text))
            {
                sb.AppendLine($"{indent}{varName}.Text = \"{EscapeString(item.Text)}\"");
            }

            if (!item.Enabled)
            {
                sb.AppendLine($"{indent}{varName}.Enabled = False");
            }
            if (!string.IsNullOrEmpty(item.Tooltip))
            {
                sb.AppendLine($"{indent}{varName}.Tooltip = \"{EscapeString(item.Tooltip)}\"");
            }
            // An icon asset takes precedence over a system symbol. A symbol spelled None, in any
            // letter case, means no symbol and is not emitted.
            if (item.IsAction && !string.IsNullOrEmpty(item.IconAsset))
            {
                sb.AppendLine($"{indent}{varName}.Icon = Picture.FromAsset(\"{EscapeString(item.IconAsset)}\")");
            }
            else if (item.IsAction && !string.IsNullOrEmpty(item.Symbol) && !item.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine($"{indent}{varName}.Symbol = SystemSymbol.{item.Symbol}");
            }
            if (item.Overflow != ToolbarDocumentItemOverflow.Automatic)
            {
                sb.AppendLine($"{indent}{varName}.Overflow = ToolbarItemOverflow.{item.Overflow}");
            }
            // A priority of zero is treated as the default and left out.
            if (item.OverflowPriority != 0)
            {
                sb.AppendLine($"{indent}{varName}.OverflowPriority = {item.OverflowPriority}");
            }
        }

        if (item.Kind == ToolbarNodeKind.ToggleButton && item.Pressed)
        {
            sb.AppendLine($"{indent}{varName}.Pressed = True");
        }

        // A fixed space writes its width only when it is not 16; 16 is treated as the default.
        // Invariant culture keeps a decimal point, so 24.5 is written as 24.5 and never 24,5.
        if (item.Kind == ToolbarNodeKind.FixedSpace && Math.Abs(item.Width - 16) > double.Epsilon)
        {
            sb.AppendLine($"{indent}{varName}.Width = {item.Width.ToString(CultureInfo.InvariantCulture)}");
        }

        // Menu and split buttons always write their width, even when it is the same value a fixed
        // space would skip.
        if (item.Kind is ToolbarNodeKind.MenuButton or ToolbarNodeKind.SplitButton)
        {
            sb.AppendLine($"{indent}{varName}.Width = {item.Width.ToString(CultureInfo.InvariantCulture)}");
        }

        // The segment list and its selection settings are emitted by the shared segmented-button
        // emitter, under the item's variable name.
        if (item.Kind == ToolbarNodeKind.SegmentedButton)
        {
            Telsaren.Studio.Services.SegmentedButtonLayout.Emit(
                sb,
                varName,
                item.Segments,
                item.SelectionMode,
                item.AllowEmptySelection,
                item.EqualSegmentWidths);
        }

        // For a search field, all four settings are written every time, defaults included.
        if (item.Kind == ToolbarNodeKind.SearchField)
        {
            sb.AppendLine($"{indent}{varName}.PlaceholderText = \"{EscapeString(item.PlaceholderText)}\"");
            sb.AppendLine($"{indent}{varName}.ReadOnly = {(item.ReadOnly ? "True" : "False")}");
            sb.AppendLine($"{indent}{varName}.HasClearButton = {(item.HasClearButton ? "True" : "False")}");
            sb.AppendLine($"{indent}{varName}.MaximumCharactersAllowed = {item.MaximumCharactersAllowed}");
        }

        // The menu variable stays null for items without a menu, and it is passed in that state to
        // the join callback.
        string? menuVar = null;
        if (item.HasMenu && item.Menu != null)
        {
            // The menu name is derived from the item's variable, so an item variable Save gives a
            // menu variable SaveMenu, or SaveMenu1 if that name is taken.
            menuVar = AllocateGeneratedVariableName(varName + "Menu", "toolbarMenu");
            EmitToolbarMenu(sb, item.Menu, menuVar, indent);
            sb.AppendLine($"{indent}{varName}.Menu = {menuVar}");
        }
        // The callback runs after the item and its menu are fully configured but before the item
        // is added. This lets an owner factory add handler lines that use the typed variables
        // while they are still in scope.
        joins?.Invoke(item, varName, menuVar);

        sb.AppendLine($"{indent}{toolbarVar}.AddItem({varName})");
        sb.AppendLine();
    }

    /// <summary>
    /// Builds a menu attached to a toolbar item under the given variable name. The menu gets its
    /// caption, name, common item properties, and caption and action, and then each child node is
    /// emitted with this menu as its parent.
    /// </summary>
    private static void EmitToolbarMenu(StringBuilder sb, MenuNode menu, string varName, string indent)
    {
        sb.AppendLine($"{indent}Var {varName} As New Menu(\"{EscapeString(menu.Text)}\")");
        if (!string.IsNullOrWhiteSpace(menu.Name))
        {
            sb.AppendLine($"{indent}{varName}.Name = \"{EscapeString(menu.Name)}\"");
        }

        EmitMenuItemProperties(
            sb,
            varName,
            indent,
            menu.Tag,
            menu.Shortcut,
            menu.Role,
            menu.Symbol,
            menu.Checked,
            menu.Enabled,
            menu.Visible);
        EmitMenuCaptionAndAction(sb, menu, varName, indent);

        foreach (var child in menu.Children)
        {
            EmitMenuNode(sb, child, varName, indent);
        }
    }

    /// <summary>
    /// Clears the counter and the name set, then seeds the set with names that generated items must
    /// not use. The comparison ignores case, so an item named TB still conflicts with tb.
    /// </summary>
    private static void ResetGeneratedVariableNames(params string[] reserved)
    {
        _generatedVariableCounter = 0;
        _generatedVariableNames = new HashSet<string>(
            reserved,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a unique variable name. The preferred name is normalised first. If nothing usable
    /// remains, the fallback prefix plus the counter is used, and the counter only advances in that
    /// case. A numeric suffix starting at 1 is then added until the name is new, so Open, Open and
    /// Open become Open, Open1 and Open2.
    /// </summary>
    private static string AllocateGeneratedVariableName(string? preferredName, string fallbackPrefix)
    {
        // When no reset has run yet, the set is created empty, so names still stay unique, but no
        // names are reserved.
        _generatedVariableNames ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var baseName = TelsarenIdentifierNameRules.Normalise(preferredName ?? "", "");
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = $"{fallbackPrefix}{_generatedVariableCounter++}";
        }

        var candidate = baseName;
        int suffix = 1;
        while (!_generatedVariableNames.Add(candidate))
        {
            candidate = $"{baseName}{suffix++}";
        }

        return candidate;
    }

    /// <summary>
    /// Produces the member text for a layout owner: a property per control, then one initialiser
    /// that applies window settings, builds the controls, attaches handlers and components, and
    /// starts timers. When emitWindowProperties is false, window-only settings are skipped, and
    /// clipping and background follow the non-window defaults.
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
        try
        {
            // Parse the XML to get the controls
            LayoutSerializer.LayoutData layoutData;
            // A layout that cannot be parsed or resolved gives an empty result, so no partial
            // members are emitted.
            try
            {
                layoutData = LayoutSerializer.Deserialize(layoutXml);
                projectControls.Types.ResolveLayoutControls(layoutData);
            }
            catch
            {
                return "";
            }

            var sb = new StringBuilder();

            // Declare control properties
            foreach (var control in layoutData.Controls)
            {
                // Only Private and Protected are written as a prefix. Every other scope value
                // produces an unprefixed property declaration.
                var scopePrefix = control.Scope is "Private" or "Protected" ? control.Scope + " " : "";
                sb.AppendLine($"{scopePrefix}Property {control.Name} As {control.ControlType}");
            }

            // In helper mode, the initialiser is a private Sub guarded by a Boolean property, so
            // repeated calls run the body only once. The optional parameterless constructor simply
            // calls that Sub.
            if (emitInitialiserHelper)
            {
                sb.AppendLine($"Private Property {initialisedPropertyName} As Boolean");
                sb.AppendLine();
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
                sb.AppendLine("Constructor()");
                sb.AppendLine("Super.Constructor()");
            }

            // Set window properties
            if (emitWindowProperties && !string.IsNullOrEmpty(layoutData.Title))
            {
                sb.AppendLine($"Me.Title = \"{EscapeString(layoutData.Title)}\"");
            }
            // A position is written when it was set explicitly or is not zero, so an explicit Left
            // of 0 is still emitted.
            if (emitWindowProperties && (layoutData.HasLeft || layoutData.Left != 0))
            {
                sb.AppendLine($"Me.Left = {(int)layoutData.Left}");
            }
            if (emitWindowProperties && (layoutData.HasTop || layoutData.Top != 0))
            {
                sb.AppendLine($"Me.Top = {(int)layoutData.Top}");
            }
            // Width and height apply to both windows and non-window layouts, but only when they
            // are positive.
            if (layoutData.Width > 0)
            {
                sb.AppendLine($"Me.Width = {(int)layoutData.Width}");
            }
            if (layoutData.Height > 0)
            {
                sb.AppendLine($"Me.Height = {(int)layoutData.Height}");
            }
            if (emitWindowProperties && layoutData.MaximumWidth > 0)
            {
                sb.AppendLine($"Me.MaximumWidth = {layoutData.MaximumWidth}");
            }
            if (emitWindowProperties && layoutData.MaximumHeight > 0)
            {
                sb.AppendLine($"Me.MaximumHeight = {layoutData.MaximumHeight}");
            }
            if (emitWindowProperties && layoutData.MinimumWidth > 0)
            {
                sb.AppendLine($"Me.MinimumWidth = {layoutData.MinimumWidth}");
            }
            if (emitWindowProperties && layoutData.MinimumHeight > 0)
            {
                sb.AppendLine($"Me.MinimumHeight = {layoutData.MinimumHeight}");
            }
            // The background default depends on the owner kind: 0 for windows and a different
            // fixed constant otherwise. The colour is written only when it differs from that
            // default.
            var defaultBgInt = emitWindowProperties ? 0 : unchecked((int)0xFF000000);
            if (emitWindowProperties)
            {
                sb.AppendLine($"Me.TransparentBackground = {(layoutData.TransparentBackground ? "True" : "False")}");
            }
            bool emitBg = layoutData.BackgroundColour != defaultBgInt;
            if (emitBg)
            {
                sb.AppendLine($"Me.BackgroundColour = {FormatColourLiteral(layoutData.BackgroundColour)}");
            }
            // HasBackgroundColour is written only when it disagrees with whether a colour was
            // emitted. For example, a window with colour 0 and the flag set gets
            // Me.HasBackgroundColour = True and no colour line.
            if (emitWindowProperties && layoutData.HasBackgroundColour != emitBg)
            {
                sb.AppendLine($"Me.HasBackgroundColour = {(layoutData.HasBackgroundColour ? "True" : "False")}");
            }
            // Clipping is a non-window setting, and only its off state is written.
            if (!emitWindowProperties && !layoutData.ClipContents)
            {
                sb.AppendLine("Me.ClipContents = False");
            }
            if (emitWindowProperties && !layoutData.Resizeable)
            {
                sb.AppendLine("Me.Resizeable = False");
            }
            if (emitWindowProperties && !layoutData.HasResizeButton)
            {
                sb.AppendLine("Me.HasResizeButton = False");
            }
            if (emitWindowProperties && !layoutData.HasCloseButton)
            {
                sb.AppendLine("Me.HasCloseButton = False");
            }
            if (emitWindowProperties && !layoutData.Minimisable)
            {
                sb.AppendLine("Me.Minimisable = False");
            }
            if (emitWindowProperties && !layoutData.Maximisable)
            {
                sb.AppendLine("Me.Maximisable = False");
            }
            if (emitWindowProperties && !layoutData.FullScreen)
            {
                sb.AppendLine("Me.FullScreen = False");
            }
            if (emitWindowProperties && layoutData.StayInFront)
            {
                sb.AppendLine("Me.StayInFront = True");
            }
            if (emitWindowProperties && !layoutData.TitleBarVisible)
            {
                sb.AppendLine("Me.TitleBarVisible = False");
            }
            // Opacity is written only below 1 and is clamped, so a stored -0.2 is written as 0.
            if (emitWindowProperties && layoutData.Opacity < 1.0)
            {
                sb.AppendLine($"Me.Opacity = {FormatDouble(Math.Clamp(layoutData.Opacity, 0.0, 1.0))}");
            }

            if (emitWindowProperties && !string.IsNullOrEmpty(layoutData.MenuBar))
            {
                // The factory call is written only when the menu bar can be resolved to a
                // non-empty call for this owner.
                var menuBarFactory = BuildWindowMenuBarFactoryCall(layoutData.MenuBar, ownerName, project);
                if (!string.IsNullOrEmpty(menuBarFactory))
                {
                    sb.AppendLine($"Me.MenuBar = {menuBarFactory}");
                }
            }

            if (emitWindowProperties && !string.IsNullOrEmpty(layoutData.Toolbar))
            {
                var toolbarFactory = BuildWindowToolbarFactoryCall(layoutData.Toolbar, ownerName, project);
                if (!string.IsNullOrEmpty(toolbarFactory))
                {
                    sb.AppendLine($"Me.Toolbar = {toolbarFactory}");
                }
            }

            // Top-level controls are initialised directly. Hosted children are grouped by their
            // parent's name, ignoring case, and handed to their parent's initialiser through this
            // map.
            var controls = layoutData.Controls.Where(c => !c.IsHostedChild).ToList();
            var childrenByParent = layoutData.Controls
                .Where(c => c.IsHostedChild)
                .GroupBy(c => c.ParentControlName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            // Tab indexes and the component set are computed over every control, hosted children
            // included.
            var effectiveTabIndexes = BuildEffectiveTabIndexes(layoutData.Controls);
            var inheritedAwareProjectControlTypes = CollectInheritedAwareProjectControlTypes(project, sharedCode);
            var designerComponents = layoutData.Controls
                .Where(control => IsDesignerComponentControl(
                    control,
                    projectControls,
                    inheritedAwareProjectControlTypes))
                .ToHashSet();
            foreach (var control in controls)
            {
                EmitControlInitializer(control, childrenByParent, effectiveTabIndexes, projectControls, sb, null);
            }

            // Initialize splitter-managed containers after all host widths/heights
            // have been applied.
            EmitSplitterManagedControlInitializers(sb, layoutData.Controls);

            // Attach event handlers
            var userHandlers = GetHandlerDeclarations(userSource);
            // A handler is joined only when the user source declares a Sub named control_event.
            // Designer components also get Attached as a candidate event, and it is not repeated
            // if the control already lists it.
            foreach (var control in layoutData.Controls)
            {
                var events = GetControlEvents(control, projectControls);
                if (designerComponents.Contains(control))
                {
                    events = events
                        .Prepend("Attached")
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }
                foreach (var evt in events)
                {
                    var handlerName = $"{control.Name}_{evt}";
                    if (userHandlers.Contains(handlerName))
                    {
                        sb.AppendLine($"AddHandler {control.Name}.{evt}, AddressOf {handlerName}");
                    }
                }
            }

            // Attach designer components to their owner.
            foreach (var component in designerComponents)
            {
                sb.AppendLine($"{component.Name}.{GeneratedDesignerComponentAttachMethodName}(Me)");
            }

            // Set up Timer controls marked as "Start Automatically"
            var timers = layoutData.Controls.Where(c => c.BaseControlType.Equals("Timer", StringComparison.OrdinalIgnoreCase)).ToList();
            // The Close handler that stops timers is registered only for windows; other owners
            // start their timers but get no cleanup.
            if (emitWindowProperties && timers.Count > 0)
            {
                sb.AppendLine($"AddHandler Me.Close, AddressOf {timerCleanupMethodName}");
            }
            foreach (var timer in timers)
            {
                if (timer.StartsAutomatically)
                {
                    sb.AppendLine($"{timer.Name}.Start()");
                }
            }

            // The closing keyword must match whichever opening was emitted above: End Sub for the
            // helper and End Constructor otherwise.
            sb.AppendLine(emitInitialiserHelper ? "End Sub" : "End Constructor");
            if (emitWindowProperties && timers.Count > 0)
            {
                sb.AppendLine();
                // The cleanup Sub stops every timer, including those that were not started
                // automatically.
                sb.AppendLine($"Private Sub {timerCleanupMethodName}()");
                foreach (var timer in timers)
                {
                    sb.AppendLine($"{timer.Name}.Stop()");
                }
                sb.AppendLine("End Sub");
            }

            return sb.ToString();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Collects the project type names, ignoring case, whose source has a container layout or is
    /// itself a container designer source.
    /// </summary>
    private static HashSet<string> CollectInheritedAwareProjectControlTypes(
        TelsarenProject project,
        IEnumerable<SourceFile> sharedCode)
    {
        var index = Services.ProjectControlTypeIndex.ForProject(project, sharedCode, null);
        return index.Sources.Keys.Where(type =>
            index.FindContainerLayoutSource(type) != null ||
            IsContainerDesignerSource(index.Sources[type])).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A source counts as a container designer source when its kind is Container, or when its
    /// layout text, after leading whitespace, starts with a Container element in any letter case.
    /// </summary>
    private static bool IsContainerDesignerSource(SourceFile source)
    {
        if (source.Kind == SourceKind.Container) return true;
        return !string.IsNullOrWhiteSpace(source.Layout) &&
               source.Layout.TrimStart().StartsWith("<Container", StringComparison.OrdinalIgnoreCase);
    }

    private static Dictionary<string, string> BuildProjectInheritanceMap(
        TelsarenProject project,
        IEnumerable<SourceFile> sharedCode) =>
        Services.ProjectControlTypeIndex.ForProject(project, sharedCode, null).Inheritance;

    /// <summary>
    /// Walks up the inheritance map from the control type. It returns true on reaching the designer
    /// component base type. It returns false at the first built-in visual type, at a type with no
    /// recorded base, or on a blank name. The seen set ends cycles, so A→B→A returns false instead
    /// of looping.
    /// </summary>
    private static bool IsDesignerComponentType(
        string controlType,
        IReadOnlyDictionary<string, string> inheritanceMap)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = controlType;
        while (!string.IsNullOrWhiteSpace(current) && seen.Add(current))
        {
            if (current.Equals(DesignerComponentBaseTypeName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Once a recognised visual built-in type appears in the chain
            // there is no component lifecycle to attach.
            if (Telsaren.Studio.ViewModels.DesignerControlViewModel.CanonicaliseBuiltInControlType(current) != null)
            {
                return false;
            }

            if (!inheritanceMap.TryGetValue(current, out var baseType))
            {
                return false;
            }
            current = baseType;
        }

        return false;
    }

    private static string InjectInspectorBehaviourHelperCode(
        SourceFile source,
        string compiledSource,
        ProjectControlIndex projectControls,
        string sourceKey,
        Dictionary<string, List<NestedSourceSegment>>? nestedSegments)
    {
        // Only classes and containers that declare inspector behaviour get a helper; everything
        // else is returned unchanged.
        if (source.Kind is not (SourceKind.Class or SourceKind.Container)
            || source.InspectorBehaviour.Count == 0)
        {
            return compiledSource;
        }

        var typeName = projectControls.Types.SourceKeys[source];
        // Only properties declared by this type itself are kept. Inherited ones belong to the
        // helper that their declaring type injects into its own source.
        var properties = projectControls.InspectorBehaviours.Resolve(typeName)
            .Where(property => property.DeclaringTypeName.Equals(typeName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (properties.Count == 0)
        {
            return compiledSource;
        }

        var helperName = Services.InspectorBehaviourResolver.GetHelperMethodName(typeName);
        // If the helper's name already appears as a whole word, ignoring case, the source is
        // returned unchanged, so the helper is never inserted twice.
        if (Regex.IsMatch(compiledSource, @"\b" + Regex.Escape(helperName) + @"\b", RegexOptions.IgnoreCase))
        {
            return compiledSource;
        }

        // Insert immediately before the final class ending, preserving any text
        // that follows the class.
        var classEnd = Regex.Match(
            compiledSource,
            @"^([ \t]*)End\s+Class\b",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.RightToLeft);
        // Source with no End Class line cannot take the helper and is left as it is.
        if (!classEnd.Success)
        {
            return compiledSource;
        }

        var memberIndent = classEnd.Groups[1].Value;
        var helper = BuildInspectorBehaviourHelperMethod(helperName, properties, memberIndent);
        var insertAt = classEnd.Index;
        var result = new StringBuilder(compiledSource.Length + helper.Length + 2);
        result.Append(compiledSource, 0, insertAt);
        result.Append(helper);
        result.Append(compiledSource, insertAt, compiledSource.Length - insertAt);

        // The inserted span is recorded at its offset in the original text under a label naming
        // the source.
        AddGeneratedSegment(
            sourceKey,
            CreateGeneratedSegment(compiledSource, insertAt, helper, "<generated: " + source.Name + " inspector behaviour>"),
            nestedSegments);
        return result.ToString();
    }

    /// <summary>
    /// Builds the helper Sub, with one positional parameter per property named __value0, __value1
    /// and so on. Each parameter is assigned to the matching property, so Colour As Color and Size
    /// As Integer give parameters __value0 As Color and __value1 As Integer. Body lines are
    /// indented two spaces past the given indent.
    /// </summary>
    private static string BuildInspectorBehaviourHelperMethod(
        string methodName,
        IReadOnlyList<Services.ResolvedInspectorProperty> properties,
        string indent)
    {
        var sb = new StringBuilder();
        sb.AppendLine();
        sb.Append($"{indent}Public Sub {methodName}(");
        for (var i = 0; i < properties.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append($"__value{i} As {properties[i].TypeName}");
        }
        sb.AppendLine(")");
        for (var i = 0; i < properties.Count; i++)
        {
            sb.AppendLine($"{indent}  Self.{properties[i].Name} = __value{i}");
        }
        sb.AppendLine($"{indent}End Sub");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Writes the calls that pass a control's designer values to the inspector helpers. Resolution
    /// includes inherited properties, so one control may call several helpers.
    /// </summary>
    private static void EmitInspectorBehaviourInit(
        StringBuilder sb,
        DesignerControlViewModel control,
        Services.InspectorBehaviourResolver.ResolutionSession inspectorBehaviours)
    {
        var properties = inspectorBehaviours.Resolve(control.ControlType);
        if (properties.Count == 0) return;

        // Call each declaring type's helper once.
        foreach (var typeGroup in properties.GroupBy(property => property.DeclaringTypeName,
                     StringComparer.OrdinalIgnoreCase))
        {
            var helperProperties = typeGroup.ToList();
            if (helperProperties.Count == 0) continue;

            var methodName = Services.InspectorBehaviourResolver.GetHelperMethodName(typeGroup.Key);
            var arguments = helperProperties.Select(property =>
                Services.InspectorBehaviourResolver.FormatLiteral(
                    property,
                    Services.InspectorBehaviourResolver.GetValueForControl(control, property)));
            sb.AppendLine($"{control.Name}.{methodName}({string.Join(", ", arguments)})");
        }
    }

    /// <summary>
    /// Writes CreateFor plus the owner type name. This function builds the bar through Create and
    /// then joins the owner's handlers to items found by name.
    /// </summary>
    private static void EmitMenuBarOwnerFactory(
        StringBuilder sb,
        MenuBarDocument document,
        TelsarenProject project,
        string ownerTypeName,
        string ownerName,
        MenuHandlerOwnerKind ownerKind)
    {
        sb.AppendLine();
        sb.AppendLine($"  Shared Function CreateFor{ownerTypeName}(owner As {ownerTypeName}) As MenuBar");
        sb.AppendLine("    Var mb As MenuBar = Create()");

        var ownerSource = project.Sources.FirstOrDefault(s => s.Name.Equals(ownerName, StringComparison.OrdinalIgnoreCase));
        int counter = 0;
        foreach (var (node, binding) in document.GetNodeHandlers())
        {
            // A binding is used only when its owner kind and owner name, ignoring case, match this
            // owner.
            if (binding.OwnerKind != ownerKind || !binding.OwnerName.Equals(ownerName, StringComparison.OrdinalIgnoreCase))
                continue;
            if (string.IsNullOrWhiteSpace(node.Name) || string.IsNullOrWhiteSpace(binding.MethodName))
                continue;
            // A handler is joined only when the owner's source declares a Sub with the bound name.
            // If the owner source is not found, the factory just returns Create().
            if (ownerSource == null || !HasSubDeclaration(ownerSource.Code, binding.MethodName))
                continue;

            var typeName = node.IsMenu ? "Menu" : "MenuItem";
            var findMethod = node.IsMenu ? "FindMenu" : "FindItem";
            // The counter advances only for bindings that pass every filter, giving
            // handlerTarget0, handlerTarget1 and so on without gaps.
            var tempName = $"handlerTarget{counter++}";
            sb.AppendLine($"    Var {tempName} As {typeName} = mb.{findMethod}(\"{EscapeString(node.Name)}\")");
            // The lookup result is checked before AddHandler, so an item that cannot be found by
            // name is skipped at run time instead of failing.
            sb.AppendLine($"    If {tempName} <> Nothing Then");
            sb.AppendLine($"      AddHandler {tempName}.{binding.EventName}, AddressOf owner.{binding.MethodName}");
            sb.AppendLine("    End If");
        }

        sb.AppendLine("    Return mb");
        sb.AppendLine("  End Function");
    }
}
