/*
 * Describes one compiled method: its identity, owner, kind, parameter slots, generic parameters,
 * closure captures, optional reflection-style metadata and its body. The constructor copies every
 * sequence it receives into a read-only array and checks that the arguments are consistent with
 * each other, throwing an ArgumentException subtype on the first conflict. Later checks read
 * properties set by earlier steps, so parameter types are stored before the metadata, by-ref,
 * param-array and arity checks.
 */
using Telsaren.Compiler;

namespace Telsaren.CompiledRuntime;

/// <summary>
/// When attached to a method, Name must be non-empty (checked by the CompiledMethod constructor).
/// </summary>
public sealed record CompiledStoredPropertyBody(
    string Name,
    bool Toggle,
    SourceLocation Operation,
    SourceLocation Return
);

public sealed class CompiledMethod
{
	public string Identity { get; }
	public string RuntimeName { get; }
	public string DisplayName { get; }
	public string DeclaringType { get; }
	public CompiledMethodKind Kind { get; }
	public IReadOnlyList<string> ParameterTypes { get; }
	/// <summary>
	/// Counts only the fixed slots. It never includes the trailing param array slot.
	/// </summary>
	public int MinimumArity { get; }
	public string? ParamArrayElementType { get; }
	/// <summary>
	/// True for any non-null element type, including an empty string, which the constructor then
	/// rejects.
	/// </summary>
	public bool HasParamArray => ParamArrayElementType != null;
	public IReadOnlyList<bool> ByRefParameters { get; }
	public IReadOnlyList<string> TypeParameters { get; }
	public IReadOnlyList<string> LexicalTypeParameters { get; }
	public IReadOnlyList<int>? ClosureEdges { get; }
	public IReadOnlyList<string>? MetadataParameterNames { get; }
	public IReadOnlyList<string>? MetadataParameterTypes { get; }
	public IReadOnlyList<byte>? MetadataParameterFlags { get; }
	public string? MetadataReturnType { get; }
	public SourceLocation Source { get; }
	public CompiledMethodBody Body { get; }
	public bool IsAsync { get; }
	public bool OwnsArgumentSlots { get; }
	public bool OwnsReceiverSlot { get; }
	public CompiledStoredPropertyBody? StoredPropertyBody { get; }

