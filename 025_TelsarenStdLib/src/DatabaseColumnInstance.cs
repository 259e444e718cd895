/*
 * Wraps one column value as a script object, keeping its raw value, name and null flag fixed from
 * construction.
 */
using Telsaren.VM;

namespace Telsaren.StdLib;

internal sealed class DatabaseColumnInstance : TelsarenInstance
{
    public object? RawValue { get; }
    public string Name { get; }
    /// <summary>
    /// Set by the caller, not derived from RawValue.
    /// </summary>
    public bool IsNull { get; }

    public DatabaseColumnInstance(TelsarenClass klass, object? rawValue, string name, bool isNull) : base(klass)
    {
        RawValue = rawValue;
        Name = name;
        IsNull = isNull;
    }
}
