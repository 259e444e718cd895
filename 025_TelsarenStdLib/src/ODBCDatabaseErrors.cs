/*
 * Turns exceptions raised during ODBC database work into DatabaseProviderException, attaching the
 * query text when given. The generic Wrap runs the delegate, and the void overload goes through
 * it. ODBC errors carry the first error's native code and SQLState plus a connection-failure flag.
 * Runtime load, argument, invalid-operation and timeout errors get code 0, and other exceptions
 * pass through unchanged.
 */
using System;
using System.Data.Odbc;

namespace Telsaren.StdLib;

internal static class ODBCDatabaseErrors
{
    public static T Wrap<T>(Func<T> action, string query = null)
    {
        try
        {
            return action();
        }
        catch (DatabaseProviderException)
        {
            // Rethrowing as-is keeps an already translated error from being wrapped a second time.
            throw;
        }
        catch (OdbcException ex)
        {
            int nativeErrorCode = 0;
            string sqlState = "";
            // An empty Errors collection leaves code 0 and an empty state, which becomes null
            // below.
            if (ex.Errors.Count > 0)
            {
                nativeErrorCode = ex.Errors[0].NativeError;
                sqlState = ex.Errors[0].SQLState ?? "";
            }
            throw new DatabaseProviderException(ex.Message, query, nativeErrorCode, ex, string.IsNullOrWhiteSpace(sqlState) ? null : sqlState, DatabaseConnectionFailure.HasConnectionSqlState(sqlState) || DatabaseConnectionFailure.HasNetworkCause(ex));
        }
        catch (Exception ex) when (IsRuntimeLoadFailure(ex))
        {
            throw new DatabaseProviderException("ODBC provider runtime failed to load: " + ex.Message, query, 0, ex, ex.GetType().Name, false);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is TimeoutException)
        {
            throw new DatabaseProviderException(ex.Message, query, 0, ex, null, false);
        }
    }

    public static void Wrap(Action action, string query = null)
    {
        // The dummy 0 result only lets the action fit the Func<T> overload.
        Wrap(() => { action(); return 0; }, query);
    }

    private static bool IsRuntimeLoadFailure(Exception ex)
    {
        return ex is PlatformNotSupportedException
            || ex is DllNotFoundException
            || ex is EntryPointNotFoundException
            || ex is TypeLoadException;
    }
}
