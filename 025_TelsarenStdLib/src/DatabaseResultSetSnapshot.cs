/*
 * Copies a provider result set fully into memory: the column metadata, then every row, after which
 * the source is disposed. Each row becomes an object array, with null for SQL null values and byte
 * arrays copied. Columns are looked up by index, or by name without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.StdLib;

internal sealed class DatabaseResultSetSnapshot
{
    private readonly DatabaseColumnMetadata[] _columns;
    private readonly List<object?[]> _rows;
    private readonly Dictionary<string, int> _ordinals;

    private DatabaseResultSetSnapshot(
        DatabaseColumnMetadata[] columns,
        List<object?[]> rows)
    {
        _columns = columns;
        _rows = rows;
        _ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < _columns.Length; i++)
            _ordinals.TryAdd(_columns[i].Name, i);
    }

    public int FieldCount => _columns.Length;
    public int RowCount => _rows.Count;

    public static DatabaseResultSetSnapshot FromProvider(IDatabaseResultSet resultSet)
    {
        // Records a read failure so the finally block knows whether to swallow Dispose errors.
        Exception? originalException = null;
        try
        {
            var fieldCount = resultSet.FieldCount;
            var columns = new DatabaseColumnMetadata[fieldCount];
            for (var i = 0; i < fieldCount; i++)
            {
                columns[i] = new DatabaseColumnMetadata(
                    resultSet.GetName(i),
                    resultSet.GetColumnType(i),
                    resultSet.GetColumnNativeType(i));
            }

            var rows = new List<object?[]>();
            while (resultSet.Read())
            {
                var row = new object?[fieldCount];
                for (var i = 0; i < fieldCount; i++)
                    row[i] = CloneRawValue(resultSet.GetColumn(i));
                rows.Add(row);
            }

            return new DatabaseResultSetSnapshot(columns, rows);
        }
        catch (Exception exception)
        {
            originalException = exception;
            throw;
        }
        finally
        {
            // A Dispose exception is swallowed only when reading already failed, so the original
            // exception wins; otherwise it escapes.
            try { resultSet.Dispose(); }
            catch when (originalException != null) { }
        }
    }

    public string GetName(int ordinal) => _columns[ordinal].Name;
    public DatabaseColumnType GetColumnType(int ordinal) => _columns[ordinal].Type;
    public string GetColumnNativeType(int ordinal) => _columns[ordinal].NativeType;

    public bool TryGetOrdinal(string name, out int ordinal)
        => _ordinals.TryGetValue(name, out ordinal);

    public DatabaseColumnValue GetColumn(int rowIndex, int ordinal)
    {
        var raw = _rows[rowIndex][ordinal];
        // The null flag is derived from the stored value, which CloneRawValue set to null for SQL
        // null values.
        return new DatabaseColumnValue(raw, _columns[ordinal].Name, raw == null);
    }

    private static object? CloneRawValue(DatabaseColumnValue column)
    {
        if (column.IsNull)
            return null;

        // Byte arrays are copied so the snapshot holds its own array rather than the provider's.
        // Other values are stored as returned.
        return column.RawValue is byte[] bytes ? bytes.ToArray() : column.RawValue;
    }
}
