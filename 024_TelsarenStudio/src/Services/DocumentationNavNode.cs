/*
 * A node in a navigation tree with a fixed title, target and level. Its children list can be
 * changed so the tree can be built.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services;

internal sealed class DocumentationNavNode
{
    public List<DocumentationNavNode> Children { get; } = [];
    public DocumentationNavNode(string title, string target, int level) { Title = title; Target = target; Level = level; }
    public string Title { get; }
    public string Target { get; }
    public int Level { get; }
}
