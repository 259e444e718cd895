using System.Text;

namespace Telsaren.Studio.Services;

/// <summary>
/// Display-ready editor hover content.
/// Blocks stay semantic until presentation time; overload state is explicit so
/// the UI can expand without rebuilding language intelligence.
/// </summary>
public sealed class HoverInfoContent
{
    public HoverInfoContent(
        IReadOnlyList<HoverInfoBlock> blocks,
        int overloadCount = 1,
        bool overloadsExpanded = false,
        string? overloadExpansionHint = null)
    {
        // Zero or negative counts are rejected because one form is always the primary;
        // AdditionalOverloadCount relies on this and is never negative.
        ArgumentOutOfRangeException.ThrowIfLessThan(overloadCount, 1);

        Blocks = blocks;
        OverloadCount = overloadCount;
        // Expansion is only recorded when there is something to expand, so a single-form hover
        // never reports itself expanded even if the caller asked for it.
        OverloadsExpanded = overloadsExpanded && overloadCount > 1;
        OverloadExpansionHint = overloadExpansionHint;
    }

    /// <summary>Sections rendered consistently by the editor hover container.</summary>
    public IReadOnlyList<HoverInfoBlock> Blocks { get; }

    /// <summary>Total overload forms available for the resolved target.</summary>
    public int OverloadCount { get; }

    /// <summary>Whether every overload form should be displayed directly.</summary>
    public bool OverloadsExpanded { get; }

    /// <summary>Optional reminder of how the grouped overload display was opened.</summary>
    public string? OverloadExpansionHint { get; }

    /// <summary>True when this hover represents a grouped simple-name lookup.</summary>
    public bool HasOverloads => OverloadCount > 1;

    /// <summary>True when only the primary overload is shown.</summary>
    public bool HasCollapsedOverloads => HasOverloads && !OverloadsExpanded;

    /// <summary>Count of additional overload forms, excluding the primary.</summary>
    public int AdditionalOverloadCount => Math.Max(0, OverloadCount - 1);

    /// <summary>True when a UI-specific expansion instruction is available.</summary>
    public bool HasOverloadExpansionHint => !string.IsNullOrWhiteSpace(OverloadExpansionHint);

    /// <summary>Compact label used while overloads are collapsed.</summary>
    public string OverloadSummary => $"(+{AdditionalOverloadCount} overload{(AdditionalOverloadCount == 1 ? "" : "s")})";

    /// <summary>Complete footer label for collapsed overloads and expansion instructions.</summary>
    public string OverloadFooterText => HasOverloadExpansionHint
        ? OverloadSummary + "  ·  " + OverloadExpansionHint!
        : OverloadSummary;

    /// <summary>Convenience factory for simple plain-text hover information.</summary>
    public static HoverInfoContent Plain(string text) => new(new[] { new HoverInfoBlock(text) });

    /// <summary>Returns a copy configured with a presentation-specific hint.</summary>
    public HoverInfoContent WithOverloadExpansionHint(string hint) =>
        new(Blocks, OverloadCount, OverloadsExpanded, hint);

    /// <summary>
    /// Converts rich hover presentation back to readable text for debugging,
    /// logging, and non-rich fallback displays.
    /// </summary>
    public string ToPlainText()
    {
        var builder = new StringBuilder();

        for (int i = 0; i < Blocks.Count; i++)
        {
            HoverInfoBlock block = Blocks[i];
            if (i > 0)
            {
                builder.AppendLine();
                // SeparateFromPrevious adds a second line break, leaving a blank line between this
                // block and the one before; the first block never gets leading breaks.
                if (block.SeparateFromPrevious) builder.AppendLine();
            }

            // Tracks whether anything has been written for this block yet, so a line break is
            // inserted only between parts that are actually present and a block never starts with
            // a stray break.
            bool wroteSectionText = false;
            if (block.IsDeprecated)
            {
                // The deprecation notice always comes first, matching the order rich hover
                // controls use.
                builder.Append(block.DeprecationText);
                wroteSectionText = true;
            }
            if (!string.IsNullOrWhiteSpace(block.Text))
            {
                if (wroteSectionText) builder.AppendLine();
                builder.Append(block.Text);
                wroteSectionText = true;
            }
            // The description is written as raw Markdown; no Markdown is stripped for the
            // plain-text output.
            if (!string.IsNullOrWhiteSpace(block.DescriptionMarkdown))
            {
                if (wroteSectionText) builder.AppendLine();
                builder.Append(block.DescriptionMarkdown);
            }
        }

        // The summary is added only while overloads are collapsed, because expanded hovers already
        // list every form. The expansion hint is left out here since it belongs to a particular
        // UI.
        if (HasCollapsedOverloads)
        {
            // With no blocks, the output is just the summary with no leading line break, for
            // example "(+2 overloads)".
            if (Blocks.Count > 0) builder.AppendLine();
            builder.Append(OverloadSummary);
        }

        return builder.ToString();
    }
}

/// <summary>
/// A single semantic display unit of editor hover information.
/// </summary>
/// <param name="Text">Section-specific display text.</param>
/// <param name="DescriptionMarkdown">Markdown text rendered below the primary section.</param>
/// <param name="SeparateFromPrevious">Adds extra spacing so documentation feels nested under the header.</param>
/// <param name="Deprecation">Retirement metadata rendered first by rich hover controls.</param>
public sealed record HoverInfoBlock(
    string Text,
    string? DescriptionMarkdown = null,
    bool SeparateFromPrevious = false,
    Telsaren.Compiler.DeprecationInfo? Deprecation = null)
{
    /// <summary>
    /// Whitespace-only text counts as empty, the same test ToPlainText uses to skip sections.
    /// </summary>
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
    public bool HasDescription => !string.IsNullOrWhiteSpace(DescriptionMarkdown);

    /// <summary>True when this hover alerts users to a retirement commitment.</summary>
    public bool IsDeprecated => Deprecation is not null;

    /// <summary>Author-facing sunset notice rendered before every other hover section.</summary>
    public string? DeprecationText => Deprecation is null
        ? null
        : string.IsNullOrWhiteSpace(Deprecation.Message)
            ? "Deprecated"
            : "Deprecated — " + Deprecation.Message!.Trim();
}
