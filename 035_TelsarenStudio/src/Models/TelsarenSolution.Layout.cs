using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.StdLib;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Models;

/// <summary>
/// The code the Studio generates from a desktop window's or container's layout (control
/// initialisers, tab order, event wiring, component attachment), from menu bars and toolbars (their
/// modules and the owner-specific factories that wire a window's handlers), and from a mobile
/// page's handlers; and the project compile the run and debug commands start.
/// </summary>
public partial class TelsarenSolution
{
    /// <summary>The method a generated layout calls on a designer component to attach it to its owner.</summary>
    private const string GeneratedDesignerComponentAttachMethodName = "AttachDesignerComponent";

    /// <summary>
    /// Parses and type-checks every source the project compiles (with its generated layout code)
    /// and emits its bytecode.
    /// </summary>
    public MultiFileCompiler.CompileResult CompileProject(
        TelsarenProject project,
        CompilationTarget target = CompilationTarget.Application,
        CompilationTargetOS? targetOS = null,
        CancellationToken cancellationToken = default)
    {
        var compilation = GetCompilationSourcesWithMap(project, target);
        var options = (target == CompilationTarget.Test ? CompilationOptions.TestBuild : CompilationOptions.DebugBuild) with
        {
            Target = project.Type.ToCompilationTargetKind(),
            TargetOS = targetOS ?? BuildTargetInfo.GetLocalTargetOS()
        };
        return MultiFileCompiler.Compile(
            compilation.Sources,
            cancellationToken,
            rawSources: compilation.RawSourceByFile,
            nestedSegments: compilation.NestedSegments,
            builtInApiCatalog: compilation.BuiltInApiCatalog,
            options: options,
            eventHandlerSources: compilation.EventHandlerSources,
            webLayoutDiagnostics: compilation.WebLayoutDiagnostics);
    }

    /// <summary>The source key a generated designer layout segment belongs to.</summary>
    internal static bool TryGetGeneratedDesignerLayoutOwner(string file, out string owner)
    {
        owner = "";
        if (!file.StartsWith(GeneratedDesignerLayoutSourcePrefix, StringComparison.Ordinal) || !file.EndsWith('>'))
            return false;
        owner = file[GeneratedDesignerLayoutSourcePrefix.Length..^1];
        return owner.Length > 0;
    }

    /// <summary>
    /// The language member a designer property is written as in generated code, when the two names
    /// differ (the descriptor's view-model name against its generated name); null when they match.
    /// </summary>
    public static string? GetGeneratedLanguageMemberForDesignerProperty(string designerPropertyName)
    {
        foreach (var descriptor in ControlPropertyDescriptors)
        {
            if (descriptor.DesignerPropertyName.Equals(designerPropertyName, StringComparison.Ordinal) &&
                !descriptor.PropertyName.Equals(designerPropertyName, StringComparison.Ordinal))
                return descriptor.PropertyName;
        }
        return null;
    }

    private static string FormatTextAlignmentLiteral(int alignment) => alignment switch
    {
        DesignerControlViewModel.TextAlignCentre => "TextAlignment.Centre",
        DesignerControlViewModel.TextAlignRight => "TextAlignment.Right",
        _ => "TextAlignment.Left"
    };

    /// <summary>0 Top, 1 Middle, 2 Bottom, as the inspector stores it.</summary>
    private static string FormatVerticalTextAlignmentLiteral(int alignment) => alignment switch
    {
        1 => "TextAlignment.Middle",
        2 => "TextAlignment.Bottom",
        _ => "TextAlignment.Top"
    };

    private static HashSet<string> BuildAllEventNames()
    {
        var names = new HashSet<string>(BaseControlEvents, StringComparer.OrdinalIgnoreCase) { "Attached" };
        foreach (var type in DesignerControlViewModel.BuiltInControlTypes)
        {
            if (TypeSymbol.FromBuiltInName(type) is { } symbol)
                names.UnionWith(StdLibMetadata.ApplicationCatalog.GetEvents(symbol).Select(e => e.Name));
        }
        return names;
    }

