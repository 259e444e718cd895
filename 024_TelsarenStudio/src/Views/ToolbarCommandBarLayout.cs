// Layout helpers for the studio's command bars (debugger panel, toolbar and navigation-bar editors,
// toolbar preview), written from their callers: the primary commands start at the bar's leading edge,
// take the spacing of the toolbar's density, and flexible spaces share the width left over.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace Telsaren.StdLib.Desktop;

internal static class ToolbarCommandBarLayout
{
    // The primary-commands part of the command bar's template.
    private const string PrimaryCommandsPart = "PART_PrimaryCommands";

    // Returns false while the template part does not exist yet, so callers retry after layout.
    public static bool AlignPrimaryCommandsToLeadingEdge(INameScope? scope) =>
        AlignToLeadingEdge(scope?.Find<Control>(PrimaryCommandsPart));

    public static bool AlignPrimaryCommandsToLeadingEdge(CommandBar bar) =>
        AlignToLeadingEdge(FindPrimaryCommands(bar));

    // Standard density (0) keeps 4 px between primary commands, compact density half of that.
    public static void ApplyPrimarySpacing(CommandBar bar, int density)
    {
        var spacing = density == 0 ? 4.0 : 2.0;
        var margin = new Thickness(spacing / 2, 0);
        foreach (var command in bar.PrimaryCommands.OfType<Control>())
        {
            if (command.Margin != margin)
                command.Margin = margin;
        }
    }

    internal static Control? FindPrimaryCommands(CommandBar bar) =>
        bar.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.Name == PrimaryCommandsPart);

    private static bool AlignToLeadingEdge(Control? primaryCommands)
    {
        if (primaryCommands is null)
            return false;
        primaryCommands.HorizontalAlignment = HorizontalAlignment.Left;
        return true;
    }
}

internal static class ToolbarFlexibleSpaceLayout
{
    // Gives each flexible space an equal share of the width the bar's other visible primary commands
    // and its overflow button leave. Returns false when the bar has not been measured yet.
    public static bool TryDistribute(CommandBar bar, IEnumerable<Control> flexibleSpaces)
    {
        var spaces = flexibleSpaces.Where(s => s.IsVisible).ToList();
        if (spaces.Count == 0 || bar.Bounds.Width <= 0)
            return false;

        double used = 0;
        foreach (var command in bar.PrimaryCommands.OfType<Control>())
        {
            if (command.IsVisible && !spaces.Contains(command))
                used += command.Bounds.Width + command.Margin.Left + command.Margin.Right;
        }
        foreach (var space in spaces)
            used += space.Margin.Left + space.Margin.Right;

        var overflowButton = bar.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => c.Name == "PART_OverflowButton");
        if (overflowButton is { IsVisible: true })
            used += overflowButton.Bounds.Width;

        var share = Math.Floor(Math.Max(0, bar.Bounds.Width - bar.Padding.Left - bar.Padding.Right - used) / spaces.Count);
        foreach (var space in spaces)
        {
            // Only a real change is written, so the layout pass that follows does not loop.
            if (Math.Abs(space.Width - share) >= 1 || double.IsNaN(space.Width))
                space.Width = share;
        }
        return true;
    }
}
