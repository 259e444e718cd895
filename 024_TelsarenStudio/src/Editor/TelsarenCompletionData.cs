/*
 * Supplies AvaloniaEdit completion entries built from CompletionItem values: the label as content,
 * an icon, a ranking derived from DisplayGroup and an optional wrapped description block.
 * Description text joins Detail and Description, with deprecation text in front for deprecated
 * items. CalculateDescriptionWidth measures the description texts of a whole list so that each
 * entry can be given one shared width. Insertion is handed to CompletionInsertionService along
 * with the current auto-parentheses setting.
 */
using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using Telsaren.Studio.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using AvaloniaControl = Avalonia.Controls;
using AvaloniaLayout = Avalonia.Layout;

namespace Telsaren.Studio.Editor;

public class TelsarenCompletionData : ICompletionData
{
    internal const double DescriptionFontSize = 12;
    internal const double MinimumDescriptionWidth = 140;
    internal const double MaximumDescriptionWidth = 520;
    const double DescriptionWidthPadding = 12;

    static readonly FontWeight DescriptionFontWeight = FontWeight.SemiBold;
    readonly CompletionItem _item;
    /// <summary>
    /// Queried on each completion rather than stored as a bool, so a changed setting applies to
    /// entries that were already created.
    /// </summary>
    readonly Func<bool> _autoInsertMethodCompletionParentheses;
    readonly Action _showParameterHints;
    readonly double _descriptionWidth;
    readonly FontFamily _descriptionFontFamily;

    public TelsarenCompletionData(
        CompletionItem item,
        Func<bool> autoInsertMethodCompletionParentheses,
        Action showParameterHints,
        double descriptionWidth = MinimumDescriptionWidth,
        FontFamily? descriptionFontFamily = null)
    {
        _item = item;
        _autoInsertMethodCompletionParentheses = autoInsertMethodCompletionParentheses;
        _showParameterHints = showParameterHints;
        // Clamps the width into [140, 520]; for example, a passed 600 becomes 520 and 90 becomes
        // 140.
        _descriptionWidth = Math.Clamp(
            descriptionWidth,
            MinimumDescriptionWidth,
            MaximumDescriptionWidth);
        _descriptionFontFamily = descriptionFontFamily ?? FontFamily.Default;
    }

    public string Text => _item.InsertText;
    public object Content
    {
        get
        {
            // Ordinary items show the plain label string, and only deprecated ones get a
            // struck-through TextBlock.
            if (!_item.IsDeprecated)
            {
                return _item.Label;
            }

            return new AvaloniaControl.TextBlock
            {
                Text = _item.Label,
                TextDecorations = TextDecorations.Strikethrough,
                VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center
            };
        }
    }

    public object? Description
    {
        get
        {
            var descriptionText = GetDescriptionText(_item);
            // Returning null when no detail, description or deprecation text exists leaves the
            // entry without description content.
            if (string.IsNullOrWhiteSpace(descriptionText))
            {
                return null;
            }

            // Width and MaxWidth are both fixed, so long text wraps at the shared width instead of
            // widening the block.
            return new AvaloniaControl.TextBlock
            {
                Text = descriptionText,
                Width = _descriptionWidth,
                MaxWidth = _descriptionWidth,
                FontFamily = _descriptionFontFamily,
                FontSize = DescriptionFontSize,
                FontWeight = DescriptionFontWeight,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center
            };
        }
    }

    public IImage? Image => CompletionIcons.GetIcon(_item);
    /// <summary>
    /// Negating the group gives lower DisplayGroup values a higher Priority, so group 0 outranks
    /// group 2.
    /// </summary>
    public double Priority => -_item.DisplayGroup;

    internal static double CalculateDescriptionWidth(
        IEnumerable<CompletionItem> items,
        FontFamily? descriptionFontFamily = null)
    {
        var typeface = new Typeface(
            descriptionFontFamily ?? FontFamily.Default,
            FontStyle.Normal,
            DescriptionFontWeight);
        // Measures each non-blank description at the description font size and weight, then pads
        // the widest by 12. For example, a widest text of 200.3 gives 212.3, which is rounded up
        // to 213. With no descriptions the result is 140 + 12 = 152.
        var width = items
            .Select(GetDescriptionText)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Select(text => new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                DescriptionFontSize,
                Brushes.Transparent).Width)
            .DefaultIfEmpty(MinimumDescriptionWidth)
            .Max() + DescriptionWidthPadding;
        return Math.Clamp(
            Math.Ceiling(width),
            MinimumDescriptionWidth,
            MaximumDescriptionWidth);
    }

    public void Complete(TextArea textArea, ISegment completionSegment,
        EventArgs insertionRequestEventArgs)
    {
        CompletionInsertionService.Complete(
            textArea,
            completionSegment,
            _item,
            _autoInsertMethodCompletionParentheses.Invoke(),
            _showParameterHints);
    }

    private static string GetDescriptionText(CompletionItem item)
    {
        // Uses Detail alone or Description alone when the other is blank, and otherwise joins them
        // as Detail, a newline, then Description.
        var descriptionText = string.IsNullOrWhiteSpace(item.Detail)
            ? item.Description
            : string.IsNullOrWhiteSpace(item.Description)
                ? item.Detail
                : item.Detail + "\n" + item.Description;

        if (!item.IsDeprecated)
        {
            return descriptionText;
        }

        // Deprecated items lead with DeprecationText, followed by " · " and any remaining text.
        return string.IsNullOrWhiteSpace(descriptionText)
            ? item.DeprecationText
            : item.DeprecationText + " · " + descriptionText;
    }
}
