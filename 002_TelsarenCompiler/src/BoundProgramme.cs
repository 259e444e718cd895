/*
 * Immutable records carry a compiled programme's methods, entry point, sources and options,
 * together with its globals, classes, enums, plugin types and a runtime metadata catalog. Classes
 * nest their fields, properties, shared data, events and interfaces. Optional parts are init-only
 * properties, so callers set them in object initializers or `with` expressions.
 */
using Telsaren.Runtime;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Telsaren.Compiler
{
    public sealed record BoundSharedData(
        string Name,
        BoundValueType Type,
        bool IsReadonly,
        string MetadataTypeName
    );

    public sealed record BoundEnum(
        string Name,
        ImmutableArray<KeyValuePair<string, long>> Members
    )
    {
        /// <summary>
        /// Defaults to false unless an initializer sets it.
        /// </summary>
        public bool IsSourceDeclaration { get; init; }
    }

    public sealed record BoundClass(
        string Name,
        string Parent,
        ImmutableArray<BoundField> Fields
    )
    {
        /// <summary>
        /// Collections default to ImmutableArray.Empty rather than default(ImmutableArray), so
        /// enumerating them on an instance that never set them does not throw.
        /// </summary>
        public ImmutableArray<string> Events { get; init; } = ImmutableArray<string>.Empty;
        public ImmutableArray<string> TypeParameters { get; init; } = ImmutableArray<string>.Empty;
        /// <summary>
        /// Stays null unless set, independent of the Parent string passed to the constructor.
        /// </summary>
        public BoundValueType? ParentType { get; init; }
        public bool IsAbstract { get; init; }
        public bool IsInterface { get; init; }
        public bool IsModule { get; init; }
        public ImmutableArray<string> Interfaces { get; init; } = ImmutableArray<string>.Empty;
        public ImmutableArray<BoundProperty> Properties { get; init; } = ImmutableArray<BoundProperty>.Empty;
        public ImmutableArray<BoundSharedData> SharedData { get; init; } = ImmutableArray<BoundSharedData>.Empty;
    }

    /// <summary>
    /// Record equality compares ImmutableArray members by underlying array reference, so two
    /// programmes with equal contents in distinct arrays are not equal.
    /// </summary>
    public sealed record BoundProgramme(
        ImmutableArray<BoundMethod> Methods,
        string EntryId,
        ImmutableArray<CheckedSource> Sources,
        CompilationOptions Options
    )
    {
        public ImmutableArray<BoundSymbol> Globals { get; init; } = ImmutableArray<BoundSymbol>.Empty;
        public ImmutableArray<BoundClass> Classes { get; init; } = ImmutableArray<BoundClass>.Empty;
        public ImmutableArray<BoundEnum> Enums { get; init; } = ImmutableArray<BoundEnum>.Empty;
        public ImmutableArray<BoundPluginType> PluginTypes { get; init; } = ImmutableArray<BoundPluginType>.Empty;
        public bool PreservesDeclarationOrder { get; init; }
        /// <summary>
        /// Defaults to RuntimeMetadataCatalog.Empty rather than null.
        /// </summary>
        public RuntimeMetadataCatalog MethodCatalog { get; init; } = RuntimeMetadataCatalog.Empty;
    }
}
