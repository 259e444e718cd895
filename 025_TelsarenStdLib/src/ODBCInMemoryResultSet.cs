/*
 * Serves a fixed list of rows from memory through the result-set interface, with a cursor that
 * starts before the first row and advances on each Read. ForTableColumns is the only way to build
 * one and declares the six columns that TableColumns fills. Rows are read by ordinal, so every row
 * array must follow that column order. Dispose only sets a flag, after which every other member
 * throws.
 */
namespace Telsaren.StdLib;

/// A simple in-memory result set used for synthetic queries like TableColumns.
internal sealed class ODBCInMemoryResultSet : IDatabaseResultSet
{
    private readonly DatabaseColumnMetadata[] _columns;
    private readonly List<DatabaseColumnValue[]> _rows;
    private readonly Dictionary<string, int> _ordinals;
    private bool _disposed;
    /// <summary>
    /// -1 means before the first row, so GetColumn throws until Read has returned true.
    /// </summary>
    private int _rowIndex = -1;

    private ODBCInMemoryResultSet(DatabaseColumnMetadata[] columns, List<DatabaseColumnValue[]> rows)
    {
        _columns = columns;
        _rows = rows;
        _ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first column for a duplicated name, so lookup returns the lowest
        // ordinal.
        for (int i = 0; i < columns.Length; i++)
            _ordinals.TryAdd(columns[i].Name, i);
    }

    public int FieldCount { get { EnsureNotDisposed(); return _columns.Length; } }

    public static ODBCInMemoryResultSet ForTableColumns(List<DatabaseColumnValue[]> rows) => new(
        new[]
        {
            new DatabaseColumnMetadata("cid", DatabaseColumnType.Integer, "INTEGER"),
            new DatabaseColumnMetadata("name", DatabaseColumnType.String, "TEXT"),
            new DatabaseColumnMetadata("type", DatabaseColumnType.String, "TEXT"),
            new DatabaseColumnMetadata("notnull", DatabaseColumnType.Integer, "INTEGER"),
            new DatabaseColumnMetadata("dflt_value", DatabaseColumnType.String, "TEXT"),
            new DatabaseColumnMetadata("pk", DatabaseColumnType.Integer, "INTEGER")
        },
        rows);

    public bool Read()
    {
        EnsureNotDisposed();
        // Past the end, Read keeps returning false and the cursor stays on the last row. With 2
        // rows, the index stops at 1.
        if (_rowIndex + 1 >= _rows.Count) return false;
        _rowIndex++;
        return true;
    }

    public string GetName(int ordinal) { EnsureNotDisposed(); return _columns[ordinal].Name; }

    public DatabaseColumnType GetColumnType(int ordinal) { EnsureNotDisposed(); return _columns[ordinal].Type; }

    public string GetColumnNativeType(int ordinal) { EnsureNotDisposed(); return _columns[ordinal].NativeType; }

    public bool TryGetOrdinal(string name, out int ordinal)
    {
        EnsureNotDisposed();
        return _ordinals.TryGetValue(name, out ordinal);
    }

    public DatabaseColumnValue GetColumn(int ordinal)
    {
        EnsureNotDisposed();
        if (_rowIndex < 0 || _rowIndex >= _rows.Count)
            throw new DatabaseProviderException("No current row.");
        // The ordinal is not range-checked here; an out-of-range value fails on array indexing.
        return _rows[_rowIndex][ordinal];
    }

    public void Dispose() { _disposed = true; }

    private void EnsureNotDisposed()
    {
        if (_disposed)
            throw new DatabaseProviderException("RecordSet is closed.");
    }
}
