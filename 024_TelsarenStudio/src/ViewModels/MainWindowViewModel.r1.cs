using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>The solution's IDE scripts node, one leaf a script in the solution's order.</summary>
    private void BuildSolutionIdeScriptTree(NavigatorNodeViewModel solutionNode)
    {
        if (CurrentSolution is not { } solution)
            return;
        var root = new NavigatorNodeViewModel { Name = "IDE Scripts", NodeKind = NavigatorNodeKind.IdeScriptsRoot };
        foreach (var script in solution.IdeScripts)
            root.Children.Add(new NavigatorNodeViewModel { Name = script.Name, NodeKind = NavigatorNodeKind.IdeScriptLeaf, IdeScript = script });
        solutionNode.Children.Add(root);
    }

    /// <summary>The project node of <paramref name="project"/> below <paramref name="node"/> (depth first), or null.</summary>
    private static NavigatorNodeViewModel? FindNodeByProject(NavigatorNodeViewModel node, TelsarenProject project)
    {
        if (node.NodeKind == NavigatorNodeKind.ProjectFolder && ReferenceEquals(node.Project, project))
            return node;
        foreach (var child in node.Children)
        {
            if (FindNodeByProject(child, project) is { } found)
                return found;
        }
        return null;
    }
}
