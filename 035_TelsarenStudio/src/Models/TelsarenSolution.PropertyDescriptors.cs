/*
 * Holds the static lookup tables that TelsarenSolution uses to turn designer controls into
 * property assignments. Each entry in the large descriptor array pairs an output property name
 * with a predicate on a control, which says whether the value should be written, and a formatter
 * that returns the value as literal text such as quoted strings, colour literals, enum members or
 * Picture.FromAsset calls. Alongside it are name sets for placement and non-visual filtering, the
 * base event names with a set built from them, and a per-async-flow parse counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Threading;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Models;

public partial class TelsarenSolution
{
    /// <summary>
    /// Most predicates combine a control-type check with a differs-from-default test, so a control
    /// at its defaults yields only the entries whose predicate is always true, such as Width and
    /// Height. Output names repeat across entries (TextColour, BackgroundColour, CornerRadius,
    /// HasBorder, Orientation, Thickness), each gated on a different type check. Doubles are
    /// compared with a 0.01 tolerance, so FontSize 13.005 is treated as the default. Integer casts
    /// truncate, so X 120.7 becomes "120". HasExplicitDesignerProperty forces a value to be written
    /// even at its default.
    /// </summary>
    private static readonly ControlPropertyDescriptor[] ControlPropertyDescriptors =
    [
        new ControlPropertyDescriptor(
            "Left",
            "X",
            c => c.X != 0,
            c => ((int)c.X).ToString()),

        new ControlPropertyDescriptor(
            "Top",
            "Y",
            c => c.Y != 0,
            c => ((int)c.Y).ToString()),

        new ControlPropertyDescriptor(
            "Width",
            "Width",
            c => true,
            c => ((int)c.Width).ToString()),

        new ControlPropertyDescriptor(
            "Height",
            "Height",
            c => true,
            c => ((int)c.Height).ToString()),

        new ControlPropertyDescriptor(
            "MaximumCharactersAllowed",
            c => IsTextInputControl(c) && c.MaximumCharactersAllowed > 0,
            c => c.MaximumCharactersAllowed.ToString()),

        new ControlPropertyDescriptor(
            "AcceptTabs",
            c => IsTextAreaControl(c) && c.AcceptTabs,
            c => "True"),

        new ControlPropertyDescriptor(
            "Text",
            c => DesignerControlViewModel.SupportsTextProperty(c.BaseControlType),
            c => "\"" + EscapeString(c.Text) + "\""),
        new ControlPropertyDescriptor(
            "BasePath",
            c => IsNonDefaultMarkdownProperty(c, "BasePath", !string.IsNullOrEmpty(c.BasePath)),
            c => "\"" + EscapeString(c.BasePath) + "\""),
        new ControlPropertyDescriptor(
            "MaximumImageDownloadSize",
            c => IsNonDefaultMarkdownProperty(c, "MaximumImageDownloadSize", c.MaximumImageDownloadSize != 20_971_520),
            c => c.MaximumImageDownloadSize.ToString()),
        new ControlPropertyDescriptor(
            "CodeFontName",
            c => IsNonDefaultMarkdownProperty(c, "CodeFontName", !string.Equals(c.CodeFontName, "Menlo, Consolas, monospace", StringComparison.Ordinal)),
            c => "\"" + EscapeString(c.CodeFontName) + "\""),
        new ControlPropertyDescriptor(
            "AllowRawHTML",
            c => IsNonDefaultMarkdownProperty(c, "AllowRawHTML", c.AllowRawHTML),
            c => c.AllowRawHTML ? "True" : "False"),
        new ControlPropertyDescriptor(
            "OpenLinksInBrowser",
            c => IsNonDefaultMarkdownProperty(c, "OpenLinksInBrowser", !c.OpenLinksInBrowser),
            c => c.OpenLinksInBrowser ? "True" : "False"),
        new ControlPropertyDescriptor(
            "PreserveScrollPosition",
            c => IsNonDefaultMarkdownProperty(c, "PreserveScrollPosition", !c.PreserveScrollPosition),
            c => c.PreserveScrollPosition ? "True" : "False"),
        new ControlPropertyDescriptor(
            "SelectionEnabled",
            c => IsNonDefaultMarkdownProperty(c, "SelectionEnabled", !c.SelectionEnabled),
            c => c.SelectionEnabled ? "True" : "False"),
        new ControlPropertyDescriptor(
            "WrapText",
            c => IsTextAreaControl(c) ? !c.WrapText : IsNonDefaultMarkdownProperty(c, "WrapText", !c.WrapText),
            c => c.WrapText ? "True" : "False"),
        new ControlPropertyDescriptor(
            "Padding",
            c => IsNonDefaultMarkdownProperty(c, "Padding", c.Padding != 8),
            c => c.Padding.ToString()),
        new ControlPropertyDescriptor(
            "CornerRadius",
            c => IsNonDefaultMarkdownProperty(c, "CornerRadius", c.CornerRadius != 0),
            c => c.CornerRadius.ToString()),
        new ControlPropertyDescriptor(
            "BaseFontSize",
            c => IsNonDefaultMarkdownProperty(c, "BaseFontSize", Math.Abs(c.BaseFontSize - 13d) > 0.01),
            c => FormatDouble(c.BaseFontSize)),
        new ControlPropertyDescriptor(
            "LineSpacing",
            c => IsNonDefaultMarkdownProperty(c, "LineSpacing", Math.Abs(c.LineSpacing - 2d) > 0.01),
            c => FormatDouble(c.LineSpacing)),
        new ControlPropertyDescriptor(
            "Heading1Scale",
            c => IsNonDefaultMarkdownProperty(c, "Heading1Scale", Math.Abs(c.Heading1Scale - 2d) > 0.01),
            c => FormatDouble(c.Heading1Scale)),
        new ControlPropertyDescriptor(
            "Heading2Scale",
            c => IsNonDefaultMarkdownProperty(c, "Heading2Scale", Math.Abs(c.Heading2Scale - 1.6d) > 0.01),
            c => FormatDouble(c.Heading2Scale)),
        new ControlPropertyDescriptor(
            "Heading3Scale",
            c => IsNonDefaultMarkdownProperty(c, "Heading3Scale", Math.Abs(c.Heading3Scale - 1.3d) > 0.01),
            c => FormatDouble(c.Heading3Scale)),
        new ControlPropertyDescriptor(
            "Heading4Scale",
            c => IsNonDefaultMarkdownProperty(c, "Heading4Scale", Math.Abs(c.Heading4Scale - 1.1d) > 0.01),
            c => FormatDouble(c.Heading4Scale)),
        new ControlPropertyDescriptor(
            "CodeFontSize",
            c => IsNonDefaultMarkdownProperty(c, "CodeFontSize", Math.Abs(c.CodeFontSize - 12d) > 0.01),
            c => FormatDouble(c.CodeFontSize)),
        new ControlPropertyDescriptor(
            "BackgroundColour",
            c => IsNonDefaultMarkdownProperty(c, "BackgroundColour", c.BackgroundColour != 0),
            c => FormatColourLiteral(c.BackgroundColour)),
        new ControlPropertyDescriptor(
            "TextColour",
            c => IsNonDefaultMarkdownProperty(c, "TextColour", c.TextColour != unchecked((int)0xFF111827)),
            c => FormatColourLiteral(c.TextColour)),
        new ControlPropertyDescriptor(
            "HeadingColour",
            c => IsNonDefaultMarkdownProperty(c, "HeadingColour", c.HeadingColour != unchecked((int)0xFF111827)),
            c => FormatColourLiteral(c.HeadingColour)),
        new ControlPropertyDescriptor(
            "LinkColour",
            c => IsNonDefaultMarkdownProperty(c, "LinkColour", c.LinkColour != unchecked((int)0xFF2563EB)),
            c => FormatColourLiteral(c.LinkColour)),
        new ControlPropertyDescriptor(
            "VisitedLinkColour",
            c => IsNonDefaultMarkdownProperty(c, "VisitedLinkColour", c.VisitedLinkColour != unchecked((int)0xFF7C3AED)),
            c => FormatColourLiteral(c.VisitedLinkColour)),
        new ControlPropertyDescriptor(
            "StrongColour",
            c => IsNonDefaultMarkdownProperty(c, "StrongColour", c.StrongColour != unchecked((int)0xFF111827)),
            c => FormatColourLiteral(c.StrongColour)),
        new ControlPropertyDescriptor(
            "EmphasisColour",
            c => IsNonDefaultMarkdownProperty(c, "EmphasisColour", c.EmphasisColour != unchecked((int)0xFF374151)),
            c => FormatColourLiteral(c.EmphasisColour)),
        new ControlPropertyDescriptor(
            "InlineCodeTextColour",
            c => IsNonDefaultMarkdownProperty(c, "InlineCodeTextColour", c.InlineCodeTextColour != unchecked((int)0xFFB91C1C)),
            c => FormatColourLiteral(c.InlineCodeTextColour)),
        new ControlPropertyDescriptor(
            "InlineCodeBackgroundColour",
            c => IsNonDefaultMarkdownProperty(c, "InlineCodeBackgroundColour", c.InlineCodeBackgroundColour != unchecked((int)0xFFF3F4F6)),
            c => FormatColourLiteral(c.InlineCodeBackgroundColour)),
        new ControlPropertyDescriptor(
            "CodeBlockBackgroundColour",
            c => IsNonDefaultMarkdownProperty(c, "CodeBlockBackgroundColour", c.CodeBlockBackgroundColour != unchecked((int)0xFFF9FAFB)),
            c => FormatColourLiteral(c.CodeBlockBackgroundColour)),
        new ControlPropertyDescriptor(
            "CodeBlockBorderColour",
            c => IsNonDefaultMarkdownProperty(c, "CodeBlockBorderColour", c.CodeBlockBorderColour != unchecked((int)0xFFE5E7EB)),
            c => FormatColourLiteral(c.CodeBlockBorderColour)),
        new ControlPropertyDescriptor(
            "BlockquoteBorderColour",
            c => IsNonDefaultMarkdownProperty(c, "BlockquoteBorderColour", c.BlockquoteBorderColour != unchecked((int)0xFFD1D5DB)),
            c => FormatColourLiteral(c.BlockquoteBorderColour)),
        new ControlPropertyDescriptor(
            "BlockquoteTextColour",
            c => IsNonDefaultMarkdownProperty(c, "BlockquoteTextColour", c.BlockquoteTextColour != unchecked((int)0xFF4B5563)),
            c => FormatColourLiteral(c.BlockquoteTextColour)),
        new ControlPropertyDescriptor(
            "RuleColour",
            c => IsNonDefaultMarkdownProperty(c, "RuleColour", c.RuleColour != unchecked((int)0xFFE5E7EB)),
            c => FormatColourLiteral(c.RuleColour)),
        new ControlPropertyDescriptor(
            "SelectionColour",
            c => IsNonDefaultMarkdownProperty(c, "SelectionColour", c.SelectionColour != 0x663B82F6),
            c => FormatColourLiteral(c.SelectionColour)),
        new ControlPropertyDescriptor(
            "MarkdownText",
            c => IsMarkdownViewerControl(c) && !string.IsNullOrEmpty(c.MarkdownText),
            c => "\"" + EscapeString(c.MarkdownText) + "\""),
        new ControlPropertyDescriptor(
            "AutoPlay",
            "VideoAutoPlay",
            c => IsVideoPlayerControl(c) && c.VideoAutoPlay,
            c => "True"),
        new ControlPropertyDescriptor(
            "ShowControls",
            "VideoShowControls",
            c => IsVideoPlayerControl(c) && !c.VideoShowControls,
            c => "False"),
        new ControlPropertyDescriptor(
            "ControlStyle",
            "VideoControlStyle",
            c => IsVideoPlayerControl(c) && (DesignerControlViewModel.NormaliseVideoControlStyle(c.VideoControlStyle) != "Text" || c.HasExplicitDesignerProperty("VideoControlStyle")),
            c => "VideoPlayerControlStyle." + DesignerControlViewModel.NormaliseVideoControlStyle(c.VideoControlStyle)),
        new ControlPropertyDescriptor(
            "Loop",
            "VideoLoop",
            c => IsVideoPlayerControl(c) && c.VideoLoop,
            c => "True"),
        new ControlPropertyDescriptor(
            "Muted",
            "VideoMuted",
            c => IsVideoPlayerControl(c) && c.VideoMuted,
            c => "True"),
        new ControlPropertyDescriptor(
            "Volume",
            "VideoVolume",
            c => IsVideoPlayerControl(c) && c.VideoVolume != 1d,
            c => FormatDouble(DesignerControlViewModel.NormaliseVideoVolume(c.VideoVolume))),
        new ControlPropertyDescriptor(
            "Stretch",
            "VideoStretch",
            c => IsVideoPlayerControl(c) && c.VideoStretch != "Uniform",
            c => "ImageStretch." + DesignerControlViewModel.NormaliseVideoStretch(c.VideoStretch)),
        new ControlPropertyDescriptor(
            "ResourceName",
            "VideoResourceName",
            c => IsVideoPlayerControl(c) && c.VideoResourceName.Length > 0,
            c => "\"" + EscapeString(c.VideoResourceName) + "\""),
        new ControlPropertyDescriptor(
            "ShowToolbar",
            c => IsPdfViewerControl(c) && !c.PdfShowToolbar,
            c => "False"),
        new ControlPropertyDescriptor(
            "ShowDownloadButton",
            c => IsPdfViewerControl(c) && !c.PdfShowDownloadButton,
            c => "False"),
        new ControlPropertyDescriptor(
            "Zoom",
            c => IsPdfViewerControl(c) && c.PdfZoom != 1d,
            c => c.PdfZoom.ToString("0.0###############", CultureInfo.InvariantCulture)),
        new ControlPropertyDescriptor(
            "ZoomMode",
            c => IsPdfViewerControl(c),
            c => "PDFZoomMode." + (DesignerControlViewModel.NormalisePdfZoomMode(c.PdfZoomMode) is "Percent" ? "Custom" : DesignerControlViewModel.NormalisePdfZoomMode(c.PdfZoomMode))),
        new ControlPropertyDescriptor(
            "ResourceName",
            c => IsPdfViewerControl(c) && c.PdfResourceName.Length > 0,
            c => "\"" + EscapeString(c.PdfResourceName) + "\""),
        new ControlPropertyDescriptor(
            "UserAgent",
            c => IsHTMLViewerControl(c) && !string.IsNullOrEmpty(c.UserAgent),
            c => "\"" + EscapeString(c.UserAgent) + "\""),
        new ControlPropertyDescriptor(
            "UseThemeColours",
            c => IsHTMLViewerControl(c) && c.UseThemeColours,
            c => "True"),
        new ControlPropertyDescriptor(
            "DownloadPolicy",
            c => IsHTMLViewerControl(c) && DesignerControlViewModel.NormaliseHTMLViewerDownloadPolicy(c.DownloadPolicy) != "Ask",
            c => "HTMLViewerDownloadPolicy." + DesignerControlViewModel.NormaliseHTMLViewerDownloadPolicy(c.DownloadPolicy)),
        new ControlPropertyDescriptor(
            "UserStyleSheet",
            c => IsHTMLViewerControl(c) && !string.IsNullOrEmpty(c.UserStyleSheet),
            c => "\"" + EscapeString(c.UserStyleSheet) + "\""),
        new ControlPropertyDescriptor(
            "BridgeEnabled",
            c => IsHTMLViewerControl(c) && c.BridgeEnabled,
            c => "True"),
        new ControlPropertyDescriptor(
            "OpenLinksInBrowser",
            c => IsHTMLViewerControl(c) && !c.OpenLinksInBrowser,
            c => "False"),
        new ControlPropertyDescriptor(
            "BaseURL",
            c => IsHTMLViewerControl(c) && !string.IsNullOrEmpty(c.BaseURL),
            c => "\"" + EscapeString(c.BaseURL) + "\""),
        new ControlPropertyDescriptor(
            "HTML",
            c => IsHTMLViewerControl(c) && !string.IsNullOrEmpty(c.Html),
            c => "\"" + EscapeString(c.Html) + "\""),
        new ControlPropertyDescriptor(
            "Source",
            c => IsHTMLViewerControl(c) && string.IsNullOrEmpty(c.Html) && !string.IsNullOrEmpty(c.Source),
            c => "\"" + EscapeString(c.Source) + "\""),
        new ControlPropertyDescriptor(
            "Volume",
            "AudioVolume",
            c => IsAudioPlayerControl(c) && Math.Abs(c.AudioVolume - 1d) > 0.0001,
            c => FormatDouble(Math.Clamp(c.AudioVolume, 0d, 1d))),
        new ControlPropertyDescriptor(
            "Pan",
            "AudioPan",
            c => IsAudioPlayerControl(c) && Math.Abs(c.AudioPan - 0d) > 0.0001,
            c => FormatDouble(Math.Clamp(c.AudioPan, -1d, 1d))),
        new ControlPropertyDescriptor(
            "Loop",
            "AudioLoop",
            c => IsAudioPlayerControl(c) && c.AudioLoop,
            c => "True"),
        new ControlPropertyDescriptor(
            "Caption",
            c => IsGroupBoxControl(c) && c.Caption != "GroupBox",
            c => "\"" + EscapeString(c.Caption) + "\""),
        new ControlPropertyDescriptor(
            "ShowCaption",
            c => IsGroupBoxControl(c) && !c.ShowCaption,
            c => "False"),
        new ControlPropertyDescriptor(
            "BorderColour",
            c => IsGroupBoxControl(c) && (c.HasExplicitDesignerProperty("BorderColour") || c.BorderColour != unchecked((int)0xFFA0A0A0)),
            c => FormatColourLiteral(c.BorderColour)),
        new ControlPropertyDescriptor(
            "BorderThickness",
            c => IsGroupBoxControl(c) && (c.BorderThickness != 1 || c.HasExplicitDesignerProperty("BorderThickness")),
            c => Math.Max(0, c.BorderThickness).ToString()),
        new ControlPropertyDescriptor(
            "CornerRadius",
            c => IsGroupBoxControl(c) && (c.CornerRadius != 4 || c.HasExplicitDesignerProperty("CornerRadius")),
            c => Math.Max(0, c.CornerRadius).ToString()),
        new ControlPropertyDescriptor(
            "CaptionColour",
            c => IsGroupBoxControl(c) && c.HasExplicitCaptionColour,
            c => FormatColourLiteral(c.CaptionColour)),
        new ControlPropertyDescriptor(
            "Enabled",
            c => !c.Enabled,
            c => "False"),
        new ControlPropertyDescriptor(
            "Visible",
            c => !c.Visible,
            c => "False"),
        new ControlPropertyDescriptor(
            "PlaceholderText",
            c => IsPlaceholderTextControl(c) && (!string.IsNullOrEmpty(c.PlaceholderText) || IsSearchFieldControl(c)),
            c => "\"" + EscapeString(c.PlaceholderText) + "\""),
        new ControlPropertyDescriptor(
            "TagsHaveCloseButton",
            c => IsTagFieldControl(c) && !c.TagsHaveCloseButton,
            c => "False"),
        new ControlPropertyDescriptor(
            "ParseOnComma",
            c => IsTagFieldControl(c) && !c.ParseOnComma,
            c => "False"),
        new ControlPropertyDescriptor(
            "AllowDuplicates",
            c => IsTagFieldControl(c) && c.AllowDuplicates,
            c => "True"),
        new ControlPropertyDescriptor(
            "MaximumTags",
            c => IsTagFieldControl(c) && c.MaximumTags > 0,
            c => Math.Max(0, c.MaximumTags).ToString()),
        new ControlPropertyDescriptor(
            "SuggestionMinimumLength",
            c => IsTagFieldControl(c) && c.SuggestionMinimumLength != 2,
            c => Math.Max(0, c.SuggestionMinimumLength).ToString()),
        new ControlPropertyDescriptor(
            "SelectionBackground",
            c => c.SupportsSelectionColours && c.HasExplicitSelectionBackground,
            c => FormatColourLiteral(c.SelectionBackground)),
        new ControlPropertyDescriptor(
            "SelectionText",
            c => c.SupportsSelectionColours && c.HasExplicitSelectionText,
            c => FormatColourLiteral(c.SelectionText)),
        new ControlPropertyDescriptor(
            "TagBackgroundColour",
            c => IsTagFieldControl(c) && c.HasExplicitTagBackgroundColour,
            c => FormatColourLiteral(c.TagBackgroundColour)),
        new ControlPropertyDescriptor(
            "TagTextColour",
            c => IsTagFieldControl(c) && c.HasExplicitTagTextColour,
            c => FormatColourLiteral(c.TagTextColour)),
        new ControlPropertyDescriptor(
            "Placeholder",
            c => IsComboBoxControl(c) && !string.IsNullOrEmpty(c.PlaceholderText),
            c => "\"" + EscapeString(c.PlaceholderText) + "\""),
        new ControlPropertyDescriptor(
            "URL",
            c => IsLinkControl(c) && !string.IsNullOrEmpty(c.Url),
            c => "\"" + EscapeString(c.Url) + "\""),
        new ControlPropertyDescriptor(
            "ReadOnly",
            c => c.ReadOnly,
            c => "True"),
        new ControlPropertyDescriptor(
            "Password",
            c => IsTextFieldControl(c) && c.Password,
            c => "True"),
        new ControlPropertyDescriptor(
            "HasPasswordRevealButton",
            c => IsTextFieldControl(c) && c.HasPasswordRevealButton,
            c => "True"),
        new ControlPropertyDescriptor(
            "ShowPasswordLabel",
            c => IsTextFieldControl(c) && c.ShowPasswordLabel != "Show password",
            c => "\"" + EscapeString(c.ShowPasswordLabel) + "\""),
        new ControlPropertyDescriptor(
            "HidePasswordLabel",
            c => IsTextFieldControl(c) && c.HidePasswordLabel != "Hide password",
            c => "\"" + EscapeString(c.HidePasswordLabel) + "\""),
        new ControlPropertyDescriptor(
            "TextAlignment",
            c => IsTextAlignmentControl(c) && c.TextAlignment != DesignerControlViewModel.TextAlignLeft,
            c => FormatTextAlignmentLiteral(c.TextAlignment)),
        new ControlPropertyDescriptor(
            "VerticalTextAlignment",
            c => c.HasVerticalTextAlignmentOverride,
            c => FormatVerticalTextAlignmentLiteral(c.VerticalTextAlignment)),
        new ControlPropertyDescriptor(
            "GroupName",
            c => c.BaseControlType == "RadioButton" && !string.IsNullOrEmpty(c.GroupName),
            c => "\"" + EscapeString(c.GroupName) + "\""),
        new ControlPropertyDescriptor(
            "Checked",
            c => c.Checked,
            c => "True"),
        new ControlPropertyDescriptor(
            "Opacity",
            c => c.Opacity < 1,
            c => FormatDouble(c.Opacity)),
        new ControlPropertyDescriptor(
            "ToolTip",
            c => !string.IsNullOrEmpty(c.ToolTip),
            c => "\"" + EscapeString(c.ToolTip) + "\""),
        new ControlPropertyDescriptor(
            "Tag",
            c => !string.IsNullOrEmpty(c.Tag),
            c => "\"" + EscapeString(c.Tag) + "\""),
        new ControlPropertyDescriptor(
            "MouseCursor",
            c => c.CanBeAddedToWindow
                && !c.IsNonVisual
                && !string.Equals(DesignerControlViewModel.NormaliseMouseCursor(c.MouseCursor), "Default", StringComparison.OrdinalIgnoreCase),
            c => "MouseCursor." + DesignerControlViewModel.NormaliseMouseCursor(c.MouseCursor)),
        new ControlPropertyDescriptor(
            "FontSize",
            c => c.SupportsTypographyProperties && !IsTabPanelControl(c) && (Math.Abs(c.FontSize - 13d) > 0.01 || c.HasExplicitDesignerProperty("FontSize")),
            c => FormatDouble(c.FontSize)),
        new ControlPropertyDescriptor(
            "Bold",
            c => c.SupportsTypographyProperties && (c.Bold || c.HasExplicitDesignerProperty("Bold")),
            c => c.Bold ? "True" : "False"),
        new ControlPropertyDescriptor(
            "Italic",
            c => c.SupportsTypographyProperties && (c.Italic || c.HasExplicitDesignerProperty("Italic")),
            c => c.Italic ? "True" : "False"),
        new ControlPropertyDescriptor(
            "FontName",
            c => c.SupportsTypographyProperties && !string.IsNullOrEmpty(c.FontName),
            c => "\"" + EscapeString(c.FontName) + "\""),
        new ControlPropertyDescriptor(
            "Underline",
            c => IsLabelControl(c) && c.Underline,
            c => "True"),
        new ControlPropertyDescriptor(
            "Ellipsis",
            c => IsLabelControl(c) && c.Ellipsis,
            c => "True"),
        new ControlPropertyDescriptor(
            "TextColour",
            c => c.SupportsTextColour && c.HasExplicitTextColour,
            c => FormatColourLiteral(c.TextColour)),
        new ControlPropertyDescriptor(
            "Pressed",
            c => c.BaseControlType == "ToggleButton" && (c.Pressed || c.HasExplicitDesignerProperty("Pressed")),
            c => c.Pressed ? "True" : "False"),
        new ControlPropertyDescriptor(
            "Icon",
            "IconAsset",
            c => IsButtonControl(c) && !string.IsNullOrEmpty(c.IconAsset),
            c => "Picture.FromAsset(\"" + EscapeString(c.IconAsset) + "\")"),
        new ControlPropertyDescriptor(
            "Image",
            "ImageAsset",
            c => IsType(c, "ImageViewer") && !string.IsNullOrEmpty(c.ImageAsset),
            c => "Picture.FromAsset(\"" + EscapeString(c.ImageAsset) + "\")"),
        new ControlPropertyDescriptor(
            "IconSize",
            c => IsButtonControl(c) && (Math.Abs(c.IconSize - 16d) > 0.01 || c.HasExplicitDesignerProperty("IconSize")),
            c => FormatDouble(DesignerControlViewModel.NormaliseButtonIconSize(c.IconSize))),
        new ControlPropertyDescriptor(
            "CornerRadius",
            "ButtonCornerRadius",
            c => c.BaseControlType == "Button" && c.ButtonCornerRadius.HasValue,
            c => c.ButtonCornerRadius!.Value.ToString(CultureInfo.InvariantCulture)),
        new ControlPropertyDescriptor(
            "TextAlign",
            c => IsButtonControl(c) && c.TextAlign != "Centre",
            c => "\"" + c.TextAlign + "\""),
        new ControlPropertyDescriptor(
            "IsDefault",
            c => c.SupportsButtonDialogRoles && (c.IsDefault || c.HasExplicitDesignerProperty("IsDefault")),
            c => c.IsDefault ? "True" : "False"),
        new ControlPropertyDescriptor(
            "IsCancel",
            c => c.SupportsButtonDialogRoles && (c.IsCancel || c.HasExplicitDesignerProperty("IsCancel")),
            c => c.IsCancel ? "True" : "False"),
        new ControlPropertyDescriptor(
            "Symbol",
            c => IsButtonControl(c)
                && string.IsNullOrEmpty(c.IconAsset)
                && !string.IsNullOrEmpty(c.Symbol)
                && !c.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase),
            c => "SystemSymbol." + c.Symbol),
        new ControlPropertyDescriptor(
            "SymbolPosition",
            c => IsButtonControl(c)
                && !c.SymbolPosition.Equals("Leading", StringComparison.OrdinalIgnoreCase)
                && (!string.IsNullOrEmpty(c.IconAsset) || (!string.IsNullOrEmpty(c.Symbol) && !c.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase))),
            c => "SymbolPosition." + c.SymbolPosition),
        new ControlPropertyDescriptor(
            "BackgroundColour",
            c => DesignerControlViewModel.SupportsBackgroundColourOverrideForType(c.BaseControlType)
                && (c.HasBackgroundColour || c.BackgroundColour != 0),
            c => FormatColourLiteral(c.BackgroundColour)),
        new ControlPropertyDescriptor(
            "HasBackgroundColour",
            c => DesignerControlViewModel.SupportsBackgroundColourOverrideForType(c.BaseControlType)
                && !c.HasBackgroundColour
                && c.BackgroundColour != 0,
            _ => "False"),
        new ControlPropertyDescriptor(
            "TextColour",
            c => IsButtonControl(c)
                && (c.HasTextColour || c.TextColour != DesignerControlViewModel.DefaultTextColourForType(c.BaseControlType)),
            c => FormatColourLiteral(c.TextColour)),
        new ControlPropertyDescriptor(
            "HasTextColour",
            c => IsButtonControl(c)
                && !c.HasTextColour
                && c.TextColour != DesignerControlViewModel.DefaultTextColourForType(c.BaseControlType),
            _ => "False"),
        new ControlPropertyDescriptor(
            "Multiline",
            c => (IsLabelControl(c) || IsTagFieldControl(c)) && c.Multiline,
            c => "True"),
        new ControlPropertyDescriptor(
            "LockLeft",
            c => !c.LockLeft,
            c => "False"),
        new ControlPropertyDescriptor(
            "LockTop",
            c => !c.LockTop,
            c => "False"),
        new ControlPropertyDescriptor(
            "LockRight",
            c => c.LockRight,
            c => "True"),
        new ControlPropertyDescriptor(
            "LockBottom",
            c => c.LockBottom,
            c => "True"),
        new ControlPropertyDescriptor(
            "Minimum",
            c => c.GetRangeState().Minimum != 0d,
            c => FormatDouble(c.GetRangeState().Minimum)),
        new ControlPropertyDescriptor(
            "Maximum",
            c => c.BaseControlType == "MeterBar"
                ? c.GetRangeState().Maximum != 100d
                : Math.Abs(c.GetRangeState().Maximum - 100d) > 0.01,
            c => FormatDouble(c.GetRangeState().Maximum)),
        new ControlPropertyDescriptor(
            "Value",
            c => c.GetRangeState().Value != 0d,
            c => FormatDouble(c.GetRangeState().Value)),
        new ControlPropertyDescriptor(
            "StartAngle",
            c => c.BaseControlType == "RadialGauge" && c.GaugeStartAngle != 0d,
            c => FormatDouble(c.GaugeStartAngle)),
        new ControlPropertyDescriptor(
            "SweepAngle",
            c => c.BaseControlType == "RadialGauge" && c.GaugeSweepAngle != 360d,
            c => FormatDouble(c.GaugeSweepAngle)),
        new ControlPropertyDescriptor(
            "Thickness",
            c => (c.BaseControlType == "RadialGauge" ||
                  c.BaseControlType == "MeterBar")
                && c.GaugeThickness != 12d,
            c => FormatDouble(c.GaugeThickness)),
        new ControlPropertyDescriptor(
            "RoundedEnds",
            c => c.BaseControlType == "RadialGauge" && !c.GaugeRoundedEnds,
            _ => "False"),
        new ControlPropertyDescriptor(
            "ShowValue",
            c => (c.BaseControlType == "RadialGauge" ||
                  c.BaseControlType == "MeterBar")
                && !c.GaugeShowValue,
            c => c.GaugeShowValue ? "True" : "False"),
        new ControlPropertyDescriptor(
            "ValueText",
            c => (c.BaseControlType == "RadialGauge" ||
                  c.BaseControlType == "MeterBar") && c.GaugeValueText != "",
            c => "\"" + EscapeString(c.GaugeValueText) + "\""),
        new ControlPropertyDescriptor(
            "Caption",
            c => (c.BaseControlType == "RadialGauge" ||
                  c.BaseControlType == "MeterBar") && c.GaugeCaption != "",
            c => "\"" + EscapeString(c.GaugeCaption) + "\""),
        new ControlPropertyDescriptor(
            "Thresholds",
            c => c.BaseControlType == "RadialGauge" && c.GaugeThresholds != string.Empty,
            c => "\"" + EscapeString(c.GaugeThresholds) + "\""),
        new ControlPropertyDescriptor(
            "FillColour",
            c => (c.BaseControlType == "RadialGauge" ||
                  c.BaseControlType == "MeterBar") &&
                 c.GaugeFillColour != null,
            c => FormatColourLiteral(c.GaugeFillColour!.Value)),
        new ControlPropertyDescriptor(
            "TrackColour",
            c => (c.BaseControlType == "RadialGauge" ||
                  c.BaseControlType == "MeterBar") &&
                 c.GaugeTrackColour != null,
            c => FormatColourLiteral(c.GaugeTrackColour!.Value)),
        new ControlPropertyDescriptor(
            "TextColour",
            c => (c.BaseControlType == "RadialGauge" ||
                  c.BaseControlType == "MeterBar") &&
                 c.GaugeTextColour != null,
            c => FormatColourLiteral(c.GaugeTextColour!.Value)),
        new ControlPropertyDescriptor(
            "Indeterminate",
            c => c.Indeterminate,
            c => "True"),
        new ControlPropertyDescriptor(
            "BackgroundColour",
            c => IsBackgroundColourControl(c)
                && (c.BackgroundColour != DesignerControlViewModel.DefaultBackgroundColourForType(c.BaseControlType)
                    || c.HasExplicitDesignerProperty("BackgroundColour")),
            c => FormatColourLiteral(c.BackgroundColour)),
        new ControlPropertyDescriptor(
            "FillColour",
            c => IsProgressBarControl(c)
                && (c.FillColour != unchecked((int)0xFF0078D4)
                    || c.HasExplicitDesignerProperty("FillColour")),
            c => FormatColourLiteral(c.FillColour)),
        new ControlPropertyDescriptor(
            "ClipContents",
            c => (IsContainerControl(c) || IsGroupBoxControl(c)) && !c.ClipContents,
            c => c.ClipContents ? "True" : "False"),
        new ControlPropertyDescriptor(
            "Orientation",
            c => IsSeparatorControl(c) && !string.Equals(c.Orientation, "Horizontal", StringComparison.OrdinalIgnoreCase),
            c => "Orientation." + DesignerControlViewModel.NormaliseOrientation(c.Orientation, "Horizontal")),
        new ControlPropertyDescriptor(
            "Thickness",
            c => IsSeparatorControl(c) && Math.Abs(CoerceSeparatorThickness(c.Thickness) - 1d) > 0.01,
            c => FormatDouble(CoerceSeparatorThickness(c.Thickness))),
        new ControlPropertyDescriptor(
            "Orientation",
            c => IsSplitterControl(c) && !string.Equals(c.Orientation, "Vertical", StringComparison.OrdinalIgnoreCase),
            c => "Orientation." + DesignerControlViewModel.NormaliseOrientation(c.Orientation, "Vertical")),
        new ControlPropertyDescriptor(
            "Thickness",
            c => IsSplitterControl(c) && Math.Abs(CoerceSplitterThickness(c.Thickness) - 6d) > 0.01,
            c => FormatDouble(CoerceSplitterThickness(c.Thickness))),
        new ControlPropertyDescriptor(
            "MinimumBeforeArea",
            c => IsSplitterControl(c) && c.MinimumBeforeArea > 0,
            c => FormatDouble(c.MinimumBeforeArea)),
        new ControlPropertyDescriptor(
            "MinimumAfterArea",
            c => IsSplitterControl(c) && c.MinimumAfterArea > 0,
            c => FormatDouble(c.MinimumAfterArea)),
        new ControlPropertyDescriptor(
            "ShowsPreview",
            c => IsSplitterControl(c) && c.ShowsPreview,
            c => "True"),
        new ControlPropertyDescriptor(
            "DragIncrement",
            c => IsSplitterControl(c) && Math.Abs(c.DragIncrement - 1d) > 0.01,
            c => FormatDouble(Math.Max(0d, c.DragIncrement))),
        new ControlPropertyDescriptor(
            "TickFrequency",
            c => IsSliderControl(c) && c.TickFrequency > 0,
            c => FormatDouble(c.TickFrequency)),
        new ControlPropertyDescriptor(
            "TickPlacement",
            c => IsSliderControl(c) && !string.Equals(c.TickPlacement, "BottomRight", StringComparison.OrdinalIgnoreCase),
            c => "TickPlacement." + DesignerControlViewModel.NormaliseTickPlacement(c.TickPlacement)),
        new ControlPropertyDescriptor(
            "Orientation",
            c => IsSliderControl(c) && !string.Equals(c.Orientation, "Horizontal", StringComparison.OrdinalIgnoreCase),
            c => "Orientation." + DesignerControlViewModel.NormaliseOrientation(c.Orientation, "Horizontal")),
        new ControlPropertyDescriptor(
            "SnapToTicks",
            c => IsSliderControl(c) && c.SnapToTicks,
            c => "True"),
        new ControlPropertyDescriptor("Increment", c => IsNumericTextFieldControl(c) && Math.Abs(c.Increment - 1d) > 0.01, c => FormatDouble(c.Increment)),
        new ControlPropertyDescriptor("DecimalPlaces", c => IsNumericTextFieldControl(c) && c.DecimalPlaces > 0, c => Math.Clamp(c.DecimalPlaces, 0, 15).ToString()),
        new ControlPropertyDescriptor("UseGroupingSeparators", c => IsNumericTextFieldControl(c) && c.UseGroupingSeparators, _ => "True"),
        new ControlPropertyDescriptor("HasUpDownButtons", c => IsNumericTextFieldControl(c) && !c.HasUpDownButtons, _ => "False"),
        new ControlPropertyDescriptor(
            "CharacterCase",
            c => IsTextFieldControl(c) && !string.Equals(c.CharacterCase, "Normal", StringComparison.OrdinalIgnoreCase),
            c => "CharacterCase." + NormaliseCharacterCase(c.CharacterCase)),
        new ControlPropertyDescriptor(
            "InputMask",
            c => IsTextFieldControl(c) && !string.IsNullOrEmpty(c.InputMask),
            c => "\"" + EscapeString(c.InputMask) + "\""),
        new ControlPropertyDescriptor(
            "AllowFocus",
            c => c.AllowFocus,
            _ => "True"),
        new ControlPropertyDescriptor(
            "AllowFocusRing",
            c => !c.AllowFocusRing,
            _ => "False"),
        new ControlPropertyDescriptor(
            "BackdropStretch",
            c => IsBackdropControl(c) && !string.Equals(c.BackdropStretch, "Uniform", StringComparison.OrdinalIgnoreCase),
            c => "ImageStretch." + c.BackdropStretch),
        new ControlPropertyDescriptor(
            "BackColour",
            c => IsGameCanvasControl(c) && c.BackColour != unchecked((int)0xFF101010),
            c => FormatColourLiteral(c.BackColour)),
        new ControlPropertyDescriptor(
            "FrameRate",
            c => c.FrameRate != 60d,
            c => ((int)c.FrameRate).ToString()),
        new ControlPropertyDescriptor(
            "Locale",
            c => (IsDateTimePickerControl(c) || IsCalendarControl(c)) && !string.IsNullOrEmpty(c.DateTimePickerLocaleIdentifier),
            c => "Locale.FromIdentifier(\"" + EscapeString(c.DateTimePickerLocaleIdentifier) + "\")"),
        new ControlPropertyDescriptor(
            "SelectedDate",
            c => (IsDateTimePickerControl(c) || IsCalendarControl(c)) && !string.IsNullOrEmpty(c.SelectedDate),
            c => "DateTime.Parse(\"" + c.SelectedDate + "\")"),
        new ControlPropertyDescriptor(
            "DisplayDateStart",
            c => IsDateTimePickerControl(c) && !string.IsNullOrEmpty(c.DisplayDateStart),
            c => "DateTime.Parse(\"" + c.DisplayDateStart + "\")"),
        new ControlPropertyDescriptor(
            "DisplayDateEnd",
            c => IsDateTimePickerControl(c) && !string.IsNullOrEmpty(c.DisplayDateEnd),
            c => "DateTime.Parse(\"" + c.DisplayDateEnd + "\")"),
        new ControlPropertyDescriptor(
            "Watermark",
            c => IsDateTimePickerControl(c) && !string.IsNullOrEmpty(c.Watermark),
            c => "\"" + EscapeString(c.Watermark) + "\""),
        new ControlPropertyDescriptor(
            "DisplayDateStart",
            c => IsCalendarControl(c) && !string.IsNullOrEmpty(c.CalendarDisplayDateStart),
            c => "DateTime.Parse(\"" + c.CalendarDisplayDateStart + "\")"),
        new ControlPropertyDescriptor(
            "DisplayDateEnd",
            c => IsCalendarControl(c) && !string.IsNullOrEmpty(c.CalendarDisplayDateEnd),
            c => "DateTime.Parse(\"" + c.CalendarDisplayDateEnd + "\")"),
        new ControlPropertyDescriptor(
            "DisplayDate",
            c => IsCalendarControl(c) && !string.IsNullOrEmpty(c.CalendarDisplayDate),
            c => "DateTime.Parse(\"" + c.CalendarDisplayDate + "\")"),
        new ControlPropertyDescriptor(
            "ViewMode",
            c => IsCalendarControl(c) && !string.Equals(c.CalendarViewMode, "Month", StringComparison.OrdinalIgnoreCase),
            c => "CalendarViewMode." + DesignerControlViewModel.NormaliseCalendarViewMode(c.CalendarViewMode)),
        new ControlPropertyDescriptor(
            "FirstDayOfWeek",
            c => IsCalendarControl(c) && c.CalendarFirstDayOfWeek != 0,
            c => Math.Clamp(c.CalendarFirstDayOfWeek, 0, 6).ToString()),
        new ControlPropertyDescriptor(
            "ShowWeekends",
            c => IsCalendarControl(c) && !c.CalendarShowWeekends,
            c => "False"),
        new ControlPropertyDescriptor(
            "WorkDayStartHour",
            c => IsCalendarControl(c) && c.CalendarWorkDayStartHour != 8,
            c => Math.Clamp(c.CalendarWorkDayStartHour, 0, 23).ToString()),
        new ControlPropertyDescriptor(
            "WorkDayEndHour",
            c => IsCalendarControl(c) && c.CalendarWorkDayEndHour != 18,
            c => Math.Clamp(c.CalendarWorkDayEndHour, 1, 24).ToString()),
        new ControlPropertyDescriptor(
            "TimeSlotMinutes",
            c => IsCalendarControl(c) && c.CalendarTimeSlotMinutes != 30,
            c => Math.Clamp(c.CalendarTimeSlotMinutes, 1, 1440).ToString()),
        new ControlPropertyDescriptor(
            "IsTodayHighlighted",
            c => IsCalendarControl(c) && !c.CalendarIsTodayHighlighted,
            c => "False"),
        new ControlPropertyDescriptor(
            "ShowTimeIndicator",
            c => IsCalendarControl(c) && !c.CalendarShowTimeIndicator,
            c => "False"),
        new ControlPropertyDescriptor(
            "Hour",
            c => IsTimePickerControl(c) && c.TimePickerInitialTimeSet,
            c => Math.Clamp(c.Hour, 0, 23).ToString()),
        new ControlPropertyDescriptor(
            "Minute",
            c => IsTimePickerControl(c) && c.TimePickerInitialTimeSet,
            c => Math.Clamp(c.Minute, 0, 59).ToString()),
        new ControlPropertyDescriptor(
            "Second",
            c => IsTimePickerControl(c) && c.TimePickerInitialTimeSet,
            c => Math.Clamp(c.Second, 0, 59).ToString()),
        new ControlPropertyDescriptor(
            "UseSeconds",
            c => IsTimePickerControl(c) && c.UseSeconds,
            c => "True"),
        new ControlPropertyDescriptor(
            "Use24HourClock",
            c => !c.Use24HourClock,
            c => "False"),
        new ControlPropertyDescriptor(
            "MinuteIncrement",
            c => c.MinuteIncrement != 1,
            c => c.MinuteIncrement.ToString()),
        new ControlPropertyDescriptor(
            "SelectedColour",
            c => c.SelectedColour != unchecked((int)0xFFFFFFFF),
            c => FormatColourLiteral(c.SelectedColour)),
        new ControlPropertyDescriptor(
            "ShowAlpha",
            c => !c.ShowAlpha,
            c => "False"),
        new ControlPropertyDescriptor(
            "SelectedView",
            c => IsColourPickerControl(c)
                && !string.Equals(DesignerControlViewModel.NormaliseColourPickerView(c.ColourPickerSelectedView), "Spectrum", StringComparison.OrdinalIgnoreCase),
            c => "ColourPickerView." + DesignerControlViewModel.NormaliseColourPickerView(c.ColourPickerSelectedView)),
        new ControlPropertyDescriptor(
            "Palette",
            c => IsColourPickerControl(c)
                && !string.Equals(DesignerControlViewModel.NormaliseColourPickerPalette(c.ColourPickerPalette), "Standard", StringComparison.OrdinalIgnoreCase),
            c => "ColourPickerPalette." + DesignerControlViewModel.NormaliseColourPickerPalette(c.ColourPickerPalette)),
        new ControlPropertyDescriptor(
            "TabFontSize",
            c => IsTabPanelControl(c) && (Math.Abs(c.TabFontSize - 13d) > 0.01 || c.HasExplicitDesignerProperty("FontSize")),
            c => FormatDouble(c.TabFontSize)),
        new ControlPropertyDescriptor(
            "TabOverflowMode",
            c => IsTabPanelControl(c) && c.TabOverflowMode != "Scroll",
            c => "TabOverflowMode." + (c.TabOverflowMode == "Scroll" ? "Scroll" : "Wrap")),
        new ControlPropertyDescriptor(
            "ShowCloseButtons",
            c => IsTabPanelControl(c) && c.ShowCloseButtons,
            c => "True"),
        new ControlPropertyDescriptor(
            "AllowTabReordering",
            c => IsTabPanelControl(c) && c.AllowTabReordering,
            c => "True"),
        new ControlPropertyDescriptor(
            "HasBorder",
            c => IsMarkdownViewerControl(c) && (c.HasExplicitDesignerProperty("HasBorder") || c.HasBorder),
            c => c.HasBorder ? "True" : "False"),
        new ControlPropertyDescriptor(
            "HasBorder",
            c => !IsMarkdownViewerControl(c) && (IsListBoxControl(c) ? !c.HasBorder : c.HasBorder),
            c => IsListBoxControl(c) ? "False" : "True"),
        new ControlPropertyDescriptor(
            "BorderThickness",
            c => IsMarkdownViewerControl(c) && (c.HasExplicitDesignerProperty("BorderThickness") || c.BorderThickness != 1),
            c => c.BorderThickness.ToString()),
        new ControlPropertyDescriptor(
            "BorderThickness",
            c => !IsMarkdownViewerControl(c) && c.HasBorder && c.BorderThickness != 1,
            c => c.BorderThickness.ToString()),
        new ControlPropertyDescriptor(
            "BorderColour",
            c => IsMarkdownViewerControl(c) && (c.HasExplicitDesignerProperty("BorderColour") || c.BorderColour != unchecked((int)0xFFD1D5DB)),
            c => FormatColourLiteral(c.BorderColour)),
        new ControlPropertyDescriptor(
            "BorderColour",
            c => !IsMarkdownViewerControl(c) && c.HasBorder && c.BorderColour != unchecked((int)0xFF000000),
            c => FormatColourLiteral(c.BorderColour)),
        new ControlPropertyDescriptor(
            "HasHeaders",
            c => !c.HasHeaders,
            c => "False"),
        new ControlPropertyDescriptor(
            "GridLinesVisible",
            c => c.GridLinesVisible,
            c => "True"),
        new ControlPropertyDescriptor(
            "SelectionMode",
            c => c.BaseControlType != "SegmentedButton" && c.SelectionMode != "Single",
            c => "\"" + c.SelectionMode + "\""),
        new ControlPropertyDescriptor(
            "PreserveSelectionOnEmptyClick",
            c => IsListBoxControl(c) && c.PreserveSelectionOnEmptyClick,
            c => "True"),
        new ControlPropertyDescriptor(
            "ColumnSortable",
            c => c.ColumnSortable,
            c => "True"),
        new ControlPropertyDescriptor(
            "ColumnSortCycleToNone",
            c => IsListBoxControl(c) && c.ColumnSortCycleToNone,
            c => "True"),
        new ControlPropertyDescriptor(
            "AllowColumnReorder",
            c => IsListBoxControl(c) && !c.AllowColumnReorder,
            c => "False"),
        new ControlPropertyDescriptor(
            "AllowColumnResize",
            c => IsListBoxControl(c) && !c.AllowColumnResize,
            c => "False"),
        new ControlPropertyDescriptor(
            "EditOnDoubleClick",
            c => IsListBoxControl(c) && !c.EditOnDoubleClick,
            c => "False"),
        new ControlPropertyDescriptor(
            "HoverHighlight",
            c => !c.HoverHighlight,
            c => "False"),
        new ControlPropertyDescriptor(
            "HighlightCurrentCell",
            c => c.HighlightCurrentCell,
            c => "True"),
        new ControlPropertyDescriptor(
            "RowHeight",
            c => (IsListBoxControl(c)
                || IsTreeViewControl(c)
                || c.BaseControlType == "RadioButtonGroup")
                && c.RowHeight > 0,
            c => c.RowHeight.ToString()),
        new ControlPropertyDescriptor(
            "RowSpacing",
            c => c.BaseControlType == "RadioButtonGroup" && c.RowSpacing != 4,
            c => Math.Max(0, c.RowSpacing).ToString()),
        new ControlPropertyDescriptor(
            "Orientation",
            c => c.BaseControlType == "RadioButtonGroup" && !string.Equals(c.Orientation, "Vertical", StringComparison.OrdinalIgnoreCase),
            c => "Orientation." + DesignerControlViewModel.NormaliseOrientation(c.Orientation, "Vertical")),
        new ControlPropertyDescriptor(
            "HeaderHeight",
            c => IsListBoxControl(c) && c.HeaderHeight > 0,
            c => c.HeaderHeight.ToString()),
        new ControlPropertyDescriptor(
            "AllowDragReorder",
            c => c.AllowDragReorder,
            c => "True"),
        new ControlPropertyDescriptor(
            "HasClearButton",
            c => !c.HasClearButton,
            c => "False"),
        new ControlPropertyDescriptor(
            "AutoComplete",
            c => !c.AutoComplete,
            c => "False"),
        new ControlPropertyDescriptor(
            "Sorted",
            c => c.Sorted,
            c => "True"),
        new ControlPropertyDescriptor(
            "Stretch",
            c => c.Stretch != "Uniform",
            c => "ImageStretch." + c.Stretch),
        new ControlPropertyDescriptor(
            "StretchDirection",
            c => c.StretchDirection != "Both",
            c => "ImageStretchDirection." + c.StretchDirection),
        new ControlPropertyDescriptor(
            "ImageAlignment",
            c => c.ImageAlignment != "Centre",
            c => "ImageAlignment." + c.ImageAlignment),
        new ControlPropertyDescriptor(
            "Title",
            c => IsChartControl(c) && !string.IsNullOrEmpty(c.ChartTitle),
            c => "\"" + EscapeString(c.ChartTitle) + "\""),
        new ControlPropertyDescriptor(
            "Subtitle",
            c => IsChartControl(c) && !string.IsNullOrEmpty(c.ChartSubtitle),
            c => "\"" + EscapeString(c.ChartSubtitle) + "\""),
        new ControlPropertyDescriptor(
            "TitleFontName",
            c => IsChartControl(c) && !string.IsNullOrEmpty(c.ChartTitleFontName),
            c => "\"" + EscapeString(c.ChartTitleFontName) + "\""),
        new ControlPropertyDescriptor(
            "TitleFontSize",
            c => IsChartControl(c) && (Math.Abs(c.ChartTitleFontSize - 15d) > 0.01 || c.HasExplicitDesignerProperty("ChartTitleFontSize")),
            c => FormatDouble(c.ChartTitleFontSize)),
        new ControlPropertyDescriptor(
            "LegendFontName",
            c => IsChartControl(c) && !string.IsNullOrEmpty(c.ChartLegendFontName),
            c => "\"" + EscapeString(c.ChartLegendFontName) + "\""),
        new ControlPropertyDescriptor(
            "LegendFontSize",
            c => IsChartControl(c) && (Math.Abs(c.ChartLegendFontSize - 11d) > 0.01 || c.HasExplicitDesignerProperty("ChartLegendFontSize")),
            c => FormatDouble(c.ChartLegendFontSize)),
        new ControlPropertyDescriptor(
            "LabelAngle",
            c => IsChartControl(c) && Math.Abs(c.ChartLabelAngle - 0d) > 0.01,
            c => FormatDouble(c.ChartLabelAngle)),
        new ControlPropertyDescriptor(
            "Type",
            c => IsChartControl(c) && c.ChartType != "Bar",
            c => "ChartType." + c.ChartType),
        new ControlPropertyDescriptor(
            "ShowLegend",
            c => IsChartControl(c) && !c.ShowLegend,
            c => "False"),
        new ControlPropertyDescriptor(
            "ShowGrid",
            c => IsChartControl(c) && !c.ShowGrid,
            c => "False"),
        new ControlPropertyDescriptor(
            "ShowValues",
            c => IsChartControl(c) && c.ShowValues,
            c => "True"),
        new ControlPropertyDescriptor(
            "ShowTooltips",
            c => IsChartControl(c) && !c.ShowTooltips,
            c => "False"),
        new ControlPropertyDescriptor(
            "Type",
            c => IsShapeControl(c)
                && !string.Equals(DesignerControlViewModel.NormaliseShapeType(c.ShapeType), "Rectangle", StringComparison.OrdinalIgnoreCase),
            c => "ShapeType." + DesignerControlViewModel.NormaliseShapeType(c.ShapeType)),
        new ControlPropertyDescriptor(
            "FillColour",
            c => IsShapeControl(c) && c.ShapeFillColour != 0,
            c => FormatColourLiteral(c.ShapeFillColour)),
        new ControlPropertyDescriptor(
            "BorderColour",
            c => IsShapeControl(c) && c.HasExplicitShapeBorderColour,
            c => FormatColourLiteral(c.ShapeBorderColour)),
        new ControlPropertyDescriptor(
            "BorderThickness",
            c => IsShapeControl(c) && Math.Abs(c.ShapeBorderThickness - 1d) > 0.01,
            c => FormatDouble(c.ShapeBorderThickness)),
        new ControlPropertyDescriptor(
            "CornerRadius",
            c => IsShapeControl(c) && c.ShapeCornerRadius > 0d,
            c => FormatDouble(c.ShapeCornerRadius)),
        new ControlPropertyDescriptor(
            "Active",
            c => IsSpinnerControl(c) && c.SpinnerActive,
            c => "True"),
        new ControlPropertyDescriptor(
            "Colour",
            c => IsSpinnerControl(c) && c.HasExplicitSpinnerColour,
            c => FormatColourLiteral(c.SpinnerColour)),
    ];

    /// <summary>
    /// Output names that match the Left, Top, Width and Height descriptors and the four Lock
    /// descriptors. This set uses the written names "Left" and "Top", while
    /// ProjectControlPlacementPropertyNames uses "X" and "Y". A membership test therefore has to
    /// use the same naming as the set. A lookup for "X" in this set fails even though it describes
    /// the same position.
    /// </summary>
    private static readonly HashSet<string> NonVisualSkipProperties =
    [
        "Left",
        "Top",
        "Width",
        "Height",
        "LockLeft",
        "LockTop",
        "LockRight",
        "LockBottom"
    ];

    /// <summary>
    /// Holds the same eight placement properties as NonVisualSkipProperties, but spelled with the
    /// second names carried by the first four descriptors. For example, "X" is the second name of
    /// Left and "Y" is the second name of Top. Width and Height keep the same name in both. Because
    /// HashSet&lt;string&gt; uses ordinal comparison by default, "x" would not match "X".
    /// </summary>
    private static readonly HashSet<string> ProjectControlPlacementPropertyNames =
    [
        "X",
        "Y",
        "Width",
        "Height",
        "LockLeft",
        "LockTop",
        "LockRight",
        "LockBottom"
    ];

    /// <summary>
    /// Both entries come from nameof on DesignerControlViewModel. If either view-model property is
    /// renamed, the compiler updates this set, or the build fails, so the strings cannot silently
    /// drift apart. BackgroundColour and ClipContents are the only two members.
    /// </summary>
    private static readonly HashSet<string> InheritedAwareDesignerPropertyNames =
    [
        nameof(DesignerControlViewModel.BackgroundColour),
        nameof(DesignerControlViewModel.ClipContents)
    ];

    /// <summary>
    /// The fourteen event names listed for every control, in a fixed order: opening, mouse, focus
    /// and drag-and-drop events. An array keeps the order as written. Each name appears once, which
    /// matters because AllEventNames is a set and would merge any duplicate.
    /// </summary>
    private static readonly string[] BaseControlEvents =
    [
        "Opening",
        "MouseDown",
        "MouseUp",
        "MouseMove",
        "MouseDrag",
        "MouseWheel",
        "MouseEnter",
        "MouseExit",
        "FocusReceived",
        "FocusLost",
        "DragEnter",
        "DragOver",
        "DragExit",
        "Drop"
    ];

    /// <summary>
    /// Static field initialisers within this file run in textual order. That means
    /// BaseControlEvents and every table above are already assigned when BuildAllEventNames runs.
    /// C# does not define the order between initialisers placed in different partial files of the
    /// class. A field declared in another file may still be null at this point.
    /// </summary>
    private static readonly HashSet<string> AllEventNames = BuildAllEventNames();

    /// <summary>
    /// An AsyncLocal gives each asynchronous flow its own value, starting at the default of 0. A
    /// value set inside an awaited child flow is seen by that flow and its descendants but does not
    /// flow back to the caller. Counts from concurrent operations therefore stay separate and do
    /// not add into one shared total.
    /// </summary>
    private static readonly AsyncLocal<long> _designerSourceParseCount = new();
}
