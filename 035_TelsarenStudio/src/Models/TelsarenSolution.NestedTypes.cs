/*
 * Builds generated source text for tree-view nodes and holds nested helper types for
 * TelsarenSolution. It also provides a per-project control index that resolves control types and
 * collects the events each control type declares. The index builds its type index from the project
 * and shared code, then reads the designer source of each type in a control's inheritance chain.
 * It caches event lists per control type, so repeated lookups skip parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Models
{
    public partial class TelsarenSolution
    {
        /// <summary>
        /// Writes one statement per node, recursing into children. parents is a scratch list
        /// indexed by depth and must hold a slot for every depth that has a node with children.
        /// counter is shared through ref so variable names stay unique across the whole tree.
        /// Example: controlName "Tree1", prefix "tv", node "A" with leaf "B" gives "Var tvNode0 As
        /// TreeViewNode = Tree1.AddNode("A")", then "tvNode0.AddNode("B")", then
        /// "tvNode0.IsExpanded = True".
        /// </summary>
        private static void EmitTreeViewNodes(
            StringBuilder generated,
            string controlName,
            string prefix,
            IList<string> parents,
            IReadOnlyList<MobileAuthoredTreeNode> children,
            int depth,
            ref int counter)
        {
            foreach (var child in children)
            {
                var text = $"\"{EscapeString(child.Text)}\"";
                var parentName = depth == 0 ? controlName : parents[depth - 1];

                // A leaf gets no variable because nothing is ever added beneath it.
                if (child.Children.Count == 0)
                {
                    generated.AppendLine($"{parentName}.AddNode({text})");
                    continue;
                }

                var nodeName = $"{prefix}Node{counter++}";
                // Reusing this slot is fine because a sibling at the same depth is handled only
                // after the previous subtree has been fully written.
                parents[depth] = nodeName;
                generated.AppendLine($"Var {nodeName} As TreeViewNode = {parentName}.AddNode({text})");
                EmitTreeViewNodes(generated, controlName, prefix, parents, child.Children, depth + 1, ref counter);
                // This line is written after the recursive call, so it follows every line for the
                // node's descendants.
                generated.AppendLine($"{nodeName}.IsExpanded = True");
            }
        }

        private sealed record WebPageLayoutValidation(
            IReadOnlyDictionary<SourceFile, WebPageLayoutDocument> DocumentsBySource,
            IReadOnlyList<WebPageLayoutManifestEntry> Manifest,
            IReadOnlyList<CompilationError> Diagnostics);
        /// <summary>
        /// The three-argument constructor uses propertyName as the designer property name as well.
        /// </summary>
        private readonly record struct ControlPropertyDescriptor(
            string propertyName,
            string designerPropertyName,
            Func<DesignerControlViewModel, bool> isNonDefault,
            Func<DesignerControlViewModel, string> formatValue)
        {
            public ControlPropertyDescriptor(
                string propertyName,
                Func<DesignerControlViewModel, bool> isNonDefault,
                Func<DesignerControlViewModel, string> formatValue)
                : this(propertyName, propertyName, isNonDefault, formatValue)
            {
            }

            public string PropertyName { get; } = propertyName;

            public string DesignerPropertyName { get; } = designerPropertyName;

            public Func<DesignerControlViewModel, bool> IsNonDefault { get; } = isNonDefault;

            public Func<DesignerControlViewModel, string> FormatValue { get; } = formatValue;
        }

        private sealed class ProjectControlIndex
        {
            private readonly Dictionary<string, SourceFile> _sourceMap;
            private readonly Dictionary<string, string> _inheritanceMap;
            /// <summary>
            /// Cache of event-name arrays per control type, matched without regard to case.
            /// </summary>
            private readonly Dictionary<string, string[]> _eventsByControlType = new(StringComparer.OrdinalIgnoreCase);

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

            /// <summary>
            /// A blank control type returns an empty array and is not cached. Any other result is
            /// cached, including an empty one.
            /// </summary>
            public string[] GetProjectEvents(string controlType)
            {
                if (string.IsNullOrWhiteSpace(controlType))
                    return [];

                if (_eventsByControlType.TryGetValue(controlType, out var cached))
                    return cached;

                var parser = new SourceMemberParser();
                var eventNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var ordered = new List<string>();
                var chain = ResolveProjectInheritanceChain(controlType, _inheritanceMap);

                // Names are gathered in reverse chain order. The first occurrence of a name fixes
                // its position, and later duplicates that differ only in case are dropped.
                foreach (var ancestorName in Enumerable.Reverse(chain))
                {
                    // Chain entries with no source in the project map are skipped.
                    if (!_sourceMap.TryGetValue(ancestorName, out var source))
                        continue;

                    var designerSource = ParseDesignerSource(parser, source.Code);
                    if (designerSource is null)
                        continue;

                    foreach (var member in designerSource.Members.OfType<MethodMemberInfo>())
                    {
                        // Only members that are events, abstract and public event definitions are
                        // collected.
                        if (member.Kind != MemberKind.Event || !member.IsAbstract || !IsPublicEventDefinition(member))
                            continue;

                        if (eventNames.Add(member.Name))
                            ordered.Add(member.Name);
                    }
                }

                var events = ordered.ToArray();
                _eventsByControlType[controlType] = events;
                return events;
            }
        }
    }
}
