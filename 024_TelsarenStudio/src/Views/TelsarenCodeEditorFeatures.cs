namespace Telsaren.Studio.Editor;

/// <summary>
/// The optional code-editor features an editor host turns on through its adapter.
/// </summary>
internal readonly record struct TelsarenCodeEditorFeatures(
    bool UserCodeViews = false,
    bool SupportsGoToDefinition = false,
    bool EnableInlayHints = false,
    bool EnableSnippets = false);
