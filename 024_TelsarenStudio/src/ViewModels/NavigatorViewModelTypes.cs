/*
 * Declares the navigator enums: the result of a clipboard paste, the icon kinds and the node kinds
 * of the navigator tree.
 */
namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Has the same three names as MemberPasteOutcome but in a different order, so Rejected is 1 here
/// and 2 there.
/// </summary>
internal enum NavigatorClipboardPasteOutcome
{
    NotHandled,
    Rejected,
    Pasted
}

public enum NavigatorIconKind
{
    None,
    Solution,
    Project,
    CommandLineProject,
    WorkerProject,
    WebProject,
    Shared,
    Folder,
    Cube,
    WireframeCube,
    Globe,
    List,
    Window,
    Container,
    MenuBar,
    Toolbar,
    WebPage,
    Image,
    File,
    Audio,
    PuzzlePiece,
    MobilePage
}

public enum NavigatorNodeKind
{
    SolutionRoot,
    IdeScriptsRoot,
    IdeScriptLeaf,
    SharedCodeFolder,
    ProjectFolder,
    TestsRoot,
    Folder,
    AssetRoot,
    AssetFolder,
    ImageAssetLeaf,
    ResourceRoot,
    ResourceFolder,
    ResourceFileLeaf,
    ThemesRoot,
    ThemeLeaf,
    PluginsRoot,
    PluginLeaf,
    SourceFileLeaf,
    Localisation
}
