using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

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

    /// <summary>Adds an empty IDE script under the next free "New Script" name to the solution and opens it; undo removes it.</summary>
    private void AddNewSolutionIdeScript()
    {
        if (CurrentSolution is not { } solution)
            return;
        var name = "New Script";
        for (var n = 2; solution.IdeScripts.Any(other => string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)); n++)
            name = "New Script " + n;
        var script = new SolutionIdeScript { Name = name };
        void Add() => InsertSolutionIdeScript(solution, script, solution.IdeScripts.Count);
        void Remove() => RemoveSolutionIdeScript(solution, script);
        Add();
        _undoManager.Push(new ChangeSolutionIdeScriptAction(Remove, Add));
        NotifyUndoRedoAvailabilityChanged();
        OpenSolutionIdeScript(script);
    }

    /// <summary>The member whose description comment covers <paramref name="lineNumber"/>, or null.</summary>
    private static MemberInfo? FindDescriptionMember(ParsedSourceFile parsed, int lineNumber) =>
        parsed.Members.FirstOrDefault(member => member.DescriptionStartLine > 0 &&
            lineNumber >= member.DescriptionStartLine && lineNumber <= member.DescriptionEndLine);

    /// <summary>Whether <paramref name="member"/> is one of the fixed event handlers the search hides.</summary>
    private static bool IsFixedEventHandler(MemberInfo member, IReadOnlySet<string> hiddenHandlerNames) =>
        hiddenHandlerNames.Contains(member.Name);

    /// <summary>A description comment line as a search result shows it: without its "##" marker.</summary>
    private static string GetSearchResultDescriptionLine(string lineText)
    {
        var text = lineText.TrimStart();
        return (text.StartsWith("##", StringComparison.Ordinal) ? text[2..] : text).Trim();
    }
}
