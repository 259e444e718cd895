/*
 * Handles the designer's state for one item tab: it rebuilds the control hierarchy tree from the
 * flat DesignerControls list, checks method parameter renames through a semantic rename request,
 * and snapshots and reapplies control property values for undoable designer edits. Each Capture
 * method records a control's current values together with whether each property was explicitly
 * set. The matching Apply method then writes either those captured values or the new or default
 * values. Those writes run with property tracking turned off and with layout serialization
 * suppressed, and the suppression flag is restored afterwards. The hierarchy builders share one
 * parent-name-to-children lookup and recurse through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using CommunityToolkit.Mvvm.ComponentModel;
namespace Telsaren.Studio.ViewModels;
public partial class ItemTabViewModel : ObservableObject
{
    /// <summary>
    /// When no token is given, the offset sent is -1. The result is applied only if no newer rename
    /// request has bumped _parameterRenameRequestVersion and the same member is still selected, so
    /// a late reply cannot overwrite the message for a newer edit or another member. On success the
    /// message is cleared.
    /// </summary>
    private async Task ValidateMethodParameterRenameAsync(
        MethodMemberInfo method,
        string before,
        string after,
        Token? token,
        int version)
    {
        var result = await SemanticRenameRequested(SourceFile, token?.StartOffset ?? -1, after);
        if (version == _parameterRenameRequestVersion &&
            ReferenceEquals(_currentMember, method))
            MethodParametersValidationMessage = result.Success ? "" : result.Message;
    }

    /// <summary>
    /// Returns parameters only when the statement is one of these declaration kinds and its line
    /// matches the method. Constructors are matched on the declaration's own location, and the
    /// others on their name token. Any other statement yields an empty sequence.
    /// </summary>
    private static IEnumerable<Parameter> GetDeclaredParameters(Statement statement, MethodMemberInfo method)
        => statement switch
        {
            SubDeclaration s when IsDeclarationNameLine(s.Name.Location.Line, method) =>
                s.Parameters,
            FunctionDeclaration f when IsDeclarationNameLine(f.Name.Location.Line, method) =>
                f.Parameters,
            ConstructorDeclaration c when IsDeclarationNameLine(c.Location.Line, method) =>
                c.Parameters,
            EventDeclaration e when IsDeclarationNameLine(e.Name.Location.Line, method) =>
                e.Parameters,
            EventHandlerDeclaration eh when IsDeclarationNameLine(eh.Name.Location.Line, method) =>
                eh.Parameters,
            _ => []
        };

    /// <summary>
    /// Each line gets the indent and "## ", and empty lines get a bare "##" with no trailing space.
    /// For example, "A\n\nB" with indent "  " gives "  ## A\n  ##\n  ## B\n". An empty description
    /// gives one "##" line.
    /// </summary>
    private static string FormatDescriptionComment(string description, string indent)
        => string.Concat(description.Split('\n', StringSplitOptions.None).Select(line =>
            string.IsNullOrEmpty(line) ? indent + "##\n" : indent + "## " + line + "\n"));

    private void SetDesignerHierarchyFromDesignerControls()
    {
        // The roots are rebuilt from scratch on each call, so nodes from an earlier layout never
        // linger.
        _designerHierarchyRoots.Clear();
        var controlNames = DesignerControls.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Hosted children are grouped under their parent name, case-insensitively like the name
        // set, and each group is sorted by the same key used for the roots.
        var childrenByParent = DesignerControls.Where(c => c.IsHostedChild).GroupBy(c => c.ParentControlName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderBy(c => GetDesignerHierarchySortKey(c)).ToList(), StringComparer.OrdinalIgnoreCase);
        // Roots are the non-hosted controls plus any hosted child whose parent name matches no
        // existing control. This way orphans show at the top level instead of disappearing.
        foreach (var control in DesignerControls.Where(c => !c.IsHostedChild || !controlNames.Contains(c.ParentControlName)).OrderBy(c => GetDesignerHierarchySortKey(c)))
            _designerHierarchyRoots.Add(CreateDesignerHierarchyControlNode(control, childrenByParent));
    }

    private DesignerHierarchyNodeViewModel CreateDesignerHierarchyControlNode(DesignerControlViewModel control, Dictionary<string, List<DesignerControlViewModel>> childrenByParent)
    {
        var node = new DesignerHierarchyNodeViewModel
        {
            DisplayName = control.Name, SecondaryText = GetDesignerHierarchyControlSubtitle(control), ControlType = control.BaseControlType, Control = control, NodeKind = DesignerHierarchyNodeKind.Control, ExpansionKey = "control:" + control.Name
        };
        // A control with no hosted children gets an empty list so the branches below need no null
        // check.
        if (!childrenByParent.TryGetValue(control.Name, out var children))
            children = [];

        // Panel hosts group their children under one node per panel, and plain child hosts nest
        // the children directly. Every other control type gets no child nodes, even if some
        // control names it as parent.
        if (DesignerControlViewModel.IsPanelChildHostType(control.BaseControlType))
        {
            foreach (var panel in CreateDesignerPanelNodes(control, children, childrenByParent))
                node.Children.Add(panel);
        }
        else if (DesignerControlViewModel.IsChildHostType(control.BaseControlType))
        {
            foreach (var child in children)
                node.Children.Add(CreateDesignerHierarchyControlNode(child, childrenByParent));
        }
        // A node starts expanded only when it has something to show.
        node.IsExpanded = node.Children.Count > 0;
        return node;
    }

    private IEnumerable<DesignerHierarchyNodeViewModel> CreateDesignerPanelNodes(
        DesignerControlViewModel host,
        IReadOnlyList<DesignerControlViewModel> children,
        Dictionary<string, List<DesignerControlViewModel>> childrenByParent)
    {
        // declaredPages is the highest ParentTabIndex among the children, or -1 when there are
        // none, and it is passed on for label computation. Only children whose ParentTabIndex is 0
        // through labels.Count - 1 appear. For example, with children on tabs 0 and 2 and three
        // labels, panel 1 is empty.
        int declaredPages = children.Count == 0 ? -1 : children.Max(c => c.ParentTabIndex);
        var labels = GetDesignerHierarchyPanelLabels(host, declaredPages);
        for (int index = 0; index < labels.Count; index++)
        {
            var panel = new DesignerHierarchyNodeViewModel
            {
                DisplayName = labels[index],
                NodeKind = DesignerHierarchyNodeKind.Panel,
                ExpansionKey = $"panel:{host.Name}:{index}",
                PanelHost = host,
                PanelIndex = index,
                IsExpanded = true
            };
            foreach (var child in children.Where(c => c.ParentTabIndex == index))
                panel.Children.Add(CreateDesignerHierarchyControlNode(child, childrenByParent));
            // This is a lazy iterator, so the panels and their subtrees are built while the caller
            // enumerates them.
            yield return panel;
        }
    }

    /// <summary>
    /// Non-visual entries are never repositioned. A visual entry gets the paste target only if it
    /// has no parent or its parent is not among the pasted names. This keeps pasted children inside
    /// a pasted container.
    /// </summary>
    private static bool ShouldApplyDesignerPasteTarget(
        DesignerClipboardEntry entry,
        Dictionary<string, string> nameMap)
    {
        if (entry.Control.IsNonVisual)
            return false;
        return string.IsNullOrEmpty(entry.ParentControlName) ||
            !nameMap.ContainsKey(entry.ParentControlName);
    }
    #region Designer Property Values

    private static (DesignerControlViewModel Control, T Value, bool HasExplicit) CaptureDesignerPropertyState<T>(
        DesignerControlViewModel c,
        Func<DesignerControlViewModel, T> read,
        string property)
        => (c, read(c), c.HasExplicitDesignerProperty(property));

    /// <summary>
    /// True only when the property was explicitly set and its captured value equals the given
    /// value. An inherited value that happens to match does not count.
    /// </summary>
    private static bool IsDesignerPropertyValueSet<T>(
        (DesignerControlViewModel Control, T Value, bool HasExplicit) entry,
        T value)
        => entry.HasExplicit && EqualityComparer<T>.Default.Equals(entry.Value, value);

    /// <summary>
    /// With undo, each control gets its captured value back and its explicit flag is restored as it
    /// was. Otherwise every control gets the new value and is marked explicit. The write runs
    /// without property tracking so that only the flag logic below decides explicitness. The
    /// previous suppression value is saved and restored in finally, so nested edits keep the outer
    /// state even if a write throws.
    /// </summary>
    private void ApplyDesignerPropertyState<T>(
        (DesignerControlViewModel Control, T Value, bool HasExplicit)[] before,
        string property,
        Action<DesignerControlViewModel, T> write,
        T value,
        bool undo)
    {
        using (BeginDesignerLayoutEdit())
        {
            bool wasSuppressed = _suppressDesignerLayoutSerialization;
            _suppressDesignerLayoutSerialization = true;
            try
            {
                foreach (var entry in before)
                {
                    entry.Control.RunWithoutDesignerPropertyTracking(() => write(entry.Control, undo ? entry.Value : value));
                    if (!undo || entry.HasExplicit)
                        entry.Control.MarkExplicitDesignerProperty(property);
                    else
                        entry.Control.ClearExplicitDesignerProperty(property);
                }
            }
            finally
            {
                _suppressDesignerLayoutSerialization = wasSuppressed;
            }
            // Runs after all flags are final, so listeners see the finished override state.
            NotifyDesignerOverrideStateChanged();
        }
    }
    #endregion
    #region Button Corner Radius

    /// <summary>
    /// A null radius and a set radius count as different.
    /// </summary>
    private static bool HasDifferentButtonCornerRadius(DesignerControlViewModel c, int? radius)
        => c.ButtonCornerRadius != radius;

    private void ApplyButtonCornerRadiusState(
        IReadOnlyList<(DesignerControlViewModel Control, int? Before)> before,
        int? radius,
        bool undo)
    {
        // Only the radius value is swapped back and forth, and no explicit-property flags are
        // touched here.
        using var edit = BeginDesignerLayoutEdit();
        foreach (var (control, value) in before)
            control.ButtonCornerRadius = undo ? value : radius;
    }
    #endregion
    #region Button Dialog Results

    private static (DesignerControlViewModel Control, bool Role, bool HasExplicit) CaptureButtonDialogState(
        DesignerControlViewModel c,
        string property)
        => (c, GetButtonDialogRole(c, property), c.HasExplicitDesignerProperty(property));

    /// <summary>
    /// There is no undo switch: the snapshot's roles and explicit flags are always written back as
    /// captured. Because this runs outside a BeginDesignerLayoutEdit scope, it calls
    /// SerializeLayout itself after the suppression flag is restored.
    /// </summary>
    private void ApplyButtonDialogState(
        string property,
        (DesignerControlViewModel Control, bool Role, bool HasExplicit)[] snapshot)
    {
        bool wasSuppressed = _suppressDesignerLayoutSerialization;
        _suppressDesignerLayoutSerialization = true;
        try
        {
            foreach (var entry in snapshot)
            {
                entry.Control.RunWithoutDesignerPropertyTracking(() => SetButtonDialogRole(entry.Control, property, entry.Role));
                if (entry.HasExplicit)
                    entry.Control.MarkExplicitDesignerProperty(property);
                else
                    entry.Control.ClearExplicitDesignerProperty(property);
            }
        }
        finally
        {
            _suppressDesignerLayoutSerialization = wasSuppressed;
        }

        SerializeLayout();
    }
    #endregion
    #region ChartView Font Properties

    private static (DesignerControlViewModel Control, string TitleName, double TitleSize, string LegendName, double LegendSize, HashSet<string> ExplicitProperties) CaptureChartFontState(
        DesignerControlViewModel c,
        string[] properties)
        => (c, c.ChartTitleFontName, c.ChartTitleFontSize, c.ChartLegendFontName, c.ChartLegendFontSize, properties.Where(c.HasExplicitDesignerProperty).ToHashSet(StringComparer.Ordinal));

    private void ApplyChartFontState(
        (DesignerControlViewModel Control, string TitleName, double TitleSize, string LegendName, double LegendSize, HashSet<string> ExplicitProperties)[] before,
        string[] properties,
        bool undo)
    {
        using (BeginDesignerLayoutEdit())
        {
            bool wasSuppressed = _suppressDesignerLayoutSerialization;
            _suppressDesignerLayoutSerialization = true;
            try
            {
                foreach (var entry in before)
                {
                    entry.Control.RunWithoutDesignerPropertyTracking(() =>
                    {
                        // Going forward resets to the defaults of empty names, title size 15 and
                        // legend size 11, and every listed property is then cleared. Undo restores
                        // the captured values and re-marks only the properties that were explicit
                        // before.
                        entry.Control.ChartTitleFontName = undo ? entry.TitleName : "";
                        entry.Control.ChartTitleFontSize = undo ? entry.TitleSize : 15;
                        entry.Control.ChartLegendFontName = undo ? entry.LegendName : "";
                        entry.Control.ChartLegendFontSize = undo ? entry.LegendSize : 11;
                    });
                    foreach (var property in properties)
                    {
                        if (undo && entry.ExplicitProperties.Contains(property)) entry.Control.MarkExplicitDesignerProperty(property);
                        else entry.Control.ClearExplicitDesignerProperty(property);
                    }
                }
            }
            finally
            {
                _suppressDesignerLayoutSerialization = wasSuppressed;
            }
            NotifyDesignerOverrideStateChanged();
            // The theme refresh comes after the override notification, inside the layout edit
            // scope.
            RefreshApplicationTheme();
        }
    }
    #endregion
    #region FontName Property

    private static (DesignerControlViewModel Control, double Size, string Name, bool Bold, bool Italic, HashSet<string> ExplicitProperties) CaptureControlFontState(
        DesignerControlViewModel c,
        string[] properties)
        => (c, c.FontSize, c.FontName, c.Bold, c.Italic, properties.Where(c.HasExplicitDesignerProperty).ToHashSet(StringComparer.Ordinal));

    private void ApplyControlFontState(
        (DesignerControlViewModel Control, double Size, string Name, bool Bold, bool Italic, HashSet<string> ExplicitProperties)[] before,
        string[] properties,
        bool undo)
    {
        using (BeginDesignerLayoutEdit())
        {
            bool wasSuppressed = _suppressDesignerLayoutSerialization;
            _suppressDesignerLayoutSerialization = true;
            try
            {
                foreach (var entry in before)
                {
                    entry.Control.RunWithoutDesignerPropertyTracking(() =>
                    {
                        // Going forward resets to size 13, an empty font name, and Bold and Italic
                        // off. Undo restores all four captured values.
                        entry.Control.FontSize = undo ? entry.Size : 13;
                        entry.Control.FontName = undo ? entry.Name : "";
                        entry.Control.Bold = undo && entry.Bold;
                        entry.Control.Italic = undo && entry.Italic;
                    });
                    foreach (var property in properties)
                    {
                        if (undo && entry.ExplicitProperties.Contains(property)) entry.Control.MarkExplicitDesignerProperty(property);
                        else entry.Control.ClearExplicitDesignerProperty(property);
                    }
                }
            }
            finally
            {
                _suppressDesignerLayoutSerialization = wasSuppressed;
            }
            NotifyDesignerOverrideStateChanged();
            RefreshApplicationTheme();
        }
    }
    #endregion
    #region Child Child Widgets

    /// <summary>
    /// Builds a depth-first list: the control first, then each child's subtree, ordered by tab
    /// index, then absolute top, then left. Names are tracked case-insensitively, so a control is
    /// listed once even if parent names loop. For example, A with children B (top 10) and C (top 5)
    /// on tab 0 gives A, C, B.
    /// </summary>
    private List<DesignerControlViewModel> GetDesignerControlsAndChildren(DesignerControlViewModel control)
    {
        var result = new List<DesignerControlViewModel>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void AddControl(DesignerControlViewModel control)
        {
            if (!seen.Add(control.Name)) return;
            result.Add(control);
            foreach (var child in DesignerControls.Where(c => c.ParentControlName.Equals(control.Name, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.ParentTabIndex).ThenBy(c => GetDesignerControlAbsolutePosition(c).Top).ThenBy(c => GetDesignerControlAbsolutePosition(c).Left).ToList())
                AddControl(child);
        }
        AddControl(control);
        return result;
    }
    #endregion
}
