/*
 * Turns measured rows into transparent, clickable overlays on the editor surface, one per row.
 * Each row is classified by which document table owns its id: expander content placeholders first,
 * then columns and sections, then rows, then ordinary controls. Every overlay is tagged with its
 * control id, positioned through Place and wired to OnControlPointerPressedAsync, so selection and
 * dragging start from these blocks. Selection in the view model and the shared gesture state
 * (_gesture, _movingIds, _paletteDragActive) decide borders, fading and resize handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Visual designer surface for Mobile layout editing. It projects measured layout geometry onto
/// an Avalonia Canvas for direct manipulation.
/// </summary>
public sealed partial class MobilePageDesignerView : UserControl
{
    /// <summary>
    /// Children are appended in the order rows are enumerated, so with equal z-index a later row's
    /// block renders above, and is hit before, an earlier overlapping one.
    /// </summary>
    private void DrawRows(IEnumerable<MobileMeasuredRow> rows)
    {
        var surface = _editorSurface;
        var layoutDocument = _viewModel.Document;
        foreach (var row in rows)
        {
            // A placeholder row under an expander is drawn with the expander's own id and name, so
            // clicking the empty area targets the expander rather than the placeholder row.
            if (row.IsPlaceholderRow && row.ParentRowId is Guid ownerId &&
                layoutDocument.Controls.TryGetValue(ownerId, out var ownerExpander) &&
                ownerExpander.IsExpander)
            {
                // Rows with zero or negative width or height are skipped entirely; nothing is
                // added for them.
                if (row.VisibleBounds.Width <= 0 || row.VisibleBounds.Height <= 0) continue;
                DrawEmptyContainerPlaceholder(
                    ownerExpander.Id,
                    ownerExpander.Name,
                    "expander content",
                    ownerExpander.IsDesignerLocked,
                    row.VisibleBounds);
            }
            else if (layoutDocument.Columns.TryGetValue(row.ControlId, out var column))
            {
                var bounds = row.VisibleBounds;
                if (bounds.Width <= 0 || bounds.Height <= 0) continue;
                // An empty column or section gets a placeholder instead of a block, labelled
                // "section" or "column" from IsSection.
                if (row.IsPlaceholderRow)
                {
                    DrawEmptyContainerPlaceholder(
                        row.ControlId,
                        column.Name,
                        column.IsSection ? "section" : "column",
                        column.IsDesignerLocked,
                        bounds);
                    continue;
                }
                var selected = _viewModel.IsSelected(row.ControlId);
                // A Transparent background, unlike a null one, keeps the border hit-testable
                // without hiding the preview beneath. Selected blocks get a 2-pixel border and
                // others none. Blocks being moved during a reorder gesture fade to 0.45 opacity.
                Border block = new()
                {
                    Tag = row.ControlId,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(selected ? 2 : 0),
                    CornerRadius = new CornerRadius(2),
                    Opacity = _gesture == GestureKind.Reorder && _movingIds.Contains(row.ControlId) ? 0.45 : 1
                };
                // Binding to the resource observable keeps the brush in step when the theme
                // resource changes.
                block.Bind(Border.BorderBrushProperty, block.GetResourceObservable("DesignerSelectionBorder"));
                ToolTip.SetTip(block, column.Name + (column.IsSection ? " (Section)" : " (Column)") + (column.IsDesignerLocked ? " [locked]" : ""));
                // The lambda captures this row's block and id, so each overlay reports its own
                // control when pressed.
                block.PointerPressed += async (_, args) => await OnControlPointerPressedAsync(block, row.ControlId, args);
                Place(surface, block, bounds);
                surface.Children.Add(block);
            }
            else if (layoutDocument.Rows.TryGetValue(row.ControlId, out var groupRow))
            {
                // A row cell whose parent is a column is a row nested inside that column; empty
                // ones become a "row" placeholder.
                if (row.IsRowCell && row.ParentRowId is Guid parentId && layoutDocument.Columns.ContainsKey(parentId))
                {
                    if (row.IsPlaceholderRow)
                    {
                        if (row.VisibleBounds.Width <= 0 || row.VisibleBounds.Height <= 0) continue;
                        DrawEmptyContainerPlaceholder(
                            row.ControlId,
                            groupRow.Name,
                            "row",
                            groupRow.IsDesignerLocked,
                            row.VisibleBounds);
                        continue;
                    }
                    var selected = _viewModel.IsSelected(row.ControlId);
                    // Same styling rules as column blocks: 2-pixel border only when selected, 0.45
                    // opacity while being reordered.
                    Border nestedBlock = new()
                    {
                        Tag = row.ControlId,
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(selected ? 2 : 0),
                        CornerRadius = new CornerRadius(2),
                        Opacity = _gesture == GestureKind.Reorder && _movingIds.Contains(row.ControlId) ? 0.45 : 1
                    };
                    nestedBlock.Bind(Border.BorderBrushProperty, nestedBlock.GetResourceObservable("DesignerSelectionBorder"));
                    ToolTip.SetTip(nestedBlock, groupRow.Name + " (Row)" + (groupRow.IsDesignerLocked ? " [locked]" : ""));
                    nestedBlock.PointerPressed += async (_, args) => await OnControlPointerPressedAsync(nestedBlock, row.ControlId, args);
                    Place(surface, nestedBlock, row.VisibleBounds);
                    surface.Children.Add(nestedBlock);
                }
                else if (!row.IsRowCell && !row.IsPlaceholderRow)
                {
                    var selected = _viewModel.IsSelected(row.ControlId);
                    var bounds = row.VisibleBounds;
                    if (bounds.Width <= 0 || bounds.Height <= 0) continue;
                    Border block = new()
                    {
                        Tag = row.ControlId,
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(selected ? 2 : 0),
                        CornerRadius = new CornerRadius(2),
                        Opacity = _gesture == GestureKind.Reorder && _movingIds.Contains(row.ControlId) ? 0.45 : 1
                    };
                    block.Bind(Border.BorderBrushProperty, block.GetResourceObservable("DesignerSelectionBorder"));
                    ToolTip.SetTip(block, groupRow.Name + " (Row)" + (groupRow.IsDesignerLocked ? " [locked]" : ""));
                    block.PointerPressed += async (_, args) => await OnControlPointerPressedAsync(block, row.ControlId, args);
                    Place(surface, block, bounds);
                    surface.Children.Add(block);
                }
            }
            else if (layoutDocument.Controls.TryGetValue(row.ControlId, out var control))
            {
                var selected = _viewModel.IsSelected(row.ControlId);
                var bounds = row.VisibleBounds;
                if (bounds.Width <= 0 || bounds.Height <= 0) continue;
                // Hidden controls still get an overlay so they stay visible and selectable in the
                // designer.
                var collapsed = _viewModel.Measurements.IsHidden(control.Id);
                // Because && binds tighter than ||, this reads "not selected and (hidden, or a
                // Text control whose initial Text is empty)", giving otherwise invisible controls
                // a visible outline.
                var showDashedFrame = !selected && (collapsed
                    || control.Type == MobileLayoutControlType.Text
                    && MobileInitialProperties.ValueFor(control, "Text").Length == 0);
                Border block = new()
                {
                    Tag = row.ControlId,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(
                        selected ? 2 : collapsed || control.Type != MobileLayoutControlType.Spacer ? 0 : 1),
                    ClipToBounds = collapsed,
                    Opacity = _gesture == GestureKind.Reorder && _movingIds.Contains(row.ControlId) ? 0.45 : 1
                };
                block.Bind(Border.BorderBrushProperty, block.GetResourceObservable(selected ? "DesignerSelectionBorder" : "DesignerControlBorder"));
                if (showDashedFrame)
                {
                    // The frame ignores hit testing so presses fall through to the block and its
                    // handler.
                    Rectangle dashedFrame = new()
                    {
                        StrokeThickness = 1,
                        StrokeDashArray = new AvaloniaList<double> { 4, 3 },
                        Fill = Brushes.Transparent,
                        IsHitTestVisible = false
                    };
                    dashedFrame.Bind(Shape.StrokeProperty, dashedFrame.GetResourceObservable("DesignerControlBorder"));
                    block.Child = dashedFrame;
                }
                if (collapsed)
                {
                    var stack = new Grid();
                    // A control can have only one parent, so the dashed frame is detached from the
                    // block before it moves into the Grid that overlays it with the label.
                    if (block.Child is { } frame)
                    {
                        block.Child = null;
                        stack.Children.Add(frame);
                    }
                    TextBlock label = new()
                    {
                        Text = $"{control.Name} ({control.Type}) [hidden]",
                        FontSize = 10,
                        IsHitTestVisible = false,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    // The label takes the SecondaryText brush through the same resource binding,
                    // so it follows theme changes too.
                    label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("SecondaryText"));
                    stack.Children.Add(label);
                    block.Child = stack;
                }
                // The tooltip appends " [locked]" and " [hidden]" markers in that order when they
                // apply.
                ToolTip.SetTip(block, $"{control.Name} ({control.Type}){(control.IsDesignerLocked ? " [locked]" : "")}{(collapsed ? " [hidden]" : "")}");
                block.PointerPressed += async (_, args) => await OnControlPointerPressedAsync(block, row.ControlId, args);
                Place(surface, block, bounds);
                surface.Children.Add(block);
                // Resize handles appear only for a selected control while no gesture or palette
                // drag is in progress. They are added after the block, so they draw above it.
                if (selected && _gesture == GestureKind.None && !_paletteDragActive)
                {
                    AddResizeHandles(surface, layoutDocument, bounds, row.ControlId, control.Type);
                }
            }
        }
    }
}
