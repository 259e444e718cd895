// The authored nodes of a mobile tree view (namespace Telsaren.Mobile.Layout), written from the
// Studio's callers: one node a line, each leading tab one level deeper.
namespace Telsaren.Mobile.Layout;

public sealed record MobileAuthoredTreeNode(string Text, IReadOnlyList<MobileAuthoredTreeNode> Children)
{
    /// <summary>A node's title: its text before a tab, or all of it.</summary>
    public string Title => Text.Split('\t', 2)[0];

    /// <summary>A node's subtitle: its text after a tab, or empty.</summary>
    public string Subtitle => Text.Split('\t', 2) is [_, var subtitle] ? subtitle : "";
}

public static class MobileTreeText
{
    /// <summary>
    /// Reads the node lines. A line indented deeper than one level below its predecessor is taken
    /// as that predecessor's child; blank lines are skipped.
    /// </summary>
    public static IReadOnlyList<MobileAuthoredTreeNode> Parse(string? text)
    {
        var roots = new List<PendingNode>();
        var levels = new List<List<PendingNode>> { roots };
        foreach (var raw in (text ?? "").ReplaceLineEndings("\n").Split('\n'))
        {
            if (raw.Trim().Length == 0) continue;
            var depth = Math.Min(raw.TakeWhile(character => character == '\t').Count(), levels.Count - 1);
            levels.RemoveRange(depth + 1, levels.Count - depth - 1);
            var node = new PendingNode(raw[depth..].TrimEnd());
            levels[depth].Add(node);
            levels.Add(node.Children);
        }
        return Build(roots);
    }

    /// <summary>Writes nodes back in the form <see cref="Parse"/> reads.</summary>
    public static string Format(IEnumerable<MobileAuthoredTreeNode> nodes)
    {
        var lines = new List<string>();
        void Write(IEnumerable<MobileAuthoredTreeNode> level, int depth)
        {
            foreach (var node in level)
            {
                lines.Add(new string('\t', depth) + node.Text);
                Write(node.Children, depth + 1);
            }
        }
        Write(nodes, 0);
        return string.Join('\n', lines);
    }

    private static IReadOnlyList<MobileAuthoredTreeNode> Build(List<PendingNode> nodes) =>
        nodes.Select(node => new MobileAuthoredTreeNode(node.Text, Build(node.Children))).ToArray();

    private sealed record PendingNode(string Text)
    {
        public List<PendingNode> Children { get; } = [];
    }
}
