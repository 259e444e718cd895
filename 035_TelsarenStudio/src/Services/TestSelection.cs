/*
 * Narrows the discovered tests to those whose fully qualified name matches at least one glob,
 * keeping their order. A null or empty glob list selects everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Telsaren.Testing;

namespace Telsaren.Studio.Services;

/// <summary>
/// Studio-side deterministic filtering on FullyQualifiedName. Patterns are
/// simple *, ? globs and compile to an anchored, case-insensitive .NET Regex.
/// </summary>
public static class TestSelection
{
    public static IReadOnlyList<TestDescriptor> Filter(
        IEnumerable<TestDescriptor> tests,
        IReadOnlyList<string>? globs)
    {
        var allTests = tests.ToList();
        if (globs == null || globs.Count == 0)
            return allTests;

        // All globs compile before filtering, so one blank glob throws even when the others are
        // valid.
        var patterns = globs.Select(CreateRegex).ToArray();
        return allTests.Where(test =>
            patterns.Any(pattern => pattern.IsMatch(test.FullyQualifiedName))).ToList();
    }

    private static Regex CreateRegex(string glob)
    {
        if (string.IsNullOrWhiteSpace(glob))
            throw new ArgumentException("A test filter cannot be empty.", nameof(glob));
        // Escaping first and then restoring only the escaped * and ? keeps every other character
        // literal. Math.*Add? becomes ^Math\..*Add.$, which matches Math.Tests.Adds in any case.
        var pattern = "^" + Regex.Escape(glob.Trim()).Replace("\\*", ".*", StringComparison.Ordinal).Replace("\\?", ".", StringComparison.Ordinal) + "$";
        return new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}
