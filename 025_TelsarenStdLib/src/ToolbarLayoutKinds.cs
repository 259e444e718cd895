namespace Telsaren.StdLib;

/// <summary>What a toolbar slot holds, as the overflow layout sees it.</summary>
public enum ToolbarLayoutItemKind
{
    Action,
    Group,
    /// <summary>A label, search field or segmented button: laid out and overflowed as a group.</summary>
    Extended = Group,
    Separator,
    Spacer,
    FlexibleSpace,
    /// <summary>A fixed space stays on the bar, as a spacer does.</summary>
    FixedSpace = Spacer
}

/// <summary>Whether an item may move into the overflow menu.</summary>
public enum ToolbarLayoutOverflowPolicy
{
    Automatic,
    Always,
    Never
}

/// <summary>When the overflow button shows: when needed, always, or never.</summary>
public enum ToolbarLayoutOverflowButtonMode
{
    Automatic,
    Always,
    Never
}

/// <summary>The script library profiles that StdLibMetadata and StdLibRegistry serve.</summary>
public enum StdLibProfile
{
    Application,
    Worker,
    Web,
    WebCanvasClient,
    Mobile,
    Automation,
    StudioScript
}
