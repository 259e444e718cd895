/*
 * Describes the bound model that later compiler stages consume: value types, symbols and the base
 * for typed expressions. BoundValueType is a record identified mainly by Name, with shared static
 * instances for built-in types; init-only flags and element, key and value types describe classes,
 * enums, type parameters and collections. Computed properties classify a type as primitive,
 * reference, integral or numeric and render its metadata and runtime names. BoundSymbol and
 * BoundExpression each carry a BoundValueType and a BoundSourcePoint, and an expression's default
 * ownership comes from its type's IsReference.
 */
using System.Collections.Immutable;
using System.Linq;

namespace Telsaren.Compiler;

public sealed record BoundSourcePoint(string NodeId, SourceLocation Location);
public sealed record BoundValueType(string Name)
    {
        public static readonly BoundValueType Integer = new("Integer");
        public static readonly BoundValueType Integer32 = new("Integer32");
        public static readonly BoundValueType UInteger32 = new("UInteger32");
        public static readonly BoundValueType Number = new("Number");
        public static readonly BoundValueType Currency = new("Currency");
        public static readonly BoundValueType Decimal = new("Decimal");
        public static readonly BoundValueType Duration = new("Duration");
        public static readonly BoundValueType DateTime = new("DateTime");
        public static readonly BoundValueType Colour = new("Colour");
        public static readonly BoundValueType Double = new("Double");
        public static readonly BoundValueType Boolean = new("Boolean");
        public static readonly BoundValueType String = new("String");
        public static readonly BoundValueType Nothing = new("Nothing");
        public static readonly BoundValueType Object = new("Object");
        public static readonly BoundValueType Array = new("Array");
        public static readonly BoundValueType Dictionary = new("Dictionary");
        public static readonly BoundValueType Reference = new("Ref");
        public static readonly BoundValueType Task = new("Task");
        public static readonly BoundValueType Void = new("Void");
        /// <summary>Unknown lowers to Object, as does a class value (a reference to the class itself).</summary>
        public static readonly BoundValueType Unknown = Object;
        public static readonly BoundValueType Class = Object;

        public bool IsClass { get; init; }
        public bool IsEnum { get; init; }
        public bool IsTypeParameter { get; init; }
        public ImmutableArray<BoundValueType> TypeArguments { get; init; } = [];
        public long EnumDefault { get; init; }
        /// <summary>
        /// An enum type reports a default unless a creator sets this to false; EnumDefault itself
        /// starts at zero.
        /// </summary>
        public bool HasEnumDefault { get; init; } = true;
        public BoundValueType? ElementType { get; init; }
        public BoundValueType? KeyType { get; init; }
        public BoundValueType? ValueType { get; init; }

        /// <summary>
        /// These collection checks compare Name only, so they hold whatever the flags or element
        /// types are, unlike the record equality used in IsPrimitive, which requires every member
        /// to match.
        /// </summary>
        public bool IsArray => Name == BoundValueType.Array.Name;
        public bool IsHashSet => Name == "HashSet";
        public bool IsDictionary => Name == BoundValueType.Dictionary.Name;
        public bool IsKeyValuePair => Name == "KeyValuePair";
        /// <summary>
        /// Builds the name recursively, for example a Dictionary with KeyType String and ValueType
        /// Integer gives "Dictionary(Of String, Integer)". An Array with no ElementType falls
        /// through to TypeArguments and, when those are empty, to the bare Name.
        /// </summary>
        public string MetadataName =>
            (IsArray || IsHashSet) && ElementType is not null
                ? $"{Name}(Of {ElementType.MetadataName})"
                : (IsDictionary || IsKeyValuePair) && KeyType is not null && ValueType is not null
                    ? $"{Name}(Of {KeyType.MetadataName}, {ValueType.MetadataName})"
            : TypeArguments.IsDefaultOrEmpty
                ? Name
                : $"{Name}(Of {string.Join(", ", TypeArguments.Select(t => t.MetadataName))})";
        /// <summary>
        /// Type parameters are erased to the Object name at run time, while every other type keeps
        /// its own name.
        /// </summary>
        public string RuntimeName => IsTypeParameter ? BoundValueType.Object.Name : Name;
        /// <summary>
        /// Enums count as primitive whatever their name; the other checks use record equality, so a
        /// copy with changed init members no longer matches.
        /// </summary>
        public bool IsPrimitive =>
            IsEnum || IsNumeric || this == Boolean || this == String
            || this == BoundValueType.Currency || this == BoundValueType.Decimal || this == BoundValueType.Duration || this == DateTime
            || this == Colour;
        /// <summary>
        /// Besides the listed names, anything in the native catalogue, any worker exception and any
        /// name ending in "Exception" counts as a reference type, and so gets Owned by default in
        /// BoundExpression.
        /// </summary>
        public bool IsReference =>
            IsTypeParameter || IsClass || this == BoundValueType.Object || IsArray || IsHashSet || IsDictionary
            || IsKeyValuePair
            || Name is "Iterator" or "Iterable" or "Comparable" or "TypeInfo"
                or "MethodInfo" or "ParameterInfo" or "PropertyInfo" or "FieldInfo"
                or "StackFrame"
            || this == Reference
            || this == Task
            || Name is "CriticalSection" or "CancellationToken" or "CancellationTokenSource" or "Semaphore" or "Application" or "CommandLineApplication"
                or "System"
            || CompiledNativeCatalogue.Contains(Name)
            || CompiledNativeCatalogue.IsWorkerException(Name)
            || Name.EndsWith("Exception", StringComparison.Ordinal);
        /// <summary>
        /// Both checks go to IntegralTypes by Name alone, ignoring flags and type arguments.
        /// </summary>
        public bool IsIntegral => IntegralTypes.IsIntegral(Name);
        public bool IsNumeric => IntegralTypes.IsNumber(Name);
    }

public sealed record BoundSymbol(
        string Id,
        string DisplayName,
        BoundValueType Type,
        BoundSourcePoint Source
    )
    {
        public BoundValueType ValueType => Type;
        public bool IsGlobal { get; init; }
        /// <summary>
        /// Stays null unless set at creation.
        /// </summary>
        public string? RuntimeGlobalName { get; init; } = null;
        public bool IsByRef { get; init; }
        public bool IsReadonly { get; init; }
    }

/// <summary>
/// Ownership is stated explicitly through the primary constructor, or derived from the type through
/// the protected one.
/// </summary>
public abstract record BoundExpression(
        BoundValueType Type,
        BoundSourcePoint Source,
        BoundOwnership Ownership
    )
    {
        /// <summary>A node that states no ownership owns a reference result and holds any other as a plain value.</summary>
        protected BoundExpression(BoundValueType type, BoundSourcePoint source)
            : this(type, source, type.IsReference ? BoundOwnership.Owned : BoundOwnership.Value)
        {
        }

        public BoundValueType ValueType => Type;
        public bool HasUncheckedType { get; init; }
    }
