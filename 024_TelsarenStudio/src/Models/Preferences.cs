/*
 * Holds the Studio's settings as plain settable properties whose initializers give the defaults,
 * so a fresh instance is the default configuration. Collection-valued settings start as empty
 * lists and dictionaries, while optional paths, identifiers and remembered selections stay null
 * until something is stored. The keyword casing is kept as text and read back as an enum only
 * through GetKeywordCasing.
 */
using System;
using System.Collections.Generic;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.Models;

/// <summary>
/// The Studio's own settings, read and written as one JSON file by <see cref="Telsaren.Studio.Services.PreferencesService"/>
/// (camel-case names through PreferencesJsonContext). A new instance holds the defaults.
/// </summary>
public sealed partial class Preferences
{
    /// <summary>The stored keyword casing; an unknown or missing value reads as Canonical.</summary>
    public KeywordCasing GetKeywordCasing() =>
        Enum.TryParse<KeywordCasing>(KeywordCasingMode, ignoreCase: true, out var casing) ? casing : KeywordCasing.Canonical;

    public List<RecentProject> RecentProjects { get; set; } = new();
    /// <summary>
    /// One MobileLocalTargetState per Mobile project on this machine.
    /// </summary>
    public Dictionary<string, MobileLocalTargetState> MobileTargets { get; set; } = new();
    public string? MobileHostXcodeDeveloperPath { get; set; }
    public string? MobileHostDotnetRoot { get; set; }
    public string? MobileDesignerDevicePresetId { get; set; }
    public Dictionary<string, WebPublishSettings> WebPublishing { get; set; } = new();
    public bool AutocompleteInComments { get; set; }
    public bool AutoInsertMethodCompletionParentheses { get; set; } = true;
    public bool AutomaticRefactoring { get; set; } = true;
    public bool LiveErrorChecking { get; set; } = true;
    public bool AutoFormat { get; set; } = true;
    public bool ConvertXojoComments { get; set; }
    /// <summary>
    /// Kept as text so an unknown value in the file still loads; the default comes from nameof, so
    /// it is exactly the name GetKeywordCasing parses as Canonical.
    /// </summary>
    public string KeywordCasingMode { get; set; } = nameof(KeywordCasing.Canonical);
    public string Theme { get; set; } = "System";
    public bool ShowGutterTooltips { get; set; } = true;
    public bool ShowHoverInfo { get; set; } = true;
    public bool ShowHoverDescriptions { get; set; } = true;
    public bool ShowParameterHintDescriptions { get; set; } = true;
    public bool ShowLineNumbers { get; set; } = true;
    public bool ShowInvisibleCharacters { get; set; }
    public bool HighlightCurrentLine { get; set; } = true;
    public bool HighlightMatchingParentheses { get; set; } = true;
    public bool ClickableLinks { get; set; } = true;
    public bool ShowWrapGuide { get; set; }
    public bool EnableCodeFolding { get; set; } = true;
    /// <summary>
    /// A comma-separated fallback list of font families, the first one available being used.
    /// </summary>
    public string EditorFontFamily { get; set; } = "Cascadia Code, Consolas, Menlo, monospace";
    public double EditorFontSize { get; set; } = 14;
    public string PrintHeaderTemplate { get; set; } = "";
    public string PrintFooterTemplate { get; set; } = "";
    public bool PrintShowLineNumbers { get; set; } = true;
    public bool PrintIncludeContentsPage { get; set; }
    /// <summary>
    /// The print colour and long-line modes are stored as text rather than enums.
    /// </summary>
    public string PrintColourMode { get; set; } = "Auto";
    public string PrintLongLineMode { get; set; } = "Wrap";
    public double PrintFontSize { get; set; } = 9;
    public string? PrintSetupSettings { get; set; }
    public string ConsoleFontFamily { get; set; } = "Cascadia Mono, Consolas, Menlo, monospace";
    public double ConsoleFontSize { get; set; } = 13;
    public bool ShowOperatingSystemMessages { get; set; }
    /// <summary>
    /// The column defaults to 80, while ShowWrapGuide starts false.
    /// </summary>
    public int WrapGuideColumn { get; set; } = 80;
    public bool ExpandMethodMetadata { get; set; }
    public bool BoldImplementedMemberNames { get; set; } = true;
    public bool RevealBuildInExplorer { get; set; }
    /// <summary>
    /// Browser choice: an identifier and an optional custom executable path, both null by default.
    /// </summary>
    public string? WebBrowserIdentifier { get; set; }
    public string? CustomWebBrowserPath { get; set; }
    public bool CheckForUpdatesAutomatically { get; set; } = true;
    public bool ShowStartupSplash { get; set; } = true;
    public bool SendAnonymousUsageAnalytics { get; set; }
    public bool AllowExternalAgents { get; set; }
    public string? ExamplesCopyDirectory { get; set; }
    public string? NewSolutionDirectory { get; set; }
    /// <summary>
    /// The folders and the default solution file format stay null until set.
    /// </summary>
    public string? DefaultSolutionFileFormat { get; set; }
    public bool ShowGitIndicatorsInSolutionNavigator { get; set; } = true;
    public bool ShowGitIndicatorsInEditorGutters { get; set; } = true;
    public string? SkippedUpdateVersion { get; set; }
    public bool EnableCrashRecovery { get; set; } = true;
    public bool RestoreProjectWorkspaceOnOpen { get; set; } = true;
    public bool ShowDebuggerControlsInPanel { get; set; }
    public bool CollapseBottomPanelAfterRun { get; set; }
    public int BottomPanelIndex { get; set; }
    /// <summary>
    /// Both widths start at zero until a width is stored.
    /// </summary>
    public double ToolbarEditorInspectorWidth { get; set; }
    public double ToolbarEditorPreviewWidth { get; set; }
    public List<string> RecentSystemSymbols { get; set; } = new();
    public Dictionary<string, ProjectWorkspaceState> ProjectWorkspaceStates { get; set; } = new();
    public List<string> ConfirmedNestedGitRepositoryRoots { get; set; } = new();
    public List<string> DisabledAiRepositoryInstructionRoots { get; set; } = new();
    public Dictionary<string, string> ColourOverrides { get; set; } = new();
    /// <summary>
    /// These four light/dark pairs carry the same names as the properties of EditorThemeFile, but
    /// here every map starts empty instead of being nullable.
    /// </summary>
    public Dictionary<string, string> LightTokenColours { get; set; } = new();
    public Dictionary<string, string> DarkTokenColours { get; set; } = new();
    /// <summary>
    /// Per-token style overrides; a TokenTextStyle whose flags are all null changes nothing and
    /// reports IsEmpty.
    /// </summary>
    public Dictionary<string, TokenTextStyle> LightTokenStyles { get; set; } = new();
    public Dictionary<string, TokenTextStyle> DarkTokenStyles { get; set; } = new();
    public Dictionary<string, string> LightEditorColours { get; set; } = new();
    public Dictionary<string, string> DarkEditorColours { get; set; } = new();
    public Dictionary<string, string> LightMarkdownColours { get; set; } = new();
    public Dictionary<string, string> DarkMarkdownColours { get; set; } = new();
    /// <summary>
    /// AiSettings starts as a new instance, so it is not null in a fresh Preferences.
    /// </summary>
    public AiSettings AiSettings { get; set; } = new();
    public bool ShowDesignerControlTooltips { get; set; } = true;
    public bool SnapLinesEnabled { get; set; } = true;
    /// <summary>
    /// Two separate warning lists, both empty by default, one for warnings switched off and one for
    /// warnings switched on.
    /// </summary>
    public List<string> DisabledWarnings { get; set; } = new();
    public List<string> EnabledWarnings { get; set; } = new();
    public List<RemoteTarget> RemoteTargets { get; set; } = new();
    /// <summary>
    /// The last chosen run target, settings category and settings search text; each stays null
    /// until one is stored.
    /// </summary>
    public string? SelectedRunTarget { get; set; }
    public string? SelectedSettingsCategory { get; set; }
    public string? SettingsSearchText { get; set; }
}
