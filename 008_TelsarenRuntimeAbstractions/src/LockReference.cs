namespace Telsaren.Runtime.Abstractions;

/// <summary>UI developer lock reference-kind discriminator values.</summary>
public static class LockReferenceScopes
{
    /// <summary>A project-scoped package lock entry.</summary>
    public const string Project = "project";

    /// <summary>A user-level shared package lock entry.</summary>
    public const string Shared = "shared";

    /// <summary>Returns whether the value is one of the known reference kinds.</summary>
    /// <param name="value">Discriminator value.</param>
    /// <returns><see langword="true"/> when the value is known.</returns>
    public static bool IsKnown(string? value) => value is Project or Shared;
}

/// <summary>UI developer lock package storage-kind discriminator values.</summary>
public static class LockPackageStorage
{
    /// <summary>A package stored inside consuming Bundles or test projects.</summary>
    public const string Embedded = "embedded";

    /// <summary>A package stored in a user-level reusable library.</summary>
    public const string Library = "library";

    /// <summary>Returns whether the value is one of the known storage kinds.</summary>
    /// <param name="value">Discriminator value.</param>
    /// <returns><see langword="true"/> when the value is known.</returns>
    public static bool IsKnown(string? value) => value is Embedded or Library;
}

/// <summary>
/// A project reference to one local UI developer shared package library.
/// </summary>
public sealed record LockReference
{
    /// <summary>Scoped path-safe project identifier.</summary>
    public required string ProjectId { get; init; }

    /// <summary>Reference, storage, installation, or signing scope.</summary>
    public required string Scope { get; init; }
}
