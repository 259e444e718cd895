/*
 * Freezes a SourceFile's contents, plus a folder, parent id and qualified name chosen by the
 * caller, into an immutable record, and later builds a new SourceFile from it. Capture turns notes
 * and inspector properties into new snapshot records. CreateSource turns them back into new
 * NoteInfo and InspectorBehaviourProperty objects, so the snapshot and the rebuilt source share
 * none of them.
 */
using System.Collections.Immutable;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal sealed record NavigatorSourceSnapshot(
    string Id,
    string? Name,
    SourceKind Kind,
    SourceBuildScope BuildScope,
    string? Code,
    string? Layout,
    string? Namespace,
    string? Folder,
    string? ParentId,
    string? QualifiedName,
    bool AvailableInDesigner,
    double? DesignerDefaultWidth,
    double? DesignerDefaultHeight,
    ImmutableArray<NavigatorNoteSnapshot> Notes,
    ImmutableArray<NavigatorInspectorSnapshot> InspectorBehaviour)
{
    /// <summary>
    /// Folder comes from the argument, not from source.Folder, so the caller decides where the
    /// snapshot places the source.
    /// </summary>
    internal static NavigatorSourceSnapshot Capture(
        SourceFile source, string? folder, string? parentId, string? qualifiedName) => new(
        source.Id, source.Name, source.Kind, source.BuildScope, source.Code, source.Layout,
        source.Namespace, folder, parentId, qualifiedName,
        source.AvailableInDesigner, source.DesignerDefaultWidth, source.DesignerDefaultHeight,
        [.. source.Notes.Select(note => new NavigatorNoteSnapshot(note.Name, note.Content, note.IsPreviewMode))],
        [.. source.InspectorBehaviour.Select(property => new NavigatorInspectorSnapshot(
            property.Name, property.Label, property.Category, property.DefaultValue, property.IsVisible))]);

    /// <summary>
    /// A null id yields a new hyphenated GUID, giving a distinct copy; passing the captured Id
    /// reuses the old identity. IsDirty is always set true on the result.
    /// </summary>
    internal SourceFile CreateSource(string? id = null) => new()
    {
        Id = id ?? Guid.NewGuid().ToString("D"),
        Name = Name,
        Kind = Kind,
        BuildScope = BuildScope,
        Code = Code,
        Layout = Layout,
        Namespace = Namespace,
        Folder = Folder,
        AvailableInDesigner = AvailableInDesigner,
        DesignerDefaultWidth = DesignerDefaultWidth,
        DesignerDefaultHeight = DesignerDefaultHeight,
        Notes = [.. Notes.Select(note => new NoteInfo
        {
            Name = note.Name,
            Content = note.Content,
            IsPreviewMode = note.IsPreviewMode,
        })],
        InspectorBehaviour = [.. InspectorBehaviour.Select(property => new InspectorBehaviourProperty
        {
            Name = property.Name,
            Label = property.Label,
            Category = property.Category,
            DefaultValue = property.DefaultValue,
            IsVisible = property.IsVisible,
        })],
        IsDirty = true,
    };
}
