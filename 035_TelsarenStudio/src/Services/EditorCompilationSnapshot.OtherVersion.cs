/*
 * Copies a solution into new objects so that a compilation can work on them, apart from the live
 * solution. Settings, metadata and list fields are copied. Themes and PluginState keep the same
 * references. Every project is copied with its settings. Sources and themes are copied for the
 * chosen project, and for all projects only when includeAllProjectSources is set. The chosen
 * project is found by reference, and the record pairs the copied solution with that project's
 * copy.
 */
namespace Telsaren.Studio.Services;

using System;
using System.Linq;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;

internal sealed record EditorCompilationSnapshot(TelsarenSolution Solution, TelsarenProject Project)
{
    public static EditorCompilationSnapshot Capture(
        TelsarenSolution solution, TelsarenProject project, bool includeAllProjectSources = false)
    {
        // Only these solution fields, and shared code, go into the copy. The chosen project is
        // later taken from the copied projects.
        var snapshot = new TelsarenSolution
        {
            Id = solution.Id,
            Name = solution.Name,
            ActiveProjectName = solution.ActiveProjectName,
            ApplicationProjectId = solution.ApplicationProjectId,
            PluginState = solution.PluginState
        };
        foreach (SourceFile source in solution.SharedCode)
            snapshot.SharedCode.Add(CopySource(source));

        TelsarenProject? snapshotProject = null;
        foreach (TelsarenProject sourceProject in solution.Projects)
        {
            BuildSettings build = sourceProject.BuildSettings;
            // The settings object is rebuilt. TargetRids and WorkerProjectIds are copied into new
            // lists, so later changes to the originals do not reach the snapshot.
            var projectSnapshot = new TelsarenProject
            {
                Id = sourceProject.Id,
                Name = sourceProject.Name,
                Type = sourceProject.Type,
                Metadata = sourceProject.Metadata.DeepClone(),
                BuildSettings = new BuildSettings
                {
                    AppName = build.AppName,
                    MajorVersion = build.MajorVersion,
                    MinorVersion = build.MinorVersion,
                    PatchVersion = build.PatchVersion,
                    CommandLineArgs = build.CommandLineArgs,
                    TargetRids = build.TargetRids.ToList(),
                    IncludeODBCSupport = build.IncludeODBCSupport,
                    IncludeVideoSupport = build.IncludeVideoSupport,
                    WorkerProjectIds = build.WorkerProjectIds.ToList(),
                    DefaultWindow = build.DefaultWindow,
                    DefaultWebPage = build.DefaultWebPage,
                    WebRequestHandler = build.WebRequestHandler
                }
            };
            // Matching is by reference, so an equal but separate project object does not count as
            // a match.
            if (ReferenceEquals(sourceProject, project))
                snapshotProject = projectSnapshot;
            // Projects that are not included keep their ID, type, metadata and build settings but
            // have no sources or themes.
            if (includeAllProjectSources || ReferenceEquals(sourceProject, project))
            {
                foreach (AppThemeDefinition theme in sourceProject.Themes)
                    projectSnapshot.Themes.Add(theme);
                foreach (SourceFile source in sourceProject.Sources)
                    projectSnapshot.Sources.Add(CopySource(source));
            }
            snapshot.Projects.Add(projectSnapshot);
        }

        // Throws when no project in the solution is the same object as the given project.
        return new EditorCompilationSnapshot(
            snapshot,
            snapshotProject ?? throw new ArgumentException(
                "The project must belong to the solution.", nameof(project)));
    }

    /// <summary>
    /// Builds new source objects and a new list of new inspector property objects. All other fields
    /// are assigned directly.
    /// </summary>
    private static SourceFile CopySource(SourceFile source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Namespace = source.Namespace,
        Kind = source.Kind,
        BuildScope = source.BuildScope,
        Code = source.Code,
        Layout = source.Layout,
        Folder = source.Folder,
        ParentModule = source.ParentModule,
        ParentModuleId = source.ParentModuleId,
        AvailableInDesigner = source.AvailableInDesigner,
        DesignerDefaultWidth = source.DesignerDefaultWidth,
        DesignerDefaultHeight = source.DesignerDefaultHeight,
        InspectorBehaviour = source.InspectorBehaviour.Select(property => new InspectorBehaviourProperty
        {
            Name = property.Name, Label = property.Label,
            Category = property.Category,
            DefaultValue = property.DefaultValue,
            IsVisible = property.IsVisible
        }).ToList(),
        IsDirty = source.IsDirty
    };
}
