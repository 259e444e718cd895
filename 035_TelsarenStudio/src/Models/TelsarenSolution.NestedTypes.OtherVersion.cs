/*
 * Nested helpers for TelsarenSolution: a recursive writer that emits tree-view node construction
 * statements into generated source, a record holding web page layout validation results, a
 * descriptor pairing a property name with a non-default test and a value formatter, and a
 * per-project index that finds the events a control type declares across its inheritance chain.
 * The index builds its type lookup once in the constructor and caches event lists per control
 * type.
 */
using System.Collections.Immutable;
using System.Text;

using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web.Controls;
using Telsaren.WebCanvas.Client;

namespace Telsaren.Studio.Models;

public partial class TelsarenSolution
{
    /// <summary>
    /// State goes by ref so counter increments and parent names persist across recursion;
    /// parents[depth] holds the variable of the latest node with children at that depth. Example:
    /// prefix "tv", counter 0, root "A" with child "B" emits "Var tvNode0 As TreeViewNode =
    /// ctl.AddNode("A")", then "tvNode0.AddNode("B")", then "tvNode0.IsExpanded = True".
    /// </summary>
    private static void EmitNodeHierarchyRecursive(IReadOnlyList<MobileAuthoredTreeNode> children, int depth, ref (string controlName, StringBuilder generated, string[] parents, string prefix, int counter) state) {
        foreach (var c in children) {
            var txt = $"\"{EscapeString(c.Text)}\"";
            // Top-level nodes attach to the control itself, deeper nodes to the variable recorded
            // for the enclosing level.
            string par = depth == 0 ? state.controlName : state.parents[depth - 1];
            // Leaves need no variable because nothing is added beneath them.
            if (c.Children.Count == 0) {
                state.generated.AppendLine($"{par}.AddNode({txt})");
            } else {
                var nn = $"{state.prefix}Node{state.counter++}";
                state.parents[depth] = nn;
                state.generated.AppendLine($"Var {nn} As TreeViewNode = {par}.AddNode({txt})");
                EmitNodeHierarchyRecursive(c.Children, depth + 1, ref state);
                // Expansion is emitted only after all descendants have been added.
                state.generated.AppendLine($"{nn}.IsExpanded = True");
            }
        }
    }

    private sealed record WebPageLayoutValidation(
        IReadOnlyDictionary<SourceFile, WebPageLayoutDocument> DocumentsBySource,
        IReadOnlyList<WebPageLayoutManifestEntry> Manifest,
        IReadOnlyList<CompilationError> Diagnostics);

    private readonly record struct ControlPropertyDescriptor
    {
        /// <summary>
        /// Uses the same name for the designer property and the generated property.
        /// </summary>
        public ControlPropertyDescriptor(
            string propertyName,
            Func<DesignerControlViewModel, bool> isNonDefault,
            Func<DesignerControlViewModel, string> formatValue)
            : this(propertyName, propertyName, isNonDefault, formatValue)
        {
        }

        public ControlPropertyDescriptor(
            string propertyName,
            string designerPropertyName,
            Func<DesignerControlViewModel, bool> isNonDefault,
            Func<DesignerControlViewModel, string> formatValue)
        {
            PropertyName = propertyName;
            DesignerPropertyName = designerPropertyName;
            IsNonDefault = isNonDefault;
            FormatValue = formatValue;
        }

        public string PropertyName { get; }

        public string DesignerPropertyName { get; }

        public Func<DesignerControlViewModel, bool> IsNonDefault { get; }

        public Func<DesignerControlViewModel, string> FormatValue { get; }
    }

    private sealed class ProjectControlIndex
    {
        private readonly Dictionary<string, SourceFile> _sourceMap;
        /// <summary>
        /// Case-insensitive cache filled by GetProjectEvents, so differently cased type names share
        /// one entry.
        /// </summary>
        private readonly Dictionary<string, string[]> _eventsByControlType =
            new(StringComparer.OrdinalIgnoreCase);

        public ProjectControlIndex(
            TelsarenProject project,
            IEnumerable<SourceFile> sharedCode,
            Dictionary<string, string> inheritanceMap)
        {
            Types = ProjectControlTypeIndex.ForProject(project, sharedCode, null);
            InspectorBehaviours = new InspectorBehaviourResolver.ResolutionSession(Types);
            _inheritanceMap = inheritanceMap;
            _sourceMap = Types.Sources;
        }

        public ProjectControlTypeIndex Types { get; }

        public InspectorBehaviourResolver.ResolutionSession InspectorBehaviours { get; }

        private readonly Dictionary<string, string> _inheritanceMap;

        /// <summary>
        /// Returns abstract public events declared in project source for the type and its
        /// inheritance chain, deduplicated by name without regard to case.
        /// </summary>
        public string[] GetProjectEvents(string controlType)
        {
            // Blank type names return an empty array without touching the cache.
            if (string.IsNullOrWhiteSpace(controlType))
                return Array.Empty<string>();
            if (_eventsByControlType.TryGetValue(controlType, out var cached))
                return cached;

            var parser = new SourceMemberParser();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var events = new List<string>();
            // The chain is walked in reverse, and the first declaration seen for a name fixes its
            // position in the result.
            foreach (var inheritedType in Enumerable.Reverse(ResolveProjectInheritanceChain(controlType, _inheritanceMap)))
            {
                // Types without project source are skipped.
                if (!_sourceMap.TryGetValue(inheritedType, out var source))
                    continue;
                var declaration = ParseDesignerSource(parser, source.Code);
                if (declaration is null)
                    continue;
                foreach (var member in declaration.Members.OfType<MethodMemberInfo>())
                {
                    if (member.Kind != MemberKind.Event ||
                        !member.IsAbstract ||
                        !IsPublicEventDefinition(member))
                    {
                        continue;
                    }
                    // HashSet.Add returns false for a repeated name, so each event appears once.
                    if (names.Add(member.Name))
                        events.Add(member.Name);
                }
            }

            var result = events.ToArray();
            // Empty results are cached as well, so a type is parsed only once.
            _eventsByControlType[controlType] = result;
            return result;
        }
    }
}
