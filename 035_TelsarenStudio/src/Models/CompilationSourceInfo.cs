namespace Telsaren.Studio.Models;

/// <summary>
/// Metadata about the origin of a synthetic compiler-source file produced by a
/// host provider during the build. Captured per generated filename so that the
/// IDE UI can route runtime events (e.g. <c>compiler.error.add</c>) to the
/// correct project file even though the compiler only sees a single merged
/// namespace.
/// </summary>
public sealed record CompilationSourceInfo(
    string SourceId,
    string SourceKey,
    SourceBuildScope BuildScope,
    string ProjectId,
    string ProjectName,
    string DisplayPath,
    string? PackagePath,
    bool IsShared);
