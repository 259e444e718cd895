/*
 * Declares studio-wide view enums: chooser categories, debugger inspector views, item tab focus
 * targets, run output kinds, solution search content and scope, test explorer node kinds and
 * status filters, and theme preview modes.
 */
namespace Telsaren.Studio.ViewModels;

public enum ChooserCategory
{
    CommandLine,
    Desktop,
    Web,
    Mobile,
    RecentSolutions,
    Examples
}

public enum DebuggerInspectorView
{
    Variables,
    Watches,
    Watchpoints
}

public enum ItemTabFocusTarget
{
    None,
    NameField,
    CodeEditor
}

internal enum RunOutputKind
{
    Standard,
    Error,
    OperatingSystemMessage
}

public enum SolutionSearchContent
{
    Code,
    Notes,
    CodeAndNotes
}

public enum SolutionSearchScope
{
    CurrentEditor,
    CurrentClassOrModule,
    CurrentProject,
    EntireSolution
}

public enum TestExplorerNodeKind
{
    Project,
    Class,
    Method,
    Diagnostic
}

public enum TestExplorerStatusFilter
{
    All,
    Passed,
    Failed,
    Skipped,
    NotRun
}

public enum ThemePreviewMode
{
    Inspect,
    Interact
}
