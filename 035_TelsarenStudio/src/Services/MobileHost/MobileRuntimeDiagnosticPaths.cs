/*
 * Rewrites an executable in place so that embedded strings beginning with a fixed absolute path
 * prefix begin with a portable prefix of identical byte length instead, leaving the file size and
 * all other bytes unchanged. Normalise scans the whole file, replaces only matches that look like
 * C source or header references, and writes the file back only when it made at least one
 * replacement.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Telsaren.Studio.Services.MobileHost;

internal static class MobileRuntimeDiagnosticPaths
{
    /// <summary>
    /// Both prefixes are 35 ASCII bytes. The portable one reaches that width with a doubled slash
    /// and six "./" segments, which do not change the directory it names.
    /// </summary>
    private static readonly byte[] VendorPrefix = Encoding.ASCII.GetBytes("/Users/runner/work/1/s/src/runtime/");
    private static readonly byte[] PortablePrefix = Encoding.ASCII.GetBytes(
        "vendor/dotnet-runtime/" + "/" + string.Concat(Enumerable.Repeat("./", 6)));

    internal static int Normalise(string executablePath)
    {
        // Equal widths let the prefix be overwritten without shifting later bytes. A mismatch
        // throws before the file is read.
        if (VendorPrefix.Length != PortablePrefix.Length)
            throw new InvalidOperationException(
                "The runtime diagnostic replacement must preserve byte widths.");

        var bytes = File.ReadAllBytes(executablePath);
        var offset = 0;
        var replacements = 0;
        while (offset < bytes.Length)
        {
            var found = bytes.AsSpan(offset).IndexOf(VendorPrefix);
            if (found < 0) break;
            var start = offset + found;
            // offset moves past the match before any check, so a rejected candidate is not found
            // again.
            offset = start + VendorPrefix.Length;
            // Only a match at the file start or right after a NUL byte counts, that is, at the
            // start of a NUL-terminated string.
            if (start > 0 && bytes[start - 1] != 0) continue;
            var terminator = bytes.AsSpan(offset).IndexOf((byte)0);
            // The rest of the string must end at a NUL within 512 bytes after the prefix.
            if (terminator < 0 || terminator > 512) continue;
            var embeddedPath = Encoding.ASCII.GetString(bytes, offset, terminator);
            // The text before the first colon must end in .c or .h, and the whole remainder may
            // hold only ASCII letters, digits and - . / : _; for example, "a/b.c:120" qualifies
            // and "a/b.cs" does not.
            var suffix = embeddedPath.Split(':')[0];
            if (embeddedPath.Any(character =>
                    !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '/' or ':' or '_')) ||
                (!suffix.EndsWith(".c", StringComparison.Ordinal) &&
                 !suffix.EndsWith(".h", StringComparison.Ordinal))) continue;
            PortablePrefix.CopyTo(bytes, start);
            replacements++;
        }

        // Returns the number of replacements made; zero leaves the file untouched.
        if (replacements != 0) File.WriteAllBytes(executablePath, bytes);
        return replacements;
    }
}
