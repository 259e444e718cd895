/*
 * Converts exceptions thrown by a database action into DatabaseProviderException carrying the
 * query text, a numeric code, the SQLSTATE and a connection-failure flag. The void overload runs
 * through the generic one by returning a dummy 0, so both classify errors the same way; exceptions
 * of types not listed here propagate unchanged.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Npgsql;

namespace Telsaren.StdLib;

internal static class PostgreSQLDatabaseErrors
{
    public static T Wrap<T>(Func<T> action, string? query = null)
    {
        try
        {
            return action();
        }
        catch (DatabaseProviderException)
        {
            // Rethrown as is so nested Wrap calls and errors raised inside the action are not
            // wrapped twice.
            throw;
        }
        catch (PostgresException e)
        {
            // Server errors take their numeric code from the SQLSTATE digits, when all five are
            // digits.
            throw new DatabaseProviderException(
                e.MessageText,
                query,
                ParseSqlState(e.SqlState),
                e,
                e.SqlState,
                IsConnectionFailure(e.SqlState));
        }
        catch (NpgsqlException e)
        {
            // Client-side Npgsql errors count as connection failures by SQLSTATE or by a network
            // cause.
            throw new DatabaseProviderException(
                e.Message,
                query,
                e.ErrorCode,
                e,
                e.SqlState,
                DatabaseConnectionFailure.HasConnectionSqlState(e.SqlState) ||
                DatabaseConnectionFailure.HasNetworkCause(e));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or TimeoutException)
        {
            throw new DatabaseProviderException(
                ex.Message,
                query,
                0,
                ex,
                null,
                false);
        }
    }

    public static void Wrap(Action action, string? query = null)
    {
        Wrap<int>(() =>
        {
            action();
            return 0;
        }, query);
    }

    /// <summary>
    /// NumberStyles.None accepts digits only: "23505" gives 23505, while "57P01", null or text with
    /// a sign gives 0.
    /// </summary>
    private static int ParseSqlState(string? sqlState)
        => int.TryParse(sqlState, NumberStyles.None, CultureInfo.InvariantCulture, out var code)
            ? code
            : 0;

    /// <summary>
    /// The 57P01 to 57P04 SQLSTATEs are PostgreSQL's shutdown, cannot-connect-now and
    /// database-dropped errors.
    /// </summary>
    internal static bool IsConnectionFailure(string? sqlState)
        => DatabaseConnectionFailure.HasConnectionSqlState(sqlState) ||
           sqlState is "57P01" or "57P02" or "57P03" or "57P04";
}
