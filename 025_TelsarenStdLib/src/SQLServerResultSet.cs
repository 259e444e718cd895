/*
 * Exposes an open SqlDataReader as an IDatabaseResultSet, passing through row reads and column
 * metadata and returning each value together with its column name and null flag. It can own one
 * disposable, which is the command created by the connection's Select or TableColumns, and
 * releases it along with the reader. Prepared statements pass none, so their command survives.
 * After Dispose, every member except Dispose throws.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Telsaren.StdLib;

internal sealed class SQLServerResultSet : IDatabaseResultSet
{
    private readonly SqlDataReader _reader;
    private readonly IDisposable? _owner;
    private readonly string _query;
    private bool _disposed;

    public SQLServerResultSet(SqlDataReader reader, IDisposable? owner, string query)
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
        return SQLServerDatabaseErrors.Wrap(() => _reader.Read(), _query);
    }

    public string GetName(int ordinal)
    {
        EnsureNotDisposed();
        return _reader.GetName(ordinal);
    }

    public DatabaseColumnType GetColumnType(int ordinal)
    {
        EnsureNotDisposed();
        // The provider type name is passed together with the CLR field type, which is null when
        // the reader cannot supply it.
        return DatabaseColumnTypeMapper.FromProvider(GetColumnNativeType(ordinal), TryGetFieldType(ordinal));
    }

    public string GetColumnNativeType(int ordinal)
    {
        EnsureNotDisposed();
        // Returns names such as nvarchar or int.
        return _reader.GetDataTypeName(ordinal) ?? "";
    }

    public bool TryGetOrdinal(string name, out int ordinal)
    {
        EnsureNotDisposed();
        try
        {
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
        bool isNull = _reader.IsDBNull(ordinal);
        // SQL NULL comes back as a null value with isNull set, never as DBNull.
        object? value = isNull ? null : _reader.GetValue(ordinal);
        return new DatabaseColumnValue(value, _reader.GetName(ordinal), isNull);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The reader is disposed before the command it came from, and the flag makes a repeated
        // Dispose do nothing.
        _reader.Dispose();
        _owner?.Dispose();
        _disposed = true;
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
        {
            throw new DatabaseProviderException("RecordSet is closed.", _query);
        }
    }

    private Type? TryGetFieldType(int ordinal)
    {
        try
        {
            return _reader.GetFieldType(ordinal);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }
}
