/*
 * Maps a column to a DatabaseColumnType category, first from the provider's native type name and
 * otherwise from the CLR field type. The native name is trimmed and lowercased, and its base name
 * is matched against fixed keyword sets. If no set matches, two broader checks run on the whole
 * lowercased name. A null, blank or unmatched name falls through to the field type. The result is
 * Unknown when neither input gives a category.
 */
using System;
using System.IO;

namespace Telsaren.StdLib;

internal static class DatabaseColumnTypeMapper
{
    public static DatabaseColumnType FromProvider(
        string? nativeTypeName,
        Type? fieldType)
    {
        // A null name becomes empty, which skips every native check, so only the field type
        // decides.
        var trimmed = nativeTypeName?.Trim() ?? "";
        if (trimmed.Length > 0)
        {
            var normalized = trimmed.ToLowerInvariant();
            // For example, " VARCHAR(255) " normalizes to "varchar(255)", whose base name
            // "varchar" maps to String.
            var baseName = ExtractBaseName(normalized);

            if (baseName is "bool" or "boolean" or "bit")
                return DatabaseColumnType.Boolean;
            if (baseName is "tinyint" or "smallint" or "mediumint" or "int" or
                "integer" or "bigint" or "serial" or "bigserial" or "int2" or "int4" or "int8")
                return DatabaseColumnType.Integer;
            if (baseName is "float" or "double" or "real" or "float4" or "float8")
                return DatabaseColumnType.Double;
            if (baseName is "decimal" or "numeric" or "money" or "smallmoney" or "number" or "currency")
                return DatabaseColumnType.Decimal;
            if (baseName is "date" or "datetime" or "datetime2" or "timestamp" or "timestamptz" or
                "timetz" or "time" or "smalldatetime" or "datetimeoffset" or "year")
                return DatabaseColumnType.DateTime;
            if (baseName is "blob" or "tinyblob" or "mediumblob" or "longblob" or "binary" or
                "varbinary" or "bytea" or "raw" or "image" or "rowversion")
                return DatabaseColumnType.Blob;
            if (baseName is "char" or "varchar" or "nchar" or "nvarchar" or "text" or "tinytext" or
                "mediumtext" or "longtext" or "clob" or "json" or "jsonb" or "xml" or "uuid" or
                "uniqueidentifier" or "character" or "string" or "name" or "citext")
                return DatabaseColumnType.String;

            // These checks use the whole normalized name because the base name of "unsigned big
            // int" would be just "unsigned", which matches no set.
            if (normalized.StartsWith("unsigned big int", StringComparison.Ordinal))
                return DatabaseColumnType.Integer;
            // Runs only after the exact sets fail. For example, "native character(70)" has base
            // "native", but the whole name contains "char", so it maps to String.
            if (normalized.Contains("char", StringComparison.Ordinal) ||
                normalized.Contains("text", StringComparison.Ordinal))
                return DatabaseColumnType.String;
        }

        return FromFieldType(fieldType);
    }

    private static DatabaseColumnType FromFieldType(Type? fieldType)
    {
        // A DBNull field type is treated the same as no type at all.
        if (fieldType == null || fieldType == typeof(DBNull))
            return DatabaseColumnType.Unknown;
        // This unwraps int? to int, so nullable and plain types map alike.
        fieldType = Nullable.GetUnderlyingType(fieldType) ?? fieldType;

        if (fieldType == typeof(bool))
            return DatabaseColumnType.Boolean;
        if (fieldType == typeof(string) || fieldType == typeof(char) || fieldType == typeof(Guid))
            return DatabaseColumnType.String;
        // IsAssignableFrom makes any Stream subclass count as Blob.
        if (fieldType == typeof(byte[]) || typeof(Stream).IsAssignableFrom(fieldType))
            return DatabaseColumnType.Blob;
        if (fieldType == typeof(float) || fieldType == typeof(double))
            return DatabaseColumnType.Double;
        if (fieldType == typeof(decimal))
            return DatabaseColumnType.Decimal;
        // TimeSpan and TimeOnly are grouped under DateTime along with the date types.
        if (fieldType == typeof(DateTime) || fieldType == typeof(DateTimeOffset) ||
            fieldType == typeof(TimeSpan) || fieldType == typeof(DateOnly) || fieldType == typeof(TimeOnly))
            return DatabaseColumnType.DateTime;
        if (fieldType == typeof(byte) || fieldType == typeof(sbyte) || fieldType == typeof(short) ||
            fieldType == typeof(ushort) || fieldType == typeof(int) || fieldType == typeof(uint) ||
            fieldType == typeof(long) || fieldType == typeof(ulong))
            return DatabaseColumnType.Integer;

        // Any type not listed above, such as object, ends here.
        return DatabaseColumnType.Unknown;
    }

    private static string ExtractBaseName(string nativeTypeName)
    {
        // Defaults to the full length, so a name with no space, tab or parenthesis is kept whole.
        var endOfBaseName = nativeTypeName.Length;
        for (var i = 0; i < nativeTypeName.Length; i++)
        {
            var c = nativeTypeName[i];
            if (c is ' ' or '(' or '\t')
            {
                endOfBaseName = i;
                break;
            }
        }

        // Only the ends are trimmed. For example, "[nvarchar](50)" cuts to "[nvarchar]" and then
        // becomes "nvarchar".
        return nativeTypeName[..endOfBaseName].Trim('"', '`', '[', ']');
    }
}
