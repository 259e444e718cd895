namespace Telsaren.Studio.Models;

/// <summary>
/// Represents the result of an add project dialog operation.
/// </summary>
/// <param name="Confirmed">Whether the dialog was confirmed.</param>
/// <param name="ProjectName">The project name.</param>
/// <param name="ProjectType">The project type.</param>
/// <param name="ApplicationProjectId">The referenced application project ID.</param>
public sealed record AddProjectDialogResult(
    bool Confirmed,
    string ProjectName,
    ProjectType ProjectType,
    string ApplicationProjectId);
