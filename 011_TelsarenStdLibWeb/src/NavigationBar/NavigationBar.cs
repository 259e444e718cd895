/*
 * Defines immutable snapshot records for a navigation bar's item tree, and a static validator that
 * rejects snapshots breaking structure, naming, size or content rules. Validate checks the header
 * fields, then walks the tree recursively while sharing counters for item count, IDs, names and
 * text bytes. It then confirms that any selected item is actionable, and finally measures the
 * camelCase JSON encoding against a byte limit. Flatten supplies the parent-before-children order
 * used by the selection check, and every failure throws ArgumentException.
 */
using Markdig;

using Telsaren.Compiler;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Telsaren.StdLib.Web.NavigationBar;

public sealed record WebNavigationBarItemSnapshot(Guid Id, string Kind, string Name, string Text, string URL, string Symbol, bool OpenInNewTab, bool Enabled, bool Visible, string AccessibleName, IReadOnlyList<WebNavigationBarItemSnapshot> Children);
public sealed record WebNavigationBarSnapshot(int DataVersion, long Revision, Guid? SelectedItemId, IReadOnlyList<WebNavigationBarItemSnapshot> Items);
public sealed record WebNavigationBarUpdate(Guid ControlId, WebNavigationBarSnapshot Snapshot);
public sealed record WebNavigationBarSnapshotBatch(long ActivationId, IReadOnlyList<WebNavigationBarUpdate> Snapshots);

public static class WebNavigationBarValidation
{
	public const int MaximumItems = 1000;
	public const int MaximumTextBytes = 262_144;
	public const int MaximumSnapshotBytes = 524_288;
	/// <summary>
	/// Equals 2^53 − 1, the largest integer a double represents exactly.
	/// </summary>
	public const long MaximumRevision = 9_007_199_254_740_991;
	/// <summary>
	/// Symbol names are matched ordinally, so case must match the registry exactly.
	/// </summary>
	private static readonly HashSet<string> SymbolNames = SystemSymbolRegistry.All.Select(symbol => symbol.Name).ToHashSet(StringComparer.Ordinal);
	public static JsonSerializerOptions JsonOptions { get; } = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

	/// <summary>
	/// An empty name returns allowEmpty. Otherwise the name must be at most 128 characters and not
	/// a keyword, and must start with an underscore or a letter. Later characters may also be
	/// digits or non-ASCII nonspacing marks, so "_a1" passes and "1a" fails.
	/// </summary>
	public static bool IsName(string name, bool allowEmpty = true)
	{
		if (name.Length == 0) return allowEmpty;
		return name.Length <= 128 && !Lexer.IsKeyword(name) && IsNameCharacter(name[0]) && name.Skip(1).All(c => IsNameCharacter(c) || char.IsDigit(c) || c > 127 && char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark);
	}

	internal static bool IsNameCharacter(char c) => c == '_' || char.IsAsciiLetter(c) || c > 127 && char.IsLetter(c);

	/// <summary>
	/// Lazy depth-first traversal that yields each parent before its children.
	/// </summary>
	public static IEnumerable<WebNavigationBarItemSnapshot> Flatten(IEnumerable<WebNavigationBarItemSnapshot> items)
	{
		foreach (var item in items)
		{
			yield return item;
			foreach (var child in Flatten(item.Children)) yield return child;
		}
	}

	/// <summary>
	/// With designer true, empty names are rejected. With attached false, the
	/// Text-or-AccessibleName requirement is skipped.
	/// </summary>
	public static void Validate(WebNavigationBarSnapshot snapshot, bool attached = true, bool designer = false)
	{
		if (snapshot.Items is null || snapshot.DataVersion != 1 || snapshot.Revision < 1 || snapshot.Revision > MaximumRevision) throw new ArgumentException("Invalid NavigationBar data version or revision.");
		var ids = new HashSet<Guid>();
		// Comparison ignores case, so "Home" and "home" collide; empty names are never added and
		// so never count as duplicates.
		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var count = 0;
		var textBytes = 0L;
		void Walk(IReadOnlyList<WebNavigationBarItemSnapshot> items, int depth)
		{
			// Top-level items start at depth 1, so children of second-level items are walked at
			// depth 3 and any nonempty list there throws.
			if (depth > 2 && items.Count != 0) throw new ArgumentException("NavigationBar supports two item levels.");
			foreach (var item in items)
			{
				if (item is null || item.Name is null || item.Text is null || item.URL is null || item.AccessibleName is null || item.Symbol is null || item.Children is null) throw new ArgumentException("NavigationBar entries require typed nonnull content and children.");
				// The count spans all levels and rises before the remaining checks run.
				if (++count > MaximumItems) throw new ArgumentException($"NavigationBar supports at most {MaximumItems} entries.");
				if (item.Id == Guid.Empty || !ids.Add(item.Id)) throw new ArgumentException("NavigationBar item IDs must be nonempty and unique.");
				if (!IsName(item.Name, !designer) || item.Name.Length != 0 && !names.Add(item.Name)) throw new ArgumentException($"NavigationBar item '{item.Name}' has an invalid or duplicate name.");
				if (item.Text.Length > 1024 || item.AccessibleName.Length > 1024 || !LinkDestinations.IsValidWebDestination(item.URL)) throw new ArgumentException($"NavigationBar item '{item.Name}' has an invalid caption, accessible name or URL.");
				if (!SymbolNames.Contains(item.Symbol)) throw new ArgumentException($"NavigationBar item '{item.Name}' has an unknown symbol.");
				if (item.Kind == "Separator")
				{
					if (item.Text != "" || item.URL != "" || item.Symbol != "None" || item.OpenInNewTab || item.AccessibleName != "" || item.Children.Count != 0) throw new ArgumentException($"NavigationBar separator '{item.Name}' cannot have content or children.");
				}
				else
				{
					if (item.Kind != "Item") throw new ArgumentException("Unknown NavigationBar item kind.");
					// Only an item with no URL and at least one child is exempt, since it acts as
					// a group heading rather than a link.
					if (attached && (item.URL.Length != 0 || item.Children.Count == 0) && item.Text.Length == 0 && item.AccessibleName.Length == 0) throw new ArgumentException($"NavigationBar item '{item.Name}' requires Text or AccessibleName.");
				}
				// Symbol is excluded from the running UTF-8 total.
				textBytes += Encoding.UTF8.GetByteCount(item.Name) + Encoding.UTF8.GetByteCount(item.Text) + Encoding.UTF8.GetByteCount(item.URL) + Encoding.UTF8.GetByteCount(item.AccessibleName);
				if (textBytes > MaximumTextBytes) throw new ArgumentException("NavigationBar text exceeds 256 KiB.");
				Walk(item.Children, depth + 1);
			}
		}
		Walk(snapshot.Items, 1);
		// Uses the same actionable rule as the caption check: a Kind "Item" entry that has a URL
		// or has no children.
		if (snapshot.SelectedItemId is { } selected && !Flatten(snapshot.Items).Any(item => item.Id == selected && item.Kind == "Item" && (item.URL.Length != 0 || item.Children.Count == 0))) throw new ArgumentException("NavigationBar SelectedItem must identify an actionable item in this bar.");
		// Runs last, so serialization only happens for snapshots that passed every structural
		// check.
		if (JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonOptions).Length > MaximumSnapshotBytes) throw new ArgumentException("The encoded NavigationBar snapshot exceeds 512 KiB.");
	}
}
