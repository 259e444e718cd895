using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// One entry of the editor's back/forward history: a source's navigation key and, when a member
/// was open, its kind and name. Equal values are the same place.
/// </summary>
public sealed record NavigationLocation(string NavigationKey, MemberKind? MemberKind, string? MemberName);
