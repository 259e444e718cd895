/*
 * Renames Telsaren-kind methods for display: the script entry becomes "Project startup", and a
 * handler prefix right after the last dot is removed, ignoring case. FormatReport copies a report
 * and passes the flat method list and the whole call tree through that rule. It reuses the
 * original method and node objects wherever no name changes.
 */
namespace Telsaren.Profiler;

public static class ProfileDisplayNames
{
    private const string ScriptMethodName = "<script>";
    private const string EventHandlerPrefix = "$handler_";

    public const string ProjectStartupName = "Project startup";

    public static string Format(string displayName)
    {
        if (string.Equals(displayName, ScriptMethodName, StringComparison.Ordinal))
            return ProjectStartupName;
        // Gives the index just past the last dot, or 0 when there is no dot because LastIndexOf
        // returns -1. For example, "Form.$handler_Click" gives separator 5 and the result
        // "Form.Click".
        int separator = displayName.LastIndexOf('.') + 1;
        // A name that ends exactly at the prefix is left as it is, so no empty name is produced.
        if (!displayName.AsSpan(separator).StartsWith(EventHandlerPrefix, StringComparison.OrdinalIgnoreCase)
            || displayName.Length == separator + EventHandlerPrefix.Length)
            return displayName;
        return displayName[..separator] + displayName[(separator + EventHandlerPrefix.Length)..];
    }

    /// <summary>
    /// Scalar fields are copied across, but Methods and CallTreeRoots are always rebuilt as new
    /// collections, even when no entry changes.
    /// </summary>
    public static ProfileReport FormatReport(ProfileReport report) =>
        new()
        {
            SessionId = report.SessionId,
            ProjectName = report.ProjectName,
            TargetName = report.TargetName,
            StartedAtUtc = report.StartedAtUtc,
            Completion = report.Completion,
            WallDuration = report.WallDuration,
            ActiveDuration = report.ActiveDuration,
            WasTruncated = report.WasTruncated,
            Methods = [.. report.Methods.Select(FormatMethod)],
            CallTreeRoots = [.. report.CallTreeRoots.Select(FormatCallNode)]
        };

    private static ProfileMethodResult FormatMethod(ProfileMethodResult method)
    {
        if (method.Kind != ProfileMethodKind.Telsaren)
            return method;
        string name = Format(method.DisplayName);
        return string.Equals(name, method.DisplayName, StringComparison.Ordinal)
            ? method
            : method with { DisplayName = name };
    }

    private static ProfileCallNode FormatCallNode(ProfileCallNode node)
    {
        string name = node.Kind == ProfileMethodKind.Telsaren ? Format(node.DisplayName) : node.DisplayName;
        var children = node.Children.Select(FormatCallNode).ToArray();
        // FormatCallNode returns the same instance when nothing below it changes, so a reference
        // check finds any renamed descendant and lets an unchanged subtree be reused.
        bool childChanged = children.Where((child, index) => !ReferenceEquals(child, node.Children[index])).Any();
        return string.Equals(name, node.DisplayName, StringComparison.Ordinal) && !childChanged
            ? node
            : node with { DisplayName = name, Children = children };
    }
}
