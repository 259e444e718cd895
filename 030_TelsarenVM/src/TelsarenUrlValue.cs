/*
 * Builds URL values as permanent instances of the runtime URL class, each holding an href string
 * and an opaque payload. Create requires the calling execution to own it, and requires the class
 * to be permanent, immutable-native and fieldless, before constructing. Equality and hashing both
 * use an ordinal comparison of the href, so two values with the same href compare equal and hash
 * alike.
 */
using System;
using Telsaren.Compiler;

namespace Telsaren.VM;

internal sealed class TelsarenUrlValue : TelsarenInstance
{
    private readonly int _hashCode;

    internal string Href { get; }
    internal object? Payload { get; }

    private TelsarenUrlValue(TelsarenClass type, string href, object? payload)
        : base(type)
    {
        Href = href;
        Payload = payload;
        _hashCode = StringComparer.Ordinal.GetHashCode(href);
        IsPermanent = true;
    }

    internal static Value Create(ITelsarenExecution execution, string href, object? payload)
    {
        execution.AssertOwner();
        var type = execution.FindRuntimeClass("URL") ??
                   throw new InvalidOperationException("The URL runtime type is unavailable.");
        if (!type.IsPermanent || !type.IsImmutableNativeValue || type.FieldCount != 0)
        {
            throw new InvalidOperationException(
                "URL values require the permanent fieldless native type.");
        }

        return Value.Obj(new TelsarenUrlValue(type, href, payload));
    }

    internal bool ValueEquals(TelsarenUrlValue other)
        => string.Equals(Href, other.Href, StringComparison.Ordinal);

    public override int GetHashCode() => _hashCode;

    public override string ToString() => Href;
}
