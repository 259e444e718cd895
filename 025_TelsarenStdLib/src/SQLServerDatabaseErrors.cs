/*
 * Runs database calls and turns SQL Server client failures into DatabaseProviderException, keeping
 * the query text and, where known, the error number. SqlException errors are also flagged as
 * connection failures or not, and failures to load the provider runtime get their own message and
 * type name. Exception types not listed here pass through unwrapped.
 */
namespace Telsaren.StdLib;

internal static class SQLServerDatabaseErrors
{
    public static T Wrap<T>(Func<T> action, string? query = null)
    {
        try
        {
            return action();
        }
        catch (DatabaseProviderException)
        {
            throw;
        }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        {
            throw new DatabaseProviderException(ex.Message, query, ex.Number, ex, isConnectionFailure: IsConnectionFailure(ex.Class, ex.Number, ex));
        }
        catch (Exception ex) when (IsProviderRuntimeException(ex))
        {
            throw new DatabaseProviderException(FormatProviderRuntimeMessage(ex), query, exception: ex, providerExceptionType: ex.GetType().Name);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or TimeoutException)
        {
            throw new DatabaseProviderException(ex.Message, query, exception: ex);
        }
    }

    public static void Wrap(Action action, string? query = null)
    {
        // The void overload reuses the generic one by returning a throwaway 0.
        _ = Wrap(() =>
        {
            action();
            return 0;
        }, query);
    }

    private static bool IsProviderRuntimeException(Exception ex)
        => ex is TypeLoadException or TypeInitializationException or BadImageFormatException or FileLoadException;

    /// <summary>
    /// Any one test is enough: class 10 with number 53 is true through the number list, and class
    /// 20 is true whatever the number.
    /// </summary>
    internal static bool IsConnectionFailure(byte errorClass, int errorNumber, Exception? exception = null)
        => errorClass >= 20 ||
           errorNumber is -1 or 2 or 20 or 53 or 64 or 233 or 10053 or 10054 or 10060 or 11001 ||
           DatabaseConnectionFailure.HasNetworkCause(exception);

    private static string FormatProviderRuntimeMessage(Exception ex)
    {
        // A blank message falls back to the exception's type name.
        var text = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
        return "SQL Server provider runtime failed to load: " + text;
    }
}
