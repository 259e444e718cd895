/*
 * Works on slash-separated logical folder paths held as plain strings, where "" is the root.
 * Comparisons for descendants and renames ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Models;

public static class FolderHelper
{
    public static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";

        // Trimming segments and dropping empty ones turns " a / /b/" into "a/b".
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? "" : string.Join("/", parts);
    }

    public static string GetParent(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var idx = path.LastIndexOf('/');
        return idx >= 0 ? path[..idx] : "";
    }

    public static string GetLeafName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var idx = path.LastIndexOf('/');
        return idx >= 0 ? path[(idx + 1)..] : path;
    }

    /// <summary>
    /// An empty ancestor is the root, so any non-empty path descends from it. Otherwise the
    /// character right after the prefix must be '/', so "ab" is not a descendant of "a" but "a/b"
    /// is.
    /// </summary>
    public static bool IsDescendantOf(string? path, string? ancestor)
    {
        if (string.IsNullOrEmpty(ancestor))
            return !string.IsNullOrEmpty(path);
        return path!.Length > ancestor.Length
            && path.StartsWith(ancestor, StringComparison.OrdinalIgnoreCase)
            && path[ancestor.Length] == '/';
    }

    /// <summary>
    /// Rewrites <paramref name="path"/> when it is <paramref name="oldPrefix"/>
    /// or a descendant of it, replacing the prefix with <paramref name="newPrefix"/>.
    /// Comparison is ordinal <see cref="StringComparison.OrdinalIgnoreCase"/>.
    /// </summary>
    public static string RenameFolderPrefix(string? path, string? oldPrefix, string? newPrefix)
    {
        // An exact match is replaced whole; a descendant keeps its tail, so with old "a" and new
        // "x", "A/b" becomes "x/b", while "ab" is returned unchanged.
        if (string.Equals(path, oldPrefix, StringComparison.OrdinalIgnoreCase))
            return newPrefix!;
        if (IsDescendantOf(path, oldPrefix))
            return newPrefix + path![oldPrefix!.Length..];
        return path!;
    }

    /// <summary>
    /// Every slash ends one ancestor, so "a/b/c" gives ["a", "a/b"], outermost first; the path
    /// itself and the root are left out.
    /// </summary>
    public static List<string> GetAncestors(string? path)
    {
        var ancestors = new List<string>();
        if (string.IsNullOrEmpty(path)) return ancestors;
        var idx = 0;
        while ((idx = path.IndexOf('/', idx)) >= 0)
        {
            ancestors.Add(path[..idx]);
            idx++;
        }
        return ancestors;
    }
}
