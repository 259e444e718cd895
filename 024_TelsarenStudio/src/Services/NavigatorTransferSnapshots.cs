namespace Telsaren.Studio.Services;

/// <summary>Immutable user-visible fields needed to undo/redo a quick note.</summary>
internal sealed record NavigatorNoteSnapshot(string Name, string Content, bool IsPreviewMode);

/// <summary>Immutable Inspector fields needed to undo/redo a variable edit.</summary>
internal sealed record NavigatorInspectorSnapshot(string Name, string Label, string Category,
    string DefaultValue, bool IsVisible);
