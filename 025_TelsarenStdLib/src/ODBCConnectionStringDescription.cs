/*
 * Turns an ODBC connection string into a short label. A DSN wins over a Driver, and if neither is
 * found the label is generic. SplitSegments cuts the string on semicolons outside braces and
 * quotes, TryGetKeyword matches each segment's key case-insensitively, and NormaliseValue strips
 * the value's outer wrapping. For example, "Driver={SQL Server};Server=x" yields "ODBC driver SQL
 * Server".
 */
namespace Telsaren.StdLib;

using System.Collections.Generic;

internal static class ODBCConnectionStringDescription
{
    public static string Describe(string connectionString)
    {
        // DSN is tried first, so a string that names both a DSN and a Driver is labelled by its
        // DSN.
        if (TryGetKeyword(connectionString, "DSN", out string dsn))
        {
            return $"ODBC DSN {dsn}";
        }

        return TryGetKeyword(connectionString, "Driver", out string driver)
            ? $"ODBC driver {driver}"
            : "ODBC connection";
    }

    internal static bool TryGetKeyword(
        string connectionString,
        string keyword,
        out string value)
    {
        // The first segment whose key matches decides the result. A later duplicate is never
        // reached, even when the first one's value is blank.
        foreach (string segment in SplitSegments(connectionString))
        {
            int equals = segment.IndexOf('=');

            if (equals < 0)
            {
                continue;
            }

            // The split is at the first '=', so a value may itself contain '=' characters.
            string key = segment[..equals].Trim();

            if (!key.Equals(keyword, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            value = NormaliseValue(segment[(equals + 1)..]);
            // A key that is present but blank yields false, and value still holds the normalised
            // text.
            return !string.IsNullOrWhiteSpace(value);
        }

        value = "";
        return false;
    }

    private static IEnumerable<string> SplitSegments(string connectionString)
    {
        int start = 0;
        bool inBraces = false;
        bool inSingleQuote = false;
        bool inDoubleQuote = false;

        // The three flags track whether the scan is inside braces or quotes, where a semicolon
        // does not end a segment.
        for (int index = 0; index < connectionString.Length; index++)
        {
            char current = connectionString[index];

            switch (current)
            {
                case '{' when !inSingleQuote && !inDoubleQuote:
                    inBraces = true;
                    break;

                // Inside braces, "}}" is an escaped brace. Skipping both characters here, ahead of
                // the closing-brace case, keeps it from ending the braced value.
                case '}' when
                    inBraces &&
                    index + 1 < connectionString.Length &&
                    connectionString[index + 1] == '}':
                    index++;
                    break;

                case '}' when !inSingleQuote && !inDoubleQuote:
                    inBraces = false;
                    break;

                // A doubled quote is an escaped quote and leaves the quote state unchanged. A
                // single one toggles it.
                case '\'' when !inBraces && !inDoubleQuote:
                    if (index + 1 < connectionString.Length &&
                        connectionString[index + 1] == '\'')
                    {
                        index++;
                    }
                    else
                    {
                        inSingleQuote = !inSingleQuote;
                    }
                    break;

                case '"' when !inBraces && !inSingleQuote:
                    if (index + 1 < connectionString.Length &&
                        connectionString[index + 1] == '"')
                    {
                        index++;
                    }
                    else
                    {
                        inDoubleQuote = !inDoubleQuote;
                    }
                    break;

                case ';' when !inBraces && !inSingleQuote && !inDoubleQuote:
                    // Empty segments are dropped, so "A=1;;B=2" yields only "A=1" and "B=2".
                    if (index > start)
                    {
                        yield return connectionString[start..index];
                    }

                    start = index + 1;
                    break;
            }
        }

        // Text after the last semicolon, or the whole string if it has none, forms the final
        // segment.
        if (start < connectionString.Length)
        {
            yield return connectionString[start..];
        }
    }

    private static string NormaliseValue(string rawValue)
    {
        string value = rawValue.Trim();

        if (value.Length >= 2)
        {
            if (value[0] == '{' && value[^1] == '}')
            {
                // Braced values also turn "}}" back into "}". Quoted values are only unwrapped,
                // and doubled quotes inside them stay as they are.
                value = value[1..^1].Replace("}}", "}");
            }
            else if ((value[0] == '"' && value[^1] == '"') ||
                     (value[0] == '\'' && value[^1] == '\''))
            {
                value = value[1..^1];
            }
        }

        return value.Trim();
    }
}
