/*
 * Wraps one column of a RecordSet row as a script object and reads it as text, number, Boolean,
 * date or bytes. CreateInstance copies the raw value, name and null flag into a
 * DatabaseColumnInstance. Every property first checks through Column that its receiver is such an
 * instance. The typed readers then go through Convert, which returns the type's empty value for a
 * null column and turns conversion failures into database errors that name the column.
 */
using System.Globalization;
using System.Text;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The script DatabaseColumn: one column of a RecordSet row, read as the type the script asks for.
/// A NULL column reads as the empty string, zero, False or the zero date.
/// </summary>
internal static class DatabaseColumnMethods
{
    public static Value CreateInstance(ITelsarenExecution execution, DatabaseColumnValue column)
        => Value.Obj(new DatabaseColumnInstance(
            execution.FindRuntimeClass("DatabaseColumn"), column.RawValue, column.Name, column.IsNull));

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeProperty("DatabaseColumn", "Name", (_, args) => Value.Str(Column(args).Name));
        vm.RegisterNativeProperty("DatabaseColumn", "IsNull", (_, args) => Value.Bool(Column(args).IsNull));
        // Text readings look only at the raw value: bytes decode as UTF-8, and a DateTime prints
        // in the same yyyy-MM-dd HH:mm:ss shape that DateTime.ToSQLDateTime uses.
        vm.RegisterNativeProperty("DatabaseColumn", "StringValue", (_, args) => Value.Str(Column(args).RawValue switch
        {
            null => "",
            byte[] bytes => Encoding.UTF8.GetString(bytes),
            DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            var raw => System.Convert.ToString(raw, CultureInfo.InvariantCulture) ?? ""
        }));
        // Text must be a whole number after trimming, so "3.5" fails. A floating value goes
        // through Convert.ToInt64, which rounds to the nearest integer with halves going to the
        // even one.
        vm.RegisterNativeProperty("DatabaseColumn", "IntegerValue", (_, args) => Value.Int(Convert(args, raw => raw switch
        {
            bool flag => flag ? 1L : 0L,
            string text => long.Parse(text.Trim(), CultureInfo.InvariantCulture),
            _ => System.Convert.ToInt64(raw, CultureInfo.InvariantCulture)
        }, 0L)));
        vm.RegisterNativeProperty("DatabaseColumn", "DoubleValue", (_, args) => Value.Dbl(Convert(args,
            raw => System.Convert.ToDouble(raw, CultureInfo.InvariantCulture), 0d)));
        vm.RegisterNativeProperty("DatabaseColumn", "DecimalValue", (_, args) => Value.Decimal(Convert(args,
            raw => System.Convert.ToDecimal(raw, CultureInfo.InvariantCulture), 0m)));
        // Text "1" is True. Any other text must spell True or False in some casing, so "0" or
        // "yes" fails the read. Numbers are True when nonzero.
        vm.RegisterNativeProperty("DatabaseColumn", "BooleanValue", (_, args) => Value.Bool(Convert(args, raw => raw switch
        {
            bool flag => flag,
            string text => text.Trim() is "1" || bool.Parse(text.Trim()),
            _ => System.Convert.ToDecimal(raw, CultureInfo.InvariantCulture) != 0
        }, false)));
        // A DateTimeOffset keeps its clock time and drops the offset, a DateOnly becomes midnight,
        // and a null column gives DateTime.MinValue, the script's empty date.
        vm.RegisterNativeProperty("DatabaseColumn", "DateTimeValue", (_, args) => Value.DateTime(Convert(args, raw => raw switch
        {
            DateTime dateTime => dateTime,
            DateTimeOffset offset => offset.DateTime,
            DateOnly date => date.ToDateTime(TimeOnly.MinValue),
            string text => DateTime.Parse(text, CultureInfo.InvariantCulture),
            _ => System.Convert.ToDateTime(raw, CultureInfo.InvariantCulture)
        }, default(DateTime))));
        // A blob read as a String keeps one character per byte.
        vm.RegisterNativeProperty("DatabaseColumn", "BlobValue", (_, args) => Value.Str(Column(args).RawValue switch
        {
            null => "",
            byte[] bytes => Encoding.Latin1.GetString(bytes),
            var raw => System.Convert.ToString(raw, CultureInfo.InvariantCulture) ?? ""
        }));
        // The same value as a MemoryBlock of its own bytes; a value that is no blob gives its text's UTF-8.
        vm.RegisterNativeProperty("DatabaseColumn", "BytesValue", (execution, args) => MemoryBlockMethods.CreateInstance(execution, Column(args).RawValue switch
        {
            null => [],
            byte[] bytes => bytes,
            var raw => Encoding.UTF8.GetBytes(System.Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "")
        }, true, false));
    }

    /// <summary>
    /// Any receiver that is not a DatabaseColumnInstance raises the not-read error before a
    /// property does any work.
    /// </summary>
    private static DatabaseColumnInstance Column(ReadOnlySpan<Value> args)
        => args[0].IsObject && args[0].AsObject is DatabaseColumnInstance column
            ? column
            : throw DatabaseRuntimeErrors.Make("DatabaseColumn has not been read from a RecordSet.");

    /// <summary>
    /// Convert checks IsNull as well as a null raw value, so a column flagged NULL reads as
    /// whenNull whatever raw value it holds.
    /// </summary>
    private static T Convert<T>(ReadOnlySpan<Value> args, Func<object, T> convert, T whenNull)
    {
        var column = Column(args);
        if (column.IsNull || column.RawValue is null) return whenNull;
        try
        {
            return convert(column.RawValue);
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            // Only format, cast and overflow failures are reworded, using the target's .NET type
            // name such as Int64 or Decimal; other exceptions pass through unchanged.
            throw DatabaseRuntimeErrors.Make(
                $"Column '{column.Name}' cannot be read as {typeof(T).Name}: {exception.Message}");
        }
    }
}
