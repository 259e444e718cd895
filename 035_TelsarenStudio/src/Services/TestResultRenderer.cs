/*
 * Prints a plain-text test report: a header with the discovered count, and one aligned row per
 * result followed by its failure details or skip reason. Captured output is added when verbose,
 * then a totals line and any infrastructure failure. WriteHuman drives the loop and hands failure
 * detail to WriteFailure, which relies on WriteLocation for source positions.
 */
using System;
using System.Linq;
using System.IO;
using Telsaren.Testing;

namespace Telsaren.Studio.Services;

/// <summary>
/// Deterministic human-readable renderer for test run results.
/// </summary>
public static class TestResultRenderer
{
    public static void WriteHuman(
        TextWriter writer,
        string projectName,
        int discoveredCount,
        TestRunSummary summary,
        bool verbose = false)
    {
        // A count of exactly one prints test, and any other count, including zero, prints tests.
        writer.WriteLine($"Testing {projectName} ({discoveredCount} {(discoveredCount == 1 ? "test" : "tests")})");
        foreach (var result in summary.Results)
        {
            var label = StatusLabel(result.Status);
            // The widths are minimums: a label longer than five characters, such as CANCEL, or a
            // longer name pushes the later columns right instead of being cut.
            writer.WriteLine($"{label,-5} {result.DisplayName,-54} {FormatDuration(result.Duration),8}");

            // Failure detail is printed for every status except Passed, Skipped and NotRun, so
            // Cancelled results get it too.
            if (result.Status is not (TestResultStatus.Passed or TestResultStatus.Skipped or TestResultStatus.NotRun))
                WriteFailure(writer, result);
            else if (result.Status == TestResultStatus.Skipped && !string.IsNullOrWhiteSpace(result.SkipReason))
                writer.WriteLine("      " + result.SkipReason);

            if (verbose)
            {
                foreach (var output in result.Output ?? [])
                {
                    writer.Write($"      [{output.Kind}] {output.Text}");
                    // A newline is added only when the text lacks one, so each output entry ends
                    // on its own line without doubling line breaks.
                    if (!output.Text.EndsWith('\n') && !output.Text.EndsWith('\r'))
                        writer.WriteLine();
                }
            }
        }

        var passed = summary.Results.Count(result => result.Status == TestResultStatus.Passed);
        var failed = summary.Results.Count(result => result.Status == TestResultStatus.Failed);
        // Timeouts count as errors. Cancelled and NotRun results appear in none of the four
        // totals.
        var errors = summary.Results.Count(result => result.Status is TestResultStatus.Error or TestResultStatus.TimedOut);
        var skipped = summary.Results.Count(result => result.Status == TestResultStatus.Skipped);
        writer.WriteLine();
        // Invariant culture keeps the decimal point fixed, and 1.234 s prints as 1.23.
        writer.WriteLine($"{passed} passed, {failed} failed, {errors} errors, {skipped} skipped in {summary.Duration.TotalSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} s");
        if (!string.IsNullOrWhiteSpace(summary.InfrastructureFailure))
            writer.WriteLine("Infrastructure failure: " + summary.InfrastructureFailure);
    }

    public static void WriteFailure(TextWriter writer, TestResult result)
    {
        if (result.Failure is { } failure)
        {
            if (!string.IsNullOrWhiteSpace(failure.UserMessage))
                writer.WriteLine("      " + failure.UserMessage);
            // Expected and Actual are checked only for null, so an empty string still prints its
            // line.
            if (failure.Expected != null)
                writer.WriteLine("      Expected: " + failure.Expected);
            if (failure.Actual != null)
                writer.WriteLine("      Actual:   " + failure.Actual);
            if (!string.IsNullOrWhiteSpace(failure.Difference))
                writer.WriteLine("      " + failure.Difference);
            WriteLocation(writer, failure.Location.File, failure.Location.Line, failure.Location.Column);
        }

        if (result.Exception is { } exception)
        {
            writer.WriteLine($"      {exception.Type}: {exception.Message}");
            WriteLocation(writer, exception.Location.File, exception.Location.Line, exception.Location.Column);
            // Only the first 16 stack frames are printed.
            foreach (var frame in exception.StackFrames.Take(16))
                writer.WriteLine($"      at {frame.Name} ({frame.File}:{frame.Line})");
        }

        if (result.SecondaryException is { } secondary)
        {
            writer.WriteLine($"      TearDown: {secondary.Type}: {secondary.Message}");
        }
    }

    private static void WriteLocation(TextWriter writer, string file, int line, int column)
    {
        // A line of zero or less means no location, so nothing is printed.
        if (line > 0)
            writer.WriteLine($"      at {file}:{line}:{column}");
    }

    /// <summary>
    /// Error, and any status not listed here, falls back to ERROR.
    /// </summary>
    private static string StatusLabel(TestResultStatus status) => status switch
    {
        TestResultStatus.Passed => "PASS",
        TestResultStatus.Failed => "FAIL",
        TestResultStatus.Skipped => "SKIP",
        TestResultStatus.TimedOut => "TIME",
        TestResultStatus.Cancelled => "CANCEL",
        TestResultStatus.NotRun => "NOTRUN",
        _ => "ERROR"
    };

    private static string FormatDuration(TimeSpan duration)
    {
        // Under one second, whole milliseconds are printed with negatives clamped to zero, so 12.6
        // ms prints 13 ms and 999.6 ms prints 1000 ms. From one second on, seconds are printed to
        // two places, so 1500 ms prints 1.50 s.
        if (duration.TotalMilliseconds < 1_000)
            return $"{Math.Max(0, duration.TotalMilliseconds):0} ms";
        return $"{duration.TotalSeconds:0.00} s";
    }
}
