/*
 * Presents an open Npgsql data reader as IDatabaseResultSet, moving forward one row at a time
 * through Read. When constructed with an owner, usually the command that produced the reader,
 * disposing the result set also disposes that owner, which is how one-shot Select and TableColumns
 * release their commands. Every member except Dispose throws once the result set is disposed.
 */
using System;
using Npgsql;

namespace Telsaren.StdLib;

internal sealed class PostgreSQLResultSet : IDatabaseResultSet
{
    private readonly NpgsqlDataReader _reader;
    /// <summary>
    /// Null for prepared-statement results, whose command must outlive the reader.
    /// </summary>
    private readonly IDisposable? _owner;
    private readonly string _query;
    private bool _disposed;

    public PostgreSQLResultSet(NpgsqlDataReader reader, IDisposable? owner, string query)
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
        // Only Read goes through Wrap; the other accessors let provider exceptions through
        // unchanged.
        return PostgreSQLDatabaseErrors.Wrap(() => _reader.Read(), _query);
    }

    public string GetName(int ordinal)
    {
        EnsureNotDisposed();
        return _reader.GetName(ordinal);
    }

    public DatabaseColumnType GetColumnType(int ordinal)
    {
        EnsureNotDisposed();
        // The mapper receives the native type name and the CLR field type, which is null when the
        // reader cannot supply it.
        return DatabaseColumnTypeMapper.FromProvider(
            GetColumnNativeType(ordinal),
            TryGetFieldType(ordinal));
    }

    public string GetColumnNativeType(int ordinal)
    {
        EnsureNotDisposed();
        return _reader.GetDataTypeName(ordinal) ?? "";
    }

    public bool TryGetOrdinal(string name, out int ordinal)
    {
        EnsureNotDisposed();
        try
        {
            // A name the reader cannot find yields false with ordinal -1 instead of an exception.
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
        var isNull = _reader.IsDBNull(ordinal);
        // SQL NULL becomes a null value with isNull set, never DBNull.
        var value = isNull ? null : _reader.GetValue(ordinal);
        return new DatabaseColumnValue(value, _reader.GetName(ordinal), isNull);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The reader is disposed before its owner, since it reads from the owner's command.
        _reader.Dispose();
        _owner?.Dispose();
        _disposed = true;
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
        {
            throw new DatabaseProviderException(
                "RecordSet is closed.",
                _query,
                0,
                null,
                null,
                false);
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
