using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Where go-to-definition leads: a member of a source file, found by its navigation key, or a
/// built-in symbol that has no source to open.
/// </summary>
public sealed record DefinitionTarget(
    string? FileName,
    string? MemberName,
    MemberKind? MemberKind,
    bool IsBuiltIn,
    string? NavigationKey,
    int? SourceLine);
