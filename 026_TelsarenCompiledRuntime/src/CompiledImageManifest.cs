/*
 * Records a compiled image's schema, version and identity strings, entry id and components;
 * library requirements and instrumentation are optional and default when not set.
 */
using System.Collections.Immutable;

namespace Telsaren.CompiledRuntime;

public sealed record CompiledImageManifest(
    int Schema,
    string RuntimeAbi,
    string CompilerVersion,
    string ReferenceVersion,
    string InputIdentity,
    string AssemblyName,
    string EntryId,
    ImmutableArray<CompiledImageComponent> Components)
{
    /// <summary>
    /// Unless set in an initializer, there are no required libraries and the boolean flag is false.
    /// </summary>
    public Compiler.CompiledLibraryRequirements LibraryRequirements { get; init; } = new(ImmutableArray<string>.Empty, false);

    public CompiledInstrumentation Instrumentation { get; init; } = CompiledInstrumentation.None;
}