    /// <summary>
    /// The events a control can raise: those of its built-in type and its ancestors, then those its
    /// project type declares. Non-visual controls have no mouse, focus or drag events.
    /// </summary>
    private static string[] GetControlEvents(DesignerControlViewModel control, ProjectControlIndex projectControls)
    {
        var events = new List<string>();
        var builtIn = DesignerControlViewModel.CanonicaliseBuiltInControlType(control.BaseControlType) ?? control.BaseControlType;
        if (TypeSymbol.FromBuiltInName(builtIn) is { } symbol)
            events.AddRange(StdLibMetadata.ApplicationCatalog.GetEvents(symbol).Select(e => e.Name));
        if (control.IsVisual)
            events.AddRange(BaseControlEvents);
        events.AddRange(projectControls.GetProjectEvents(control.ControlType));
        return events.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static bool IsDesignerComponentControl(
        DesignerControlViewModel control,
        ProjectControlIndex projectControls,
        IReadOnlySet<string> inheritedAwareProjectControlTypes) =>
        !inheritedAwareProjectControlTypes.Contains(control.ControlType) &&
        IsDesignerComponentType(control.ControlType, projectControls.Types.Inheritance);

    /// <summary>
    /// The tab order each control takes among its siblings (same parent): its stored tab index,
    /// ties kept in layout order, renumbered from 0. Non-visual controls take no place.
    /// </summary>
    private static Dictionary<DesignerControlViewModel, int> BuildEffectiveTabIndexes(
        IEnumerable<DesignerControlViewModel> controls)
    {
        var result = new Dictionary<DesignerControlViewModel, int>();
        foreach (var siblings in controls.Where(c => c.IsVisual)
                     .GroupBy(c => c.ParentControlName ?? "", StringComparer.OrdinalIgnoreCase))
        {
            var index = 0;
            foreach (var control in siblings.OrderBy(c => c.TabIndex))
                result[control] = index++;
        }
        return result;
    }

    /// <summary>
    /// Creates one control, sets every property that differs from its runtime default, places it
    /// on its parent (or the owner), then does the same for the controls hosted in it.
    /// </summary>
    private static void EmitControlInitializer(
        DesignerControlViewModel control,
        IReadOnlyDictionary<string, List<DesignerControlViewModel>> childrenByParent,
        IReadOnlyDictionary<DesignerControlViewModel, int> effectiveTabIndexes,
        ProjectControlIndex projectControls,
        StringBuilder sb,
        DesignerControlViewModel? parent)
    {
        sb.AppendLine($"{control.Name} = New {control.ControlType}()");

        // A project control sets its own defaults: only its placement (and, for a container, the
        // properties it inherits awareness of) is written over them.
        var isProjectControl = DesignerControlViewModel.CanonicaliseBuiltInControlType(control.ControlType) == null;
        var isProjectContainer = isProjectControl && projectControls.Types.FindContainerLayoutSource(control.ControlType) != null;
        foreach (var descriptor in ControlPropertyDescriptors)
        {
            if (control.IsNonVisual && NonVisualSkipProperties.Contains(descriptor.PropertyName))
                continue;
            if (isProjectControl &&
                !ProjectControlPlacementPropertyNames.Contains(descriptor.DesignerPropertyName) &&
                !(isProjectContainer && InheritedAwareDesignerPropertyNames.Contains(descriptor.DesignerPropertyName)))
                continue;
            if (descriptor.IsNonDefault(control))
                sb.AppendLine($"{control.Name}.{descriptor.PropertyName} = {descriptor.FormatValue(control)}");
        }

        if (effectiveTabIndexes.TryGetValue(control, out var tabIndex))
            sb.AppendLine($"{control.Name}.TabIndex = {tabIndex}");

        EmitInspectorBehaviourInit(sb, control, projectControls.InspectorBehaviours);

        // The segments and tab captions the designer draws are made by the window's code.
        if (!isProjectControl && IsType(control, "SegmentedButton"))
            SegmentedButtonLayout.Emit(sb, control.Name, control.Segments, control.SelectionMode, control.AllowEmptySelection, control.EqualSegmentWidths);
        if (!isProjectControl && IsType(control, "TabPanel") && !string.IsNullOrEmpty(control.InitialTabs))
        {
            var captions = control.InitialTabs.Split('\n');
            for (var i = 0; i < captions.Length; i++)
                sb.AppendLine($"{control.Name}.SetTabCaption({i}, \"{EscapeString(captions[i].TrimEnd('\r'))}\")");
        }

        if (!control.IsNonVisual)
        {
            if (parent is null)
                sb.AppendLine($"Me.AddControl({control.Name})");
            else if (IsSplitterControl(parent))
                sb.AppendLine($"{parent.Name}.SetChild({control.Name}, \"{EscapeString(control.Name)}\")");
            else if (IsGroupBoxControl(parent))
                sb.AppendLine($"{parent.Name}.SetContent({control.Name})");
            else if (IsTabPanelControl(parent))
                sb.AppendLine($"{parent.Name}.AddControl({control.Name}, {control.ParentTabIndex})");
            else
                sb.AppendLine($"{parent.Name}.AddControl({control.Name})");
        }

        if (childrenByParent.TryGetValue(control.Name, out var children))
        {
            foreach (var child in children)
                EmitControlInitializer(child, childrenByParent, effectiveTabIndexes, projectControls, sb, control);
        }
    }

    /// <summary>
    /// Splitters lay out the panes they manage once every host has its final size, so they are
    /// refreshed after all controls are placed.
    /// </summary>
    private static void EmitSplitterManagedControlInitializers(
        StringBuilder sb,
        IEnumerable<DesignerControlViewModel> controls)
    {
        foreach (var splitter in controls.Where(IsSplitterControl))
            sb.AppendLine($"{splitter.Name}.Refresh()");
    }

    private static SourceFile? FindProjectSource(TelsarenProject project, string name, SourceKind kind) =>
        project.Sources.FirstOrDefault(s => s.Kind == kind && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The expression a window sets its menu bar to: the owner factory when the menu bar has
    /// handlers bound to this window, else the plain factory; null when no such menu bar exists.
    /// </summary>
    private static string? BuildWindowMenuBarFactoryCall(string menuBarName, string ownerName, TelsarenProject project)
    {
        if (FindProjectSource(project, menuBarName, SourceKind.MenuBar) is not { } source)
            return null;
        var document = MenuBarSerializer.Deserialize(source.Layout, source.Name);
        return HasMenuBarOwnerHandlers(document, project, ownerName)
            ? $"{source.Name}.CreateFor{ownerName}(Me)"
            : $"{source.Name}.Create()";
    }

    private static string? BuildWindowToolbarFactoryCall(string toolbarName, string ownerName, TelsarenProject project)
    {
        if (FindProjectSource(project, toolbarName, SourceKind.Toolbar) is not { } source ||
            string.IsNullOrWhiteSpace(source.Layout))
            return null;
        var document = ToolbarSerializer.Deserialize(source.Layout, source.Name);
        return HasToolbarOwnerHandlers(document, project, ownerName)
            ? $"{source.Name}.CreateFor{ownerName}(Me)"
            : $"{source.Name}.Create()";
    }

    private static IEnumerable<SourceFile> GetWindowsUsing(
        TelsarenProject project, Func<LayoutSerializer.LayoutData, string?> selector, string name)
    {
        foreach (var window in project.Sources.Where(s => s.Kind == SourceKind.Window && !string.IsNullOrWhiteSpace(s.Layout)))
        {
            LayoutSerializer.LayoutData layout;
            try
            {
                layout = LayoutSerializer.Deserialize(window.Layout);
            }
            catch
            {
                continue;
            }
            if (string.Equals(selector(layout), name, StringComparison.OrdinalIgnoreCase))
                yield return window;
        }
    }

    private static IEnumerable<SourceFile> GetWindowsUsingToolbar(TelsarenProject project, string toolbarName) =>
        GetWindowsUsing(project, layout => layout.Toolbar, toolbarName);

    private static IEnumerable<SourceFile> GetWindowsUsingMenuBar(TelsarenProject project, string menuBarName) =>
        GetWindowsUsing(project, layout => layout.MenuBar, menuBarName);

    private static SourceFile? FindOwnerSource(TelsarenProject project, string ownerName) =>
        project.Sources.FirstOrDefault(s => s.Name.Equals(ownerName, StringComparison.OrdinalIgnoreCase));

    /// <summary>A handler binding is wired only when its item is named and the owner declares the method.</summary>
    private static IEnumerable<(MenuNode Node, MenuHandlerBinding Binding)> GetMenuBarOwnerHandlers(
        MenuBarDocument document, TelsarenProject project, string ownerName)
    {
        var ownerSource = FindOwnerSource(project, ownerName);
        if (ownerSource is null) yield break;
        foreach (var (node, binding) in document.GetNodeHandlers())
        {
            if (binding.OwnerKind == MenuHandlerOwnerKind.Window &&
                binding.OwnerName.Equals(ownerName, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(node.Name) &&
                !string.IsNullOrWhiteSpace(binding.MethodName) &&
                HasSubDeclaration(ownerSource.Code, binding.MethodName))
                yield return (node, binding);
        }
    }

    private static bool HasMenuBarOwnerHandlers(MenuBarDocument document, TelsarenProject project, string ownerName) =>
        GetMenuBarOwnerHandlers(document, project, ownerName).Any();

    private static bool HasToolbarOwnerHandlers(ToolbarDocument document, TelsarenProject project, string ownerName)
    {
        var ownerSource = FindOwnerSource(project, ownerName);
        if (ownerSource is null) return false;
        bool Bound(string owner, string method) =>
            owner.Equals(ownerName, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(method) &&
            HasSubDeclaration(ownerSource.Code, method);
        return document.Handlers.Any(h => Bound(h.OwnerName, h.MethodName)) ||
               document.GetItemHandlers().Any(h => !string.IsNullOrWhiteSpace(h.Item.Name) && Bound(h.Handler.OwnerName, h.Handler.MethodName)) ||
               document.GetMenuHandlers().Any(h => !string.IsNullOrWhiteSpace(h.Item.Name) && !string.IsNullOrWhiteSpace(h.Node.Name) &&
                                                   h.Handler.OwnerKind == MenuHandlerOwnerKind.Window && Bound(h.Handler.OwnerName, h.Handler.MethodName));
    }

    /// <summary>
    /// CreateFor{Window}(owner): builds the toolbar as Create() does and joins the window's
    /// handlers to the toolbar, to its named items and to the named items of their menus, each
    /// through its own typed variable (FindItem would give a ToolbarItem, which declares none of
    /// its kinds' events).
    /// </summary>
    private static void EmitToolbarOwnerFactory(StringBuilder sb, ToolbarDocument document, TelsarenProject project, string ownerName)
    {
        var ownerSource = FindOwnerSource(project, ownerName);
        if (ownerSource is null) return;
        bool Bound(string owner, string method) =>
            owner.Equals(ownerName, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(method) &&
            HasSubDeclaration(ownerSource.Code, method);

        sb.AppendLine();
        sb.AppendLine($"  Shared Function CreateFor{ownerName}(owner As {ownerName}) As Toolbar");
        var itemHandlers = document.GetItemHandlers().ToList();
        var menuHandlers = document.GetMenuHandlers().ToList();
        EmitToolbarBody(sb, document, (item, varName, menuVar) =>
        {
            if (string.IsNullOrWhiteSpace(item.Name))
                return;
            foreach (var (_, handler) in itemHandlers.Where(h => ReferenceEquals(h.Item, item) && Bound(h.Handler.OwnerName, h.Handler.MethodName)))
                sb.AppendLine($"    AddHandler {varName}.{handler.EventName}, AddressOf owner.{handler.MethodName}");
            if (menuVar is null)
                return;
            foreach (var (_, node, handler, _) in menuHandlers.Where(h => ReferenceEquals(h.Item, item)))
            {
                if (string.IsNullOrWhiteSpace(node.Name) || handler.OwnerKind != MenuHandlerOwnerKind.Window ||
                    !Bound(handler.OwnerName, handler.MethodName))
                    continue;
                if (ReferenceEquals(node, item.Menu))
                {
                    sb.AppendLine($"    AddHandler {menuVar}.{handler.EventName}, AddressOf owner.{handler.MethodName}");
                    continue;
                }
                var target = AllocateGeneratedVariableName(null, "handlerTarget");
                sb.AppendLine($"    Var {target} As MenuItem = {menuVar}.FindItem(\"{EscapeString(node.Name)}\")");
                sb.AppendLine($"    If {target} <> Nothing Then");
                sb.AppendLine($"      AddHandler {target}.{handler.EventName}, AddressOf owner.{handler.MethodName}");
                sb.AppendLine("    End If");
            }
        });
        foreach (var handler in document.Handlers.Where(h => Bound(h.OwnerName, h.MethodName)))
            sb.AppendLine($"    AddHandler tb.{handler.EventName}, AddressOf owner.{handler.MethodName}");
        sb.AppendLine("    Return tb");
        sb.AppendLine("  End Function");
    }

    /// <summary>
    /// The module a menu bar source compiles to: Create() builds the bar, and a CreateFor{Window}
    /// factory wires each window's handlers. A blank or unreadable layout gives no module.
    /// </summary>
    private static string GenerateMenuBarModule(SourceFile file, TelsarenProject project)
    {
        if (string.IsNullOrWhiteSpace(file.Layout))
            return "";
        var document = MenuBarSerializer.Deserialize(file.Layout, file.Name);
        ResetGeneratedVariableNames("mb");

        var sb = new StringBuilder();
        sb.AppendLine($"Module {file.Name}");
        sb.AppendLine();
        sb.AppendLine("  Shared Function Create() As MenuBar");
        sb.AppendLine("    Var mb As New MenuBar");
        foreach (var node in document.Nodes.Where(n => n.IsMenu))
            EmitMenuNode(sb, node, "mb", "    ", "AddMenu");
        sb.AppendLine("    Return mb");
        sb.AppendLine("  End Function");

        foreach (var window in GetWindowsUsingMenuBar(project, file.Name))
        {
            if (HasMenuBarOwnerHandlers(document, project, window.Name))
                EmitMenuBarOwnerFactory(sb, document, project, window.Name, window.Name, MenuHandlerOwnerKind.Window);
        }

        sb.AppendLine();
        sb.AppendLine("End Module");
        return sb.ToString();
    }

    /// <summary>Creates a menu, item or separator, sets it up, adds its children, then adds it to its parent.</summary>
    private static void EmitMenuNode(StringBuilder sb, MenuNode node, string parentVar, string indent, string addMethod = "AddItem")
    {
        if (node.IsSeparator)
        {
            var separatorVar = AllocateGeneratedVariableName(node.Name, "menuSeparator");
            sb.AppendLine($"{indent}Var {separatorVar} As New MenuSeparator");
            if (!string.IsNullOrWhiteSpace(node.Name))
                sb.AppendLine($"{indent}{separatorVar}.Name = \"{EscapeString(node.Name)}\"");
            if (!node.Visible)
                sb.AppendLine($"{indent}{separatorVar}.Visible = False");
            sb.AppendLine($"{indent}{parentVar}.{addMethod}({separatorVar})");
            return;
        }

        var typeName = node.IsMenu ? "Menu" : "MenuItem";
        var varName = AllocateGeneratedVariableName(node.Name, node.IsMenu ? "menu" : "menuItem");
        sb.AppendLine($"{indent}Var {varName} As New {typeName}(\"{EscapeString(node.Text)}\")");
        if (!string.IsNullOrWhiteSpace(node.Name))
            sb.AppendLine($"{indent}{varName}.Name = \"{EscapeString(node.Name)}\"");
        EmitMenuItemProperties(sb, varName, indent, node.Tag, node.Shortcut, node.Role, node.Symbol,
            node.Checked, node.Enabled, node.Visible);
        EmitMenuCaptionAndAction(sb, node, varName, indent);
        foreach (var child in node.Children)
            EmitMenuNode(sb, child, varName, indent);
        sb.AppendLine($"{indent}{parentVar}.{addMethod}({varName})");
    }

    /// <summary>The properties menus and items share; each is written only when it differs from the default.</summary>
    private static void EmitMenuItemProperties(
        StringBuilder sb,
        string varName,
        string indent,
        string tag,
        string shortcut,
        string role,
        string symbol,
        bool isChecked,
        bool enabled,
        bool visible)
    {
        if (!string.IsNullOrEmpty(tag))
            sb.AppendLine($"{indent}{varName}.Tag = \"{EscapeString(tag)}\"");
        if (!string.IsNullOrEmpty(shortcut))
            sb.AppendLine($"{indent}{varName}.Shortcut = \"{EscapeString(shortcut)}\"");
        if (!string.IsNullOrWhiteSpace(role) && !role.Equals("None", StringComparison.OrdinalIgnoreCase))
            sb.AppendLine($"{indent}{varName}.Role = MenuItemRole.{role}");
        if (!string.IsNullOrWhiteSpace(symbol) && !symbol.Equals("None", StringComparison.OrdinalIgnoreCase))
            sb.AppendLine($"{indent}{varName}.Symbol = SystemSymbol.{symbol}");
        if (isChecked)
            sb.AppendLine($"{indent}{varName}.Checked = True");
        if (!enabled)
            sb.AppendLine($"{indent}{varName}.Enabled = False");
        if (!visible)
            sb.AppendLine($"{indent}{varName}.Visible = False");
    }

    /// <summary>The localised caption key and the standard action of a menu or item (the caption itself is the constructor's).</summary>
    private static void EmitMenuCaptionAndAction(StringBuilder sb, MenuNode node, string varName, string indent)
    {
        if (!string.IsNullOrWhiteSpace(node.LocalisationKey))
            sb.AppendLine($"{indent}{varName}.LocalisationKey = \"{EscapeString(node.LocalisationKey)}\"");
        if (!string.IsNullOrWhiteSpace(node.Action) && !node.Action.Equals("None", StringComparison.OrdinalIgnoreCase))
            sb.AppendLine($"{indent}{varName}.Action = MenuItemAction.{node.Action}");
    }

    /// <summary>
    /// One handler per control event on a mobile page whose page class declares the
    /// Control_Event method, in the order of the page's controls.
    /// </summary>
    internal static IEnumerable<MobileHandlerSource> BuildMobileHandlerSources(
        IReadOnlyDictionary<SourceFile, MobileLayoutDocument> documents,
        IReadOnlyDictionary<SourceFile, string> sourceKeys)
    {
        var typesByName = MobileApiDescriptors.All
            .GroupBy(d => d.Type.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var (source, document) in documents)
        {
            var declared = GetHandlerDeclarations(source.Code);
            var key = sourceKeys.TryGetValue(source, out var k) ? k : source.Name;
            foreach (var control in document.Controls.Values)
            {
                if (string.IsNullOrWhiteSpace(control.Name)) continue;
                var events = new List<string>();
                for (TypeSymbol? type = typesByName.GetValueOrDefault(control.Type.ToString())?.Type; type != null; type = type.Parent)
                {
                    if (typesByName.TryGetValue(type.Name, out var descriptor))
                        events.AddRange(descriptor.Members.Where(m => m.Kind == MemberDescriptorKind.Event).Select(m => m.Name));
                }
                foreach (var eventName in events.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var method = $"{control.Name}_{eventName}";
                    if (declared.Contains(method))
                        yield return new MobileHandlerSource(key, control.Name, eventName, method);
                }
            }
        }
    }

    internal sealed record MobileHandlerSource(string SourceKey, string EventSourceName, string EventName, string MethodName);
}
