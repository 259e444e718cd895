/*
 * Names the five permissions an external agent can be granted and checks whether a string is one
 * of them.
 */
using System.Collections.Immutable;

namespace Telsaren.Studio.Automation.ExternalAgents;

public static class ExternalAgentPermissions
{
    public const string ReadWorkspace = "ReadWorkspace";
    public const string EditDocuments = "EditDocuments";
    public const string ChangeStructure = "ChangeStructure";
    public const string ControlEditor = "ControlEditor";
    public const string SaveSolution = "SaveSolution";

    public static ImmutableArray<string> All { get; } = ImmutableArray.Create(
        ReadWorkspace,
        EditDocuments,
        ChangeStructure,
        ControlEditor,
        SaveSolution);

    public static bool IsKnown(string permission)
    {
        // Uses an ordinal comparison, so the check is case-sensitive: "readworkspace" is not
        // known.
        return All.Contains(permission, StringComparer.Ordinal);
    }
}
