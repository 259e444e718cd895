/*
 * Holds one staged shared assembly: its owning packages, both paths, hash, simple name and, once
 * set, the loaded Assembly.
 */
using System.Reflection;

namespace Telsaren.Runtime.Loader;

internal sealed class PluginSharedAssembly
{
    private List<string> _owners = [];

    public required IReadOnlyList<string> Owners
    {
        get => _owners;
        // The init copies the given list, so OwnersAppend adds owners without touching the
        // caller's list.
        init => _owners = value.ToList();
    }

    internal void OwnersAppend(string owner) => _owners.Add(owner);

    public required string StagedPath { get; init; }
    public required string AbsolutePath { get; init; }
    public required string Sha256 { get; init; }
    public required string SimpleName { get; init; }
    public Assembly? Instance { get; set; }

    public string OwnerList => string.Join("', '", Owners);
}
