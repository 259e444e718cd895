using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Telsaren.StdLib.Desktop;
using Telsaren.StdLib.Web;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>Preview-row and tab-header helpers of the control previews in WebPageDesignerView.ControlContent.cs.</summary>
public partial class WebPageDesignerView
{
    /// <summary>
    /// A segment's icon from the project's image assets: an SVG variant first, otherwise the
    /// raster variant nearest scale 1; null when the segment has no asset or it cannot be read.
    /// </summary>
    private IImage? CreateSegmentPreviewImage(WebDesignerItemViewModel item, WebThemeTokens tokens, SegmentedButtonItem segment)
    {
        if (string.IsNullOrWhiteSpace(segment.IconAsset)) return null;
        var variant = _vm?.FindImageAsset(segment.IconAsset)?.Variants
            .OrderByDescending(candidate => SvgImageSupport.IsSvgPath(candidate.RelativePath))
            .ThenBy(candidate => Math.Abs(candidate.Scale - 1))
            .FirstOrDefault();
        if (variant is null || variant.Data.Length == 0) return null;
        if (SvgImageSupport.IsSvgPath(variant.RelativePath))
            return SvgImageSupport.TryCreatePreviewImage(variant.Data, variant.RelativePath);
        try { return new Bitmap(new MemoryStream(variant.Data)); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// One ListBox preview row over the first visibleColumns columns. Row -1 with highlighted set
    /// is the header row (semibold over a bottom rule); a data row that is highlighted is the
    /// selected row, drawn in the accent colours.
    /// </summary>
    private static Control CreateListBoxPreviewRow(WebDesignerItemViewModel item, WebThemeTokens tokens, string?[] cells,
        int[] alignments, double[] widths, int visibleColumns, int rowIndex, bool highlighted)
    {
        bool header = rowIndex < 0;
        bool selected = !header && highlighted;
        var row = new Grid { Height = 28 };
        for (int column = 0; column < visibleColumns; column++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(column < widths.Length ? widths[column] : 0)));
            var text = new TextBlock
            {
                Text = column < cells.Length ? cells[column] ?? "" : "",
                Foreground = ParseColour(selected ? tokens.AccentForeground : tokens.Foreground),
                FontWeight = header ? FontWeight.SemiBold : FontWeight.Normal,
                TextAlignment = column < alignments.Length ? alignments[column] switch { 1 => TextAlignment.Center, 2 => TextAlignment.Right, _ => TextAlignment.Left } : TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0)
            };
            ApplyPreviewTypography(text, item);
            Grid.SetColumn(text, column);
            row.Children.Add(text);
        }
        return new Border
        {
            Background = selected ? ParseColour(tokens.Accent) : Brushes.Transparent,
            BorderBrush = ParseColour(tokens.Border),
            BorderThickness = new Thickness(0, 0, 0, header ? 1 : 0),
            Child = row
        };
    }

    /// <summary>A row of the fixed sample tree of a TreeView preview; each depth indents by 24.</summary>
    private static void AddTreePreviewRow(StackPanel preview, long rowHeight, WebDesignerItemViewModel item, WebThemeTokens tokens,
        string title, int depth, bool expanded)
    {
        var glyph = new TextBlock { Text = depth == 0 ? "⌄" : "•", Width = 16, Foreground = ParseColour(tokens.Foreground), VerticalAlignment = VerticalAlignment.Center };
        var titleText = new TextBlock { Text = title, Foreground = ParseColour(tokens.Foreground), FontWeight = expanded ? FontWeight.SemiBold : FontWeight.Normal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0) };
        ApplyPreviewTypography(titleText, item);
        Grid.SetColumn(titleText, 1);
        var statusText = new TextBlock { Text = expanded ? "Expanded" : "Collapsed", Foreground = ParseColour(tokens.Foreground), Opacity = .55, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(statusText, 2);
        preview.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Height = rowHeight,
            Margin = new Thickness(depth * 24, 0, 0, 0),
            Background = expanded ? ParseColour(Mix(tokens.FieldBackground, tokens.Accent, .15)) : Brushes.Transparent,
            Children = { glyph, titleText, statusText }
        });
    }

    /// <summary>The overflow menu's entry for one tab; its key is the tab's index.</summary>
    private static TabHeaderMenuEntry CreateTabMenuEntry(WebControlSlotModel slot, int slotIndex, int selectedTabIndex) =>
        new(slotIndex, slot.Caption, slotIndex == selectedTabIndex);

    /// <summary>Shows another tab of a TabPanel in the designer: its SelectedTabIndex, as one undoable edit.</summary>
    private void SelectPreviewTab(WebDesignerItemViewModel item, object? selection)
    {
        if (_vm is null || selection is not int tabIndex || tabIndex < 0 || tabIndex >= item.Model.Slots.Count) return;
        if (item.GetInteger("SelectedTabIndex") == tabIndex) return;
        _vm.SetControlPropertyOn(item, "SelectedTabIndex", (long)tabIndex);
    }

    /// <summary>
    /// A left press on a tab header shows that tab. The press is left unhandled, so the designer
    /// still selects the TabPanel and can start a drag.
    /// </summary>
    private void OnPreviewTabHeaderPressed(WebDesignerItemViewModel item, int tabIndex, Control header, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(header).Properties.IsLeftButtonPressed) return;
        SelectPreviewTab(item, tabIndex);
    }

    /// <summary>The close button of a tab header removes that tab; its index comes from the header's WebTabHeader tag.</summary>
    private void OnPreviewTabCloseClick(WebDesignerItemViewModel item, RoutedEventArgs e)
    {
        e.Handled = true;
        var header = (e.Source as Visual)?.GetSelfAndVisualAncestors()
            .OfType<Border>()
            .FirstOrDefault(border => border.Tag is string tag && tag.StartsWith("WebTabHeader:", StringComparison.Ordinal));
        if (_vm is null || header?.Tag is not string headerTag ||
            !int.TryParse(headerTag["WebTabHeader:".Length..], out int tabIndex)) return;
        _vm.RemoveTab(item, tabIndex);
    }
}
