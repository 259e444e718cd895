/*
 * Represents each value the Telsaren VM handles as one immutable tagged struct. A TelsarenType tag
 * decides whether the payload lives in the 64-bit _bits field or in the _reference slot. _bits
 * holds booleans, integers, doubles as raw bits, date ticks, ARGB colours, currency and duration.
 * _reference holds strings, boxed decimals and heap objects. Constructors are private, so other
 * code builds values through the static factories, which set the tag and reject null references;
 * the As* accessors check the tag and throw InvalidCastException on a mismatch. Equality and
 * hashing use language rules rather than raw field comparison, and truthiness, display text, type
 * names and the shared defaults all come from the same tag.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>
/// Every runtime value is a struct made of a type tag, a 64-bit payload for
/// scalar values, and an object reference for strings, decimals and heap values
/// (object, array, dictionary, function, closure, native-function, class, ref,
/// bound-method, iterator, key-value-pair, task).
/// </summary>
public readonly struct Value : IEquatable<Value>
{
    /// <summary>
    /// The tag alone decides which of the other two fields is meaningful and how every accessor,
    /// comparison and formatter reads them.
    /// </summary>
    public readonly TelsarenType Type;
    /// <summary>
    /// Scalar payload: 1 or 0 for booleans, the integer itself (UInt32 zero-extended), a double's
    /// raw IEEE bit pattern, DateTime ticks, an ARGB word, currency in ten-thousandths, or the
    /// duration's raw long. It is zero for every reference-backed tag.
    /// </summary>
    private readonly long _bits;
    /// <summary>
    /// Holds the string, the boxed decimal or the heap object, and is null for every scalar tag;
    /// that null is what makes IsValueType true and AsHeapObject null for scalars.
    /// </summary>
    private readonly object? _reference;

    /// <summary>
    /// Used only for Nothing, leaving both payload slots empty.
    /// </summary>
    private Value(TelsarenType type)
    {
        Type = type;
        _bits = 0;
        _reference = null;
    }

    /// <summary>
    /// Scalar constructor; clearing _reference keeps scalar values out of the heap-object checks.
    /// </summary>
    private Value(TelsarenType type, long bits)
    {
        Type = type;
        _bits = bits;
        _reference = null;
    }

    /// <summary>
    /// Reference constructor; _bits stays zero, so a reference-backed value carries nothing in the
    /// scalar slot.
    /// </summary>
    private Value(TelsarenType type, object reference)
    {
        Type = type;
        _bits = 0;
        _reference = reference;
    }

    // ── Factory methods ─────────────────────────────────────────────────

    public static Value Nothing()
    {
        return new Value(TelsarenType.Nothing);
    }
    public static Value Bool(bool value)
    {
        // Stores true as 1 and false as 0; AsBool and IsTruthy test only for non-zero.
        return new Value(TelsarenType.Boolean, value ? 1L : 0L);
    }
    public static Value DateTime(DateTime value)
    {
        // Only Ticks are kept, so AsDateTime rebuilds the value with DateTimeKind.Unspecified
        // whatever Kind the input had.
        return new Value(TelsarenType.DateTime, value.Ticks);
    }
    /// <summary>
    /// The argb long is stored as given; FormatColour reads just its low 32 bits.
    /// </summary>
    public static Value Colour(long argb)
    {
        return new Value(TelsarenType.Colour, argb);
    }
    /// <summary>
    /// raw is a count of ten-thousandths, as FormatCurrency shows: raw 25000 displays as 2.5.
    /// </summary>
    public static Value Currency(long raw)
    {
        return new Value(TelsarenType.Currency, raw);
    }
    public static Value Duration(long ticks)
    {
        return new Value(TelsarenType.Duration, ticks);
    }
    public static Value Decimal(decimal value)
    {
        // A decimal is 128 bits wide and cannot fit the 64-bit payload, so it is boxed into the
        // reference slot. The box is not a TelsarenObject, so the value still counts as
        // IsValueType.
        return new Value(TelsarenType.Decimal, (object)value);
    }
    public static Value Int(long value)
    {
        return new Value(TelsarenType.Integer, value);
    }
    public static Value Int32(int value)
    {
        // Widened to long by sign extension, so Int32 -1 stores all-ones bits and compares equal
        // to Integer -1.
        return new Value(TelsarenType.Integer32, (long)value);
    }
    public static Value UInt32(uint value)
    {
        // Widened without sign extension: UInt32 4294967295 stores 4294967295, so it is not equal
        // to Int32 -1 even though both share the same low 32 bits.
        return new Value(TelsarenType.UInteger32, (long)value);
    }
    public static Value Dbl(double value)
    {
        // The double travels as its exact bit pattern and AsDouble restores it bit for bit.
        return new Value(TelsarenType.Double, BitConverter.DoubleToInt64Bits(value));
    }
    public static Value Str(string value)
    {
        // Rejecting null here lets AsString, Equals, GetHashCode and ToString cast the reference
        // without null checks.
        ArgumentNullException.ThrowIfNull(value);
        return new Value(TelsarenType.String, value);
    }

    public static Value Obj(TelsarenInstance instance)
    {
        // Each heap factory rejects null up front, so a reference-backed value built through these
        // factories has a non-null object in _reference.
        ArgumentNullException.ThrowIfNull(instance);
        return new Value(TelsarenType.Object, instance);
    }
    public static Value Array(TelsarenArray array)
    {
        ArgumentNullException.ThrowIfNull(array);
        return new Value(TelsarenType.Array, array);
    }
    public static Value Dict(TelsarenDictionary dictionary)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        return new Value(TelsarenType.Dictionary, dictionary);
    }
    public static Value Func(TelsarenFunction function)
    {
        ArgumentNullException.ThrowIfNull(function);
        return new Value(TelsarenType.Function, function);
    }
    public static Value Closure(TelsarenClosure closure)
    {
        ArgumentNullException.ThrowIfNull(closure);
        return new Value(TelsarenType.Closure, closure);
    }
    public static Value Native(NativeFunction function)
    {
        ArgumentNullException.ThrowIfNull(function);
        return new Value(TelsarenType.NativeFunction, function);
    }
    public static Value Class(TelsarenClass klass)
    {
        ArgumentNullException.ThrowIfNull(klass);
        return new Value(TelsarenType.Class, klass);
    }
    public static Value BoundMethod(TelsarenBoundMethod boundMethod)
    {
        ArgumentNullException.ThrowIfNull(boundMethod);
        return new Value(TelsarenType.BoundMethod, boundMethod);
    }
    public static Value Ref(TelsarenRef refBox)
    {
        ArgumentNullException.ThrowIfNull(refBox);
        return new Value(TelsarenType.Ref, refBox);
    }
    public static Value Iterator(TelsarenIterator iter)
    {
        ArgumentNullException.ThrowIfNull(iter);
        return new Value(TelsarenType.Iterator, iter);
    }
    public static Value KVPair(TelsarenKeyValuePair kvp)
    {
        ArgumentNullException.ThrowIfNull(kvp);
        return new Value(TelsarenType.KeyValuePair, kvp);
    }
    public static Value Task(TelsarenTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return new Value(TelsarenType.Task, task);
    }

    // ── Type checks ─────────────────────────────────────────────────────

    public bool IsNothing => Type == TelsarenType.Nothing;
    public bool IsBool => Type == TelsarenType.Boolean;
    public bool IsInt => Type == TelsarenType.Integer;
    public bool IsInt32 => Type == TelsarenType.Integer32;
    public bool IsUInt32 => Type == TelsarenType.UInteger32;
    /// <summary>
    /// Groups the two fixed-width tags; Integer itself is the 64-bit form and is excluded.
    /// </summary>
    public bool IsFixedWidthInteger => IsInt32 || IsUInt32;
    /// <summary>
    /// Covers all three integer tags, which share one storage scheme in _bits; that shared scheme
    /// lets AsIntegral and Equals treat them together.
    /// </summary>
    public bool IsIntegral => IsInt || IsFixedWidthInteger;
    public bool IsDateTime => Type == TelsarenType.DateTime;
    public bool IsColour => Type == TelsarenType.Colour;
    public bool IsCurrency => Type == TelsarenType.Currency;
    public bool IsDuration => Type == TelsarenType.Duration;
    public bool IsDecimal => Type == TelsarenType.Decimal;
    public bool IsDouble => Type == TelsarenType.Double;
    /// <summary>
    /// Decimal, Currency and Duration fail this test, so AsNumber throws for them and Equals will
    /// not compare them with integers or doubles.
    /// </summary>
    public bool IsNumber => IsIntegral || IsDouble;
    public bool IsString => Type == TelsarenType.String;
    public bool IsObject => Type == TelsarenType.Object;
    public bool IsArray => Type == TelsarenType.Array;
    public bool IsDictionary => Type == TelsarenType.Dictionary;
    public bool IsFunction => Type == TelsarenType.Function;
    public bool IsClosure => Type == TelsarenType.Closure;
    public bool IsNativeFunction => Type == TelsarenType.NativeFunction;
    public bool IsClass => Type == TelsarenType.Class;
    public bool IsBoundMethod => Type == TelsarenType.BoundMethod;
    public bool IsRef => Type == TelsarenType.Ref;
    public bool IsIterator => Type == TelsarenType.Iterator;
    public bool IsKeyValuePair => Type == TelsarenType.KeyValuePair;
    public bool IsTask => Type == TelsarenType.Task;
    /// <summary>True when the value holds no heap object, so copying it needs no retain or release.</summary>
    public bool IsValueType => _reference is not TelsarenObject;
    /// <summary>
    /// A Ref counts as callable only when its referenced object also implements
    /// IExecutionCallableValue; ToString and TypeName use the same test to present it as a
    /// function.
    /// </summary>
    public bool IsCallable =>
        Type == TelsarenType.Function ||
        Type == TelsarenType.Closure ||
        Type == TelsarenType.NativeFunction ||
        Type == TelsarenType.Class ||
        Type == TelsarenType.BoundMethod ||
        (Type == TelsarenType.Ref && _reference is IExecutionCallableValue);

    // ── Accessors ───────────────────────────────────────────────────────

    public bool AsBool
    {
        get { if (Type != TelsarenType.Boolean) ThrowInvalidCast(TelsarenType.Boolean); return _bits != 0; }
    }
    public long AsInt
    {
        get { if (Type != TelsarenType.Integer) ThrowInvalidCast(TelsarenType.Integer); return _bits; }
    }
    public int AsInt32
    {
        // The cast back to int is exact because Int32 factory values were sign-extended on the way
        // in.
        get { if (!IsInt32) ThrowInvalidCast(TelsarenType.Integer32); return (int)_bits; }
    }
    public uint AsUInt32
    {
        // Truncating to uint recovers the original value stored by UInt32.
        get { if (!IsUInt32) ThrowInvalidCast(TelsarenType.UInteger32); return (uint)_bits; }
    }
    public long AsIntegral
    {
        // Accepts any of the three integer tags and returns the stored long, which for a UInt32 is
        // the non-negative widened value. On a mismatch the error names Integer as the expected
        // type.
        get { if (!IsIntegral) ThrowInvalidCast(TelsarenType.Integer); return _bits; }
    }
    public DateTime AsDateTime
    {
        // Rebuilt from ticks only, so the result's Kind is Unspecified.
        get { if (Type != TelsarenType.DateTime) ThrowInvalidCast(TelsarenType.DateTime); return new DateTime(_bits); }
    }
    public long AsColour
    {
        get { if (Type != TelsarenType.Colour) ThrowInvalidCast(TelsarenType.Colour); return _bits; }
    }
    public long AsCurrency
    {
        get { if (Type != TelsarenType.Currency) ThrowInvalidCast(TelsarenType.Currency); return _bits; }
    }
    public long AsDuration
    {
        get { if (Type != TelsarenType.Duration) ThrowInvalidCast(TelsarenType.Duration); return _bits; }
    }
    public decimal AsDecimal
    {
        // Unboxes the decimal that Decimal placed in the reference slot.
        get { if (Type != TelsarenType.Decimal) ThrowInvalidCast(TelsarenType.Decimal); return (decimal)_reference!; }
    }
    public double AsDouble
    {
        get { if (Type != TelsarenType.Double) ThrowInvalidCast(TelsarenType.Double); return BitConverter.Int64BitsToDouble(_bits); }
    }
    /// <summary>
    /// Widens every integer tag to double, so Integer values beyond 2^53 in magnitude can lose
    /// precision: 9007199254740993 becomes 9007199254740992. Decimal, Currency, Duration and all
    /// non-numeric tags throw.
    /// </summary>
    public double AsNumber => Type switch
    {
        TelsarenType.Integer32 => _bits,
        TelsarenType.UInteger32 => _bits,
        TelsarenType.Integer => _bits,
        TelsarenType.Double => BitConverter.Int64BitsToDouble(_bits),
        _ => throw new InvalidCastException($"Cannot convert {Type} to a number."),
    };
    public string AsString
    {
        get { if (Type != TelsarenType.String) ThrowInvalidCast(TelsarenType.String); return (string)_reference!; }
    }

    // Reference accessors
    public TelsarenInstance AsObject
    {
        get { if (Type != TelsarenType.Object) ThrowInvalidCast(TelsarenType.Object); return (TelsarenInstance)_reference!; }
    }
    public TelsarenArray AsArray
    {
        get { if (Type != TelsarenType.Array) ThrowInvalidCast(TelsarenType.Array); return (TelsarenArray)_reference!; }
    }
    public TelsarenDictionary AsDictionary
    {
        get { if (Type != TelsarenType.Dictionary) ThrowInvalidCast(TelsarenType.Dictionary); return (TelsarenDictionary)_reference!; }
    }
    public TelsarenFunction AsFunction
    {
        get { if (Type != TelsarenType.Function) ThrowInvalidCast(TelsarenType.Function); return (TelsarenFunction)_reference!; }
    }
    public TelsarenClosure AsClosure
    {
        get { if (Type != TelsarenType.Closure) ThrowInvalidCast(TelsarenType.Closure); return (TelsarenClosure)_reference!; }
    }
    public NativeFunction AsNativeFunction
    {
        get { if (Type != TelsarenType.NativeFunction) ThrowInvalidCast(TelsarenType.NativeFunction); return (NativeFunction)_reference!; }
    }
    public TelsarenClass AsClass
    {
        get { if (Type != TelsarenType.Class) ThrowInvalidCast(TelsarenType.Class); return (TelsarenClass)_reference!; }
    }
    public TelsarenBoundMethod AsBoundMethod
    {
        get { if (Type != TelsarenType.BoundMethod) ThrowInvalidCast(TelsarenType.BoundMethod); return (TelsarenBoundMethod)_reference!; }
    }
    public TelsarenRef AsRef
    {
        get { if (Type != TelsarenType.Ref) ThrowInvalidCast(TelsarenType.Ref); return (TelsarenRef)_reference!; }
    }
    public TelsarenIterator AsIterator
    {
        get { if (Type != TelsarenType.Iterator) ThrowInvalidCast(TelsarenType.Iterator); return (TelsarenIterator)_reference!; }
    }
    public TelsarenKeyValuePair AsKeyValuePair
    {
        get { if (Type != TelsarenType.KeyValuePair) ThrowInvalidCast(TelsarenType.KeyValuePair); return (TelsarenKeyValuePair)_reference!; }
    }
    public TelsarenTask AsTask
    {
        get { if (Type != TelsarenType.Task) ThrowInvalidCast(TelsarenType.Task); return (TelsarenTask)_reference!; }
    }

    /// <summary>
    /// Returns a live runtime object (any reference type derived from
    /// <see cref="TelsarenObject"/>) when the value currently holds one; otherwise
    /// returns null.
    /// </summary>
    internal TelsarenObject? AsHeapObject
    {
        // This returns null for scalars, strings and boxed decimals, because their reference slot
        // is either empty or not an TelsarenObject.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _reference as TelsarenObject;
    }

    /// <summary>
    /// Internal hot-path accessor used by trusted dispatch after the caller has
    /// validated the tag, or when the dispatch table has already proven the
    /// expected shape.
    /// </summary>
    internal object? UnsafeReference
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _reference;
    }

    /// <summary>
    /// Keeping the throw in a separate non-inlined method leaves the accessor getters short on
    /// their success path.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ThrowInvalidCast(TelsarenType expected) =>
        throw new InvalidCastException($"Expected {expected} but got {Type}.");

    // ── Truthiness ──────────────────────────────────────────────────────

    public bool IsTruthy => Type switch
    {
        TelsarenType.Nothing => false,
        TelsarenType.Boolean => _bits != 0,
        TelsarenType.Integer32 => _bits != 0,
        TelsarenType.UInteger32 => _bits != 0,
        TelsarenType.Integer => _bits != 0,
        TelsarenType.Double => BitConverter.Int64BitsToDouble(_bits) != 0d,
        TelsarenType.DateTime => true,
        TelsarenType.Colour => true,
        TelsarenType.Currency => _bits != 0,
        TelsarenType.Duration => _bits != 0,
        TelsarenType.Decimal => (decimal)_reference! != 0m,
        TelsarenType.String => ((string)_reference!).Length > 0,
        _ => true, // Objects, arrays, functions are always truthy
    };
    /// <summary>
    /// Negates IsTruthy, under which Nothing, false, zero of any integer, double, currency,
    /// duration or decimal, and the empty string are falsy. DateTime, Colour and every heap tag are
    /// truthy whatever their content, and a NaN double is truthy because NaN != 0.
    /// </summary>
    public bool IsFalsy => !IsTruthy;

    // ── Equality as a comparable struct ─────────────────────────────────
    //
    // Mixed integral types compare by their 64-bit values; other numeric
    // combinations compare through 'double AsNumber'.

    public bool Equals(Value other)
    {
        // Values with different tags can still be equal, but only when both are numbers. Integer 5
        // equals Int32 5 through AsIntegral, and Integer 2 equals Double 2.0 through AsNumber. A
        // Decimal or Currency never equals a value of another tag.
        if (Type != other.Type)
        {
            if (IsIntegral && other.IsIntegral)
                return AsIntegral == other.AsIntegral;
            if (IsNumber && other.IsNumber)
                return AsNumber == other.AsNumber;
            return false;
        }
        // Doubles compare by their decoded value, so 0.0 equals -0.0 despite different bits, and a
        // NaN value is not equal to itself. Strings compare ordinally ignoring case, so "abc"
        // equals "ABC". Object values holding TelsarenUrlValue on both sides compare by content;
        // every other reference tag compares by identity.
        return Type switch
        {
            TelsarenType.Nothing => true,
            TelsarenType.Boolean => _bits == other._bits,
            TelsarenType.Integer32 => _bits == other._bits,
            TelsarenType.UInteger32 => _bits == other._bits,
            TelsarenType.Integer => _bits == other._bits,
            TelsarenType.DateTime => _bits == other._bits,
            TelsarenType.Colour => _bits == other._bits,
            TelsarenType.Currency => _bits == other._bits,
            TelsarenType.Duration => _bits == other._bits,
            TelsarenType.Decimal => (decimal)_reference! == (decimal)other._reference!,
            TelsarenType.Double => BitConverter.Int64BitsToDouble(_bits) == BitConverter.Int64BitsToDouble(other._bits),
            TelsarenType.String => string.Equals((string)_reference!, (string)other._reference!, StringComparison.OrdinalIgnoreCase),
            TelsarenType.Object
                when _reference is TelsarenUrlValue left && other._reference is TelsarenUrlValue right => left.ValueEquals(right),
            // Reference types: identity comparison
            _ => ReferenceEquals(_reference, other._reference),
        };
    }

    /// <summary>
    /// Boxed comparisons go through the same rules; any object that is not a Value is unequal.
    /// </summary>
    public override bool Equals(object? obj) => obj is Value other && Equals(other);

    /// <summary>
    /// String hashing ignores case, matching Equals, so "abc" and "ABC" land in the same bucket.
    /// For the remaining reference tags it defers to the object's own GetHashCode, or 0 when the
    /// slot is empty.
    /// </summary>
    public override int GetHashCode() => Type switch
    {
        TelsarenType.Nothing => 0,
        TelsarenType.Boolean => _bits.GetHashCode(),
        TelsarenType.Integer32 => _bits.GetHashCode(),
        TelsarenType.UInteger32 => _bits.GetHashCode(),
        TelsarenType.Integer => _bits.GetHashCode(),
        TelsarenType.DateTime => _bits.GetHashCode(),
        TelsarenType.Colour => _bits.GetHashCode(),
        TelsarenType.Currency => _bits.GetHashCode(),
        TelsarenType.Duration => _bits.GetHashCode(),
        TelsarenType.Decimal => ((decimal)_reference!).GetHashCode(),
        TelsarenType.Double => BitConverter.Int64BitsToDouble(_bits).GetHashCode(),
        TelsarenType.String => ((string)_reference!).GetHashCode(StringComparison.OrdinalIgnoreCase),
        _ => _reference?.GetHashCode() ?? 0,
    };

    /// <summary>
    /// Both operators route through Equals, so == follows the numeric, case-insensitive and
    /// identity rules above rather than comparing fields.
    /// </summary>
    public static bool operator ==(Value left, Value right) => left.Equals(right);
    public static bool operator !=(Value left, Value right) => !left.Equals(right);

    // ── ToString ────────────────────────────────────────────────────────

    public override string ToString() => Type switch
    {
        TelsarenType.Nothing => "Nothing",
        TelsarenType.Boolean => _bits != 0 ? "True" : "False",
        TelsarenType.Integer32 => _bits.ToString(),
        TelsarenType.UInteger32 => _bits.ToString(),
        TelsarenType.Integer => _bits.ToString(),
        TelsarenType.DateTime => new DateTime(_bits).ToString("yyyy-MM-dd HH:mm:ss"),
        TelsarenType.Colour => FormatColour(_bits),
        TelsarenType.Currency => FormatCurrency(_bits),
        TelsarenType.Duration => DurationMath.ToInvariantString(_bits),
        TelsarenType.Decimal => FormatDecimal((decimal)_reference!),
        TelsarenType.Double => BitConverter.Int64BitsToDouble(_bits).ToString(),
        TelsarenType.String => (string)_reference!,
        TelsarenType.Object => ((TelsarenInstance)_reference!).ToString() ?? "Object",
        TelsarenType.Array => $"Array({((TelsarenArray)_reference!).Count})",
        TelsarenType.Dictionary => $"Dictionary({((TelsarenDictionary)_reference!).Count})",
        TelsarenType.Function => "<fn " + ((TelsarenFunction)_reference!).Name + ">",
        TelsarenType.Closure => "<closure " + ((TelsarenClosure)_reference!).Function.Name + ">",
        TelsarenType.NativeFunction => "<native fn>",
        TelsarenType.Class => "<class " + ((TelsarenClass)_reference!).Name + ">",
        TelsarenType.BoundMethod => "<bound " + ((TelsarenBoundMethod)_reference!).Method.Function.Name + ">",
        TelsarenType.Ref when _reference is IExecutionCallableValue callable => callable.DisplayString,
        TelsarenType.Ref => $"<ref {((TelsarenRef)_reference!).Value}>",
        TelsarenType.Iterator => "<iterator>",
        TelsarenType.KeyValuePair => ((TelsarenKeyValuePair)_reference!).ToString(),
        _ => $"<unknown {Type}>",
    };

    /// <summary>VM-level runtime type name for error messages and dynamic dispatch.</summary>
    public string TypeName => Type switch
    {
        TelsarenType.Nothing => "Nothing",
        TelsarenType.Boolean => "Boolean",
        TelsarenType.Integer => "Integer",
        TelsarenType.Integer32 => "Integer32",
        TelsarenType.UInteger32 => "UInteger32",
        TelsarenType.DateTime => "DateTime",
        TelsarenType.Colour => "Colour",
        TelsarenType.Currency => "Currency",
        TelsarenType.Duration => "Duration",
        TelsarenType.Decimal => "Decimal",
        TelsarenType.Double => "Double",
        TelsarenType.String => "String",
        TelsarenType.Object => _reference is TelsarenInstance instance && instance.Class != null ? instance.Class.Name : "Object",
        TelsarenType.Array => "Array",
        TelsarenType.Dictionary => "Dictionary",
        TelsarenType.Function => "Function",
        TelsarenType.Closure => "Function",
        TelsarenType.NativeFunction => "Function",
        TelsarenType.Class => "Class",
        TelsarenType.BoundMethod => "Function",
        TelsarenType.Ref when _reference is IExecutionCallableValue => "Function",
        TelsarenType.Ref => "Ref",
        TelsarenType.Iterator => "Iterator",
        TelsarenType.KeyValuePair => "KeyValuePair",
        TelsarenType.Task => "Task",
        _ => "Unknown",
    };

    /// <summary>Display representation for WriteLine/Write. Uses ToString.</summary>
    public string ToDisplayString() => ToString();

    /// <summary>
    /// Only the low 32 bits are read, split into alpha, red, green and blue from the top byte down.
    /// 0xFF102030 gives "RGB(16, 32, 48)"; an alpha other than 255, as in 0x80102030, is added
    /// last: "RGBA(16, 32, 48, 128)".
    /// </summary>
    private static string FormatColour(long argb)
    {
        uint u = (uint)(argb & 0xFFFFFFFFL);
        int a = (int)((u >> 24) & 0xFF);
        int red = (int)((u >> 16) & 0xFF);
        int green = (int)((u >> 8) & 0xFF);
        int blue = (int)(u & 0xFF);
        return a == 255 ? $"RGB({red}, {green}, {blue})" : $"RGBA({red}, {green}, {blue}, {a})";
    }

    /// <summary>
    /// The raw value counts ten-thousandths, and the optional # digits drop trailing zeros: raw
    /// 12345 prints "1.2345", raw 15000 prints "1.5" and raw 10000 prints "1". The invariant
    /// culture always uses a dot separator.
    /// </summary>
    private static string FormatCurrency(long raw) =>
        ((decimal)raw / 10000m).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Up to 28 optional fractional digits show a decimal's full scale without trailing zeros, so
    /// 1.50m prints "1.5" and 2m prints "2".
    /// </summary>
    private static string FormatDecimal(decimal value) =>
        value.ToString("0.############################", CultureInfo.InvariantCulture);

    // ── Static helpers ──────────────────────────────────────────────────

    public static readonly Value True = Bool(true);
    /// <summary>
    /// Shared instances built by the factories; since equality is by value, comparing against them
    /// gives the same result as comparing against a fresh Bool value.
    /// </summary>
    public static readonly Value False = Bool(false);
    /// <summary>
    /// This matches Nothing(). Because the struct's default value has a zero payload and a null
    /// reference, it depends on TelsarenType.Nothing being the tag's default.
    /// </summary>
    public static readonly Value NothingValue = new(TelsarenType.Nothing);

    /// <summary>Default DateTime: Jan 1, 0001 00:00:00.</summary>
    public static readonly Value DateTimeDefault = DateTime(System.DateTime.MinValue);

    /// <summary>Default Colour: opaque black (0xFF000000).</summary>
    public static readonly Value ColourDefault = Colour(unchecked((long)0xFF000000));

    /// <summary>Default Currency: zero.</summary>
    public static readonly Value CurrencyDefault = Currency(0L);

    /// <summary>Default Duration: zero.</summary>
    public static readonly Value DurationDefault = Duration(0L);

    /// <summary>Default Decimal: zero.</summary>
    public static readonly Value DecimalDefault = Decimal(0m);
}