	public CompiledMethod(
		string identity,
		string runtimeName,
		string? declaringType,
		CompiledMethodKind kind,
		IEnumerable<string> parameterTypes,
		SourceLocation source,
		CompiledMethodBody body,
		bool ownsArgumentSlots = false,
		int? minimumArity = null,
		bool ownsReceiverSlot = false,
		string? paramArrayElementType = null,
		IEnumerable<bool>? byRefParameters = null,
		IEnumerable<string>? typeParameters = null,
		IEnumerable<string>? metadataParameterNames = null,
		IEnumerable<string>? metadataParameterTypes = null,
		IEnumerable<byte>? metadataParameterFlags = null,
		string? metadataReturnType = null,
		string? displayName = null,
		IEnumerable<string>? lexicalTypeParameters = null,
		IEnumerable<int>? closureEdges = null,
		bool isAsync = false,
		CompiledStoredPropertyBody? storedPropertyBody = null)
	{
		ArgumentException.ThrowIfNullOrEmpty(identity);
		ArgumentException.ThrowIfNullOrEmpty(runtimeName);
		ArgumentNullException.ThrowIfNull(body);
		// Only global methods and closures may omit the declaring type. Every other kind must name
		// its owner.
		if (kind is not CompiledMethodKind.Global and not CompiledMethodKind.Closure && string.IsNullOrEmpty(declaringType))
		{
			throw new ArgumentException("A member requires its declaring type.");
		}
		if (isAsync && kind is CompiledMethodKind.Constructor or CompiledMethodKind.Destructor)
		{
			throw new ArgumentException(
				"Constructors and destructors cannot be async.",
				nameof(isAsync)
			);
		}

		// Falls back to the runtime name when no display name is given.
		DisplayName = displayName ?? runtimeName;
		Identity = identity;
		RuntimeName = runtimeName;
		DeclaringType = declaringType;
		Kind = kind;
		// ToArray snapshots the caller's sequence, so later changes to it do not reach this
		// method.
		ParameterTypes = Array.AsReadOnly(parameterTypes.ToArray());
		MetadataParameterNames =
			(
				metadataParameterNames == null
					? null
					: Array.AsReadOnly(metadataParameterNames.ToArray())
			);
		MetadataParameterTypes =
			(
				metadataParameterTypes == null
					? null
					: Array.AsReadOnly(metadataParameterTypes.ToArray())
			);
		MetadataParameterFlags =
			(
				metadataParameterFlags == null
					? null
					: Array.AsReadOnly(metadataParameterFlags.ToArray())
			);
		MetadataReturnType = metadataReturnType;
		// Metadata is all-or-nothing: supplying any one of the three arrays requires all three.
		// Each must have one entry per declared parameter, names and types must be non-empty, and
		// flags may use only the low three bits. For example, a flag of 5 (0b101) passes but 8
		// (0b1000) fails.
		if (MetadataParameterNames != null
			|| MetadataParameterTypes != null
			|| MetadataParameterFlags != null)
		{
			if (MetadataParameterNames?.Count != ParameterTypes.Count
				|| MetadataParameterTypes?.Count != ParameterTypes.Count
				|| MetadataParameterFlags?.Count != ParameterTypes.Count
				|| MetadataParameterNames.Any(string.IsNullOrEmpty)
				|| MetadataParameterTypes.Any(string.IsNullOrEmpty)
				|| MetadataParameterFlags.Any(flags => (flags & ~0b111) != 0))
				throw new ArgumentException(
					"Metadata parameter arrays must match the declared slots.",
					nameof(metadataParameterNames)
				);
		}
		TypeParameters = Array.AsReadOnly(typeParameters?.ToArray() ?? []);
		LexicalTypeParameters = Array.AsReadOnly(lexicalTypeParameters?.ToArray() ?? []);
		ClosureEdges = closureEdges == null ? null : Array.AsReadOnly(
			closureEdges.ToArray()
		);
		// Edges are allowed only on closures. Each value must be at least -2 and appear once.
		// Without a declaring type, every edge must be non-negative, so [0, 1] passes but [0, -1]
		// fails.
		if (ClosureEdges != null
			&& (kind != CompiledMethodKind.Closure
				|| ClosureEdges.Any(edge => edge < -2)
				|| ClosureEdges.Distinct().Count() != ClosureEdges.Count
				|| (declaringType == null && ClosureEdges.Any(edge => edge < 0))))
		{
			throw new ArgumentException(
				"Closure edges require distinct capture/context slots.",
				nameof(closureEdges)
			);
		}
		// Because && binds tighter than ||, a non-closure may not have lexical type parameters at
		// all. For any kind, the names must be non-empty, distinct ignoring case, and must not
		// overlap TypeParameters ignoring case. So "T" alongside a type parameter "t" is rejected.
		if (kind != CompiledMethodKind.Closure && LexicalTypeParameters.Count > 0
			|| LexicalTypeParameters.Any(string.IsNullOrEmpty)
			|| LexicalTypeParameters.Distinct(StringComparer.OrdinalIgnoreCase).Count()
				!= LexicalTypeParameters.Count
			|| LexicalTypeParameters.Intersect(TypeParameters, StringComparer.OrdinalIgnoreCase)
				.Any())
		{
			throw new ArgumentException(
				"Lexical type parameters require a distinct closure scope.",
				nameof(lexicalTypeParameters)
			);
		}
		if (TypeParameters.Any(string.IsNullOrEmpty)
			|| TypeParameters
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.Count() != TypeParameters.Count)
		{
			throw new ArgumentException(
				"Generic method parameters must be named and distinct.",
				nameof(typeParameters)
			);
		}
		// When omitted, every slot defaults to not by-ref. When a param array is present, the
		// final slot holding it must not be by-ref.
		ByRefParameters =
			Array.AsReadOnly(byRefParameters?.ToArray() ?? new bool[ParameterTypes.Count]);
		if (ByRefParameters.Count != ParameterTypes.Count
			|| paramArrayElementType != null && ByRefParameters.Count > 0 && ByRefParameters[^1])
		{
			throw new ArgumentException(
				"ByRef flags must match the fixed parameter slots.",
				nameof(byRefParameters)
			);
		}
		// Assigned before the check because HasParamArray reads this property.
		ParamArrayElementType = paramArrayElementType;
		// The final parameter type must be exactly "Array", compared case-sensitively.
		if (HasParamArray
			&& (string.IsNullOrEmpty(paramArrayElementType)
				|| ParameterTypes.Count == 0
				|| ParameterTypes[^1] != "Array"))
		{
			throw new ArgumentException(
				"A ParamArray requires a final array parameter and an element type.",
				nameof(paramArrayElementType)
			);
		}
		// The default is the number of fixed slots. For three parameters ending in a param array
		// this gives 2, and an explicit value must lie in 0..2.
		MinimumArity =
			minimumArity
			?? ParameterTypes.Count - (HasParamArray ? 1 : 0);
		if (MinimumArity < 0
			|| MinimumArity > ParameterTypes.Count - (HasParamArray ? 1 : 0))
		{
			throw new ArgumentOutOfRangeException(nameof(minimumArity));
		}
		IsAsync = isAsync;
		// A stored property body needs a non-async Instance method with no parameters and no type
		// parameters of either kind. It must own both its receiver and argument slots and carry a
		// non-empty name.
		if (storedPropertyBody != null
			&& (kind != CompiledMethodKind.Instance
				|| isAsync
				|| ParameterTypes.Count != 0
				|| TypeParameters.Count != 0
				|| LexicalTypeParameters.Count != 0
				|| !ownsReceiverSlot
				|| !ownsArgumentSlots
				|| string.IsNullOrEmpty(storedPropertyBody.Name)))
		{
			throw new ArgumentException(
				"A stored property body requires an ordinary owning zero-argument instance "
				+ "method.",
				nameof(storedPropertyBody)
			);
		}
		StoredPropertyBody = storedPropertyBody;
		Source = source;
		Body = body;
		OwnsArgumentSlots = ownsArgumentSlots;
		OwnsReceiverSlot = ownsReceiverSlot;
	}
}
