/*
 * Converts between the JSON text stored for a segmented button and a list of SegmentedButtonItem
 * values, filling in defaults on read, leaving them out on write, and enforcing the same limits
 * both ways. Preview turns the text into a live SegmentedButtonModel for drawing, and Emit writes
 * source lines that rebuild the same state at run time. Both parse first, so bad text throws
 * FormatException before the model or the builder is touched.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.Compiler;
using Telsaren.StdLib;

namespace Telsaren.Studio.Services;

/// <summary>
/// The Segments text of a designer SegmentedButton (desktop, web or toolbar): a JSON array of
/// segments ("[]" when empty). Parse and Serialise read and write it, Preview builds the runtime
/// model the designers draw, and Emit writes the code that builds the same segments at run time.
/// </summary>
internal static class SegmentedButtonLayout
{
    /// <summary>
    /// Every member is nullable, so an absent key means its default; the JSON names are the
    /// lowercase keys that Serialise writes.
    /// </summary>
    private sealed record Segment(
        [property: JsonPropertyName("text")] string? Text,
        [property: JsonPropertyName("symbol")] string? Symbol,
        [property: JsonPropertyName("enabled")] bool? Enabled,
        [property: JsonPropertyName("selected")] bool? Selected,
        [property: JsonPropertyName("tag")] string? Tag,
        [property: JsonPropertyName("iconAsset")] string? IconAsset);

    /// <summary>
    /// Null members are left out when writing, and an unknown key makes reading fail, which Parse
    /// turns into a FormatException.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>The segments of the text; blank text has none. A fault is a FormatException.</summary>
    public static IReadOnlyList<SegmentedButtonItem> Parse(string? text)
    {
        // Blank or whitespace text means no segments; a JSON null literal also ends as an empty
        // list through the ?? below.
        if (string.IsNullOrWhiteSpace(text)) return [];
        Segment?[]? segments;
        try
        {
            segments = JsonSerializer.Deserialize<Segment?[]>(text, Options);
        }
        catch (JsonException exception)
        {
            throw new FormatException("The segments are not a valid segment list: " + exception.Message, exception);
        }
        var items = new List<SegmentedButtonItem>();
        foreach (var segment in segments ?? [])
        {
            if (segment is null) throw new FormatException("A segment cannot be null.");
            // A blank or missing symbol becomes None, which must itself be in the registry to pass
            // the check below.
            var symbol = string.IsNullOrWhiteSpace(segment.Symbol) ? "None" : segment.Symbol;
            if (!SystemSymbolRegistry.TryGetDefinition(symbol, out _))
                throw new FormatException($"Unknown system symbol '{symbol}'.");
            // Defaults: text and tag empty, enabled true, selected false; a blank icon asset
            // becomes null.
            items.Add(new SegmentedButtonItem(
                segment.Text ?? "",
                symbol,
                segment.Enabled ?? true,
                segment.Selected ?? false,
                segment.Tag ?? "",
                string.IsNullOrWhiteSpace(segment.IconAsset) ? null : segment.IconAsset));
        }
        Validate(items);
        return items;
    }

    public static string Serialise(IEnumerable<SegmentedButtonItem> items)
    {
        var list = items.ToList();
        Validate(list);
        // Only non-default values are written, the reverse of Parse. An enabled, unselected item
        // with text A, symbol None, no tag and no icon serialises as {"text":"A"}, and an empty
        // list as [].
        return JsonSerializer.Serialize(list.Select(item => new Segment(
            item.Text,
            item.Symbol == "None" ? null : item.Symbol,
            item.Enabled ? null : false,
            item.Selected ? true : null,
            string.IsNullOrEmpty(item.Tag) ? null : item.Tag,
            item.IconAsset)).ToArray(), Options);
    }

    private static void Validate(IReadOnlyList<SegmentedButtonItem> items)
    {
        // Parse and Serialise both run these checks, so neither accepts more segments than the
        // model's row limit or a selected segment that is disabled.
        if (items.Count > SegmentedButtonModel.MaximumRows)
            throw new FormatException($"A SegmentedButton supports at most {SegmentedButtonModel.MaximumRows} segments.");
        if (items.Any(item => item.Selected && !item.Enabled))
            throw new FormatException("A disabled segment cannot be selected.");
    }

    /// <summary>
    /// Only Multiple, in any letter case, selects multiple mode; null or any other value means
    /// single.
    /// </summary>
    private static bool IsMultiple(string? selectionMode) =>
        string.Equals(selectionMode, "Multiple", StringComparison.OrdinalIgnoreCase);

    /// <summary>The runtime model of the segments, as a SegmentedButton built from them shows it.</summary>
    public static SegmentedButtonModel Preview(string? segments, string? selectionMode, bool allowEmptySelection, bool equalSegmentWidths)
    {
        var model = new SegmentedButtonModel();
        var items = Parse(segments);
        model.SetMultiple(IsMultiple(selectionMode) ? 1 : 0);
        // Empty selection is allowed while segments are inserted and selected, and the caller's
        // setting is applied only afterwards, in the same order Emit writes its
        // AllowEmptySelection lines.
        model.SetAllowEmpty(true);
        model.SetEqualWidths(equalSegmentWidths);
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            model.Insert(index, item.Text);
            // A registered symbol whose value is 0 is left unset on the segment.
            if (SystemSymbolRegistry.TryGetDefinition(item.Symbol, out var symbol) && symbol.Value != 0)
                model.SetSymbol(index, symbol.Value);
            if (!item.Enabled) model.SetEnabled(index, false);
            if (item.Selected) model.SetSelected(index, true);
        }
        model.SetAllowEmpty(allowEmptySelection);
        return model;
    }

    /// <summary>
    /// The lines that give the runtime control <paramref name="varName"/> these segments and
    /// settings; each setting only when it differs from the runtime default. An image asset is
    /// loaded with Picture.FromAsset.
    /// </summary>
    public static void Emit(StringBuilder sb, string varName, string? segments, string? selectionMode, bool allowEmptySelection, bool equalSegmentWidths)
    {
        var items = Parse(segments);
        if (IsMultiple(selectionMode))
            sb.AppendLine($"{varName}.SelectionMode = SelectionMode.Multiple");
        if (!equalSegmentWidths)
            sb.AppendLine($"{varName}.EqualSegmentWidths = False");
        // When any segment is selected, empty selection is switched on before segments are added
        // and the caller's value is restored after the selections. Two segments with the second
        // selected and allowEmptySelection false emit AllowEmptySelection = True, two AddSegment
        // lines, SetSegmentSelected(1, True), then AllowEmptySelection = False.
        if (items.Any(item => item.Selected))
            sb.AppendLine($"{varName}.AllowEmptySelection = True");
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            sb.AppendLine($"{varName}.AddSegment(\"{Escape(item.Text)}\")");
            // An icon asset takes precedence over a symbol; the symbol name is written unescaped,
            // having passed the registry check in Parse.
            if (!string.IsNullOrEmpty(item.IconAsset))
                sb.AppendLine($"{varName}.SetSegmentIcon({index}, Picture.FromAsset(\"{Escape(item.IconAsset)}\"))");
            else if (item.Symbol != "None")
                sb.AppendLine($"{varName}.SetSegmentSymbol({index}, SystemSymbol.{item.Symbol})");
            if (!item.Enabled)
                sb.AppendLine($"{varName}.SetSegmentEnabled({index}, False)");
            if (item.Tag.Length > 0)
                sb.AppendLine($"{varName}.SetSegmentTag({index}, \"{Escape(item.Tag)}\")");
        }
        // Selections are written only after every segment exists, so each index refers to a
        // segment already added.
        for (var index = 0; index < items.Count; index++)
        {
            if (items[index].Selected)
                sb.AppendLine($"{varName}.SetSegmentSelected({index}, True)");
        }
        // With no segment selected, only a true setting is written; false is left to the runtime
        // default.
        if (items.Any(item => item.Selected) && !allowEmptySelection)
            sb.AppendLine($"{varName}.AllowEmptySelection = False");
        else if (!items.Any(item => item.Selected) && allowEmptySelection)
            sb.AppendLine($"{varName}.AllowEmptySelection = True");
    }

    /// <summary>
    /// Text, tags and asset names are passed through the solution's EscapeString before they are
    /// placed between quotes.
    /// </summary>
    private static string Escape(string value) => Models.TelsarenSolution.EscapeString(value);
}
