/*
 * Writes a report's method list as CSV text: one header row, then one row per method in report
 * order. Text fields are quoted, and numbers use the invariant culture, so the decimal separator
 * is always '.'. Times are given in milliseconds.
 */
using System.Globalization;
using System.Text;

namespace Telsaren.Profiler;

public static class ProfileExport
{
    public static string ToCsv(ProfileReport report)
    {
        var csv = new StringBuilder();
        csv.AppendLine("Method,Kind,Calls,TotalMilliseconds,SelfMilliseconds,AverageMilliseconds,SelfPercentage");
        foreach (var method in report.Methods)
        {
            Append(csv, method.DisplayName);
            csv.Append(',');
            Append(csv, method.Kind.ToString());
            csv.Append(',').Append(method.CallCount.ToString(CultureInfo.InvariantCulture));
            // "0.######" keeps up to six decimals and drops trailing zeros, so 1.5 ms becomes
            // "1.5" and 2 ms becomes "2".
            csv.Append(',').Append(method.TotalTime.TotalMilliseconds.ToString("0.######", CultureInfo.InvariantCulture));
            csv.Append(',').Append(method.SelfTime.TotalMilliseconds.ToString("0.######", CultureInfo.InvariantCulture));
            csv.Append(',').Append(method.AverageTime.TotalMilliseconds.ToString("0.######", CultureInfo.InvariantCulture));
            csv.Append(',').Append(method.Percentage.ToString("0.######", CultureInfo.InvariantCulture));
            csv.AppendLine();
        }
        return csv.ToString();
    }

    /// <summary>
    /// Every text value is wrapped in quotes and any embedded quote is doubled, so a comma or quote
    /// in a name stays in one field; a"b is written as "a""b".
    /// </summary>
    private static void Append(StringBuilder csv, string value) =>
        csv.Append('"').Append(value.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
}
