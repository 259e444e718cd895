/*
 * Exposes an OdbcDataReader through the result-set interface, turning driver nulls and types into
 * the library's column value and type forms. The optional owner, such as the command created by
 * Select, is disposed right after the reader, so it lives as long as the result set. After
 * Dispose, every member other than Dispose throws. Only Read routes driver errors through
 * ODBCDatabaseErrors.Wrap.
 */
using System.Data.Odbc;

namespace Telsaren.StdLib;

internal sealed class ODBCResultSet : IDatabaseResultSet
{
    private readonly OdbcDataReader _reader;
    private readonly IDisposable? _owner;
    private readonly string _query;
    private bool _disposed;

    public ODBCResultSet(OdbcDataReader reader, IDisposable? owner, string query)
    {
        _reader = reader;
        _owner = owner;
        _query = query;
    }

    public int FieldCount
    {
        get
        {
            EnsureNotDisposed();
            return _reader.FieldCount;
        }
    }

    public bool Read()
    {
        EnsureNotDisposed();
        return ODBCDatabaseErrors.Wrap(() => _reader.Read(), _query);
    }

    public string GetName(int ordinal)
    {
        EnsureNotDisposed();
        return _reader.GetName(ordinal);
    }

    public DatabaseColumnType GetColumnType(int ordinal)
    {
        EnsureNotDisposed();
        // The mapping combines the driver's type name with the CLR field type, which is null when
        // the driver cannot report it.
        return DatabaseColumnTypeMapper.FromProvider(GetColumnNativeType(ordinal), TryGetFieldType(ordinal));
    }

    public string GetColumnNativeType(int ordinal)
    {
        EnsureNotDisposed();
        // A null type name from the driver becomes "".
        return _reader.GetDataTypeName(ordinal) ?? "";
    }

    public bool TryGetOrdinal(string name, out int ordinal)
    {
        EnsureNotDisposed();
        try
        {
            // An unknown name surfaces as false with ordinal -1 instead of an exception.
            ordinal = _reader.GetOrdinal(name);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
        {
            ordinal = -1;
            return false;
        }
    }

    public DatabaseColumnValue GetColumn(int ordinal)
    {
        EnsureNotDisposed();
        // Nulls come back as a null value with IsNull set, never as DBNull.Value.
        bool isNull = _reader.IsDBNull(ordinal);
        return new DatabaseColumnValue(
            isNull ? null : _reader.GetValue(ordinal),
            _reader.GetName(ordinal),
            isNull);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _reader.Dispose();
        _owner?.Dispose();
        _disposed = true;
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
            throw new DatabaseProviderException("RecordSet is closed.", _query);
    }

    private Type? TryGetFieldType(int ordinal)
    {
        try { return _reader.GetFieldType(ordinal); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        { return null; }
    }
}
