/*
 * Table-driven rules that turn a designer control model into written property assignments: each
 * descriptor tests the control and, when the test passes, renders the value as literal text such
 * as an escaped quoted string, True or False, a colour literal, a number, or a member reference
 * like Orientation.Vertical. Entries generally pass only when a value differs from the default
 * written inside the entry, or when the control records that property as explicitly set, so
 * untouched defaults are left out. Control-kind checks keep kind-specific entries apart, so one
 * written name such as Volume, HasBorder or CornerRadius appears in several entries. The remaining
 * fields hold placement name sets, base event names and a static per-async-flow counter.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.IO.Compression;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Models;

public partial class TelsarenSolution
{
    /// <summary>
    /// Each entry holds a written property name, a predicate deciding whether to write it, and a
    /// formatter giving its literal text; entries with two names, like Left and X, pair the written
    /// name with a second one. Formatters can clamp: a GroupBox BorderThickness of -3 passes the !=
    /// 1 test and is written as 0, and X = 12.7 is written as 12 by the int cast. Most double
    /// checks allow 0.01 slack, so a splitter DragIncrement of 1.005 is skipped, while MeterBar
    /// Maximum compares exactly. A non-empty Html suppresses Source, IconAsset suppresses Symbol,
    /// and a search field writes PlaceholderText even when empty.
    /// </summary>
    private static readonly ControlPropertyDescriptor[] ControlPropertyDescriptors =
    [
        new("Left", "X", c => c.X != 0, c => ((int)c.X).ToString()),
        new("Top", "Y", c => c.Y != 0, c => ((int)c.Y).ToString()),
        new("Width", "Width", _ => true, c => ((int)c.Width).ToString()),
        new("Height", "Height", _ => true, c => ((int)c.Height).ToString()),
        new("MaximumCharactersAllowed", c => IsTextInputControl(c) && c.MaximumCharactersAllowed > 0, c => c.MaximumCharactersAllowed.ToString()),
        new("AcceptTabs", c => IsTextAreaControl(c) && c.AcceptTabs, _ => "True"),
        new("Text", c => DesignerControlViewModel.SupportsTextProperty(c.BaseControlType), c => $"\"{EscapeString(c.Text)}\""),
        new("BasePath", c => IsNonDefaultMarkdownProperty(c, "BasePath", !string.IsNullOrEmpty(c.BasePath)), c => $"\"{EscapeString(c.BasePath)}\""),
        new("MaximumImageDownloadSize", c => IsNonDefaultMarkdownProperty(c, "MaximumImageDownloadSize", c.MaximumImageDownloadSize != 20_971_520), c => c.MaximumImageDownloadSize.ToString()),
        new("CodeFontName", c => IsNonDefaultMarkdownProperty(c, "CodeFontName", !string.Equals(c.CodeFontName, "Menlo, Consolas, monospace", StringComparison.Ordinal)), c => $"\"{EscapeString(c.CodeFontName)}\""),
        new("AllowRawHTML", c => IsNonDefaultMarkdownProperty(c, "AllowRawHTML", c.AllowRawHTML), c => c.AllowRawHTML ? "True" : "False"),
        new("OpenLinksInBrowser", c => IsNonDefaultMarkdownProperty(c, "OpenLinksInBrowser", !c.OpenLinksInBrowser), c => c.OpenLinksInBrowser ? "True" : "False"),
        new("PreserveScrollPosition", c => IsNonDefaultMarkdownProperty(c, "PreserveScrollPosition", !c.PreserveScrollPosition), c => c.PreserveScrollPosition ? "True" : "False"),
        new("SelectionEnabled", c => IsNonDefaultMarkdownProperty(c, "SelectionEnabled", !c.SelectionEnabled), c => c.SelectionEnabled ? "True" : "False"),
        new("WrapText", c => IsTextAreaControl(c) ? !c.WrapText : IsNonDefaultMarkdownProperty(c, "WrapText", !c.WrapText), c => c.WrapText ? "True" : "False"),
        new("Padding", c => IsNonDefaultMarkdownProperty(c, "Padding", c.Padding != 8), c => c.Padding.ToString()),
        new("CornerRadius", c => IsNonDefaultMarkdownProperty(c, "CornerRadius", c.CornerRadius != 0), c => c.CornerRadius.ToString()),
        new("BaseFontSize", c => IsNonDefaultMarkdownProperty(c, "BaseFontSize", Math.Abs(c.BaseFontSize - 13) > 0.01), c => FormatDouble(c.BaseFontSize)),
        new("LineSpacing", c => IsNonDefaultMarkdownProperty(c, "LineSpacing", Math.Abs(c.LineSpacing - 2) > 0.01), c => FormatDouble(c.LineSpacing)),
        new("Heading1Scale", c => IsNonDefaultMarkdownProperty(c, "Heading1Scale", Math.Abs(c.Heading1Scale - 2) > 0.01), c => FormatDouble(c.Heading1Scale)),
        new("Heading2Scale", c => IsNonDefaultMarkdownProperty(c, "Heading2Scale", Math.Abs(c.Heading2Scale - 1.6) > 0.01), c => FormatDouble(c.Heading2Scale)),
        new("Heading3Scale", c => IsNonDefaultMarkdownProperty(c, "Heading3Scale", Math.Abs(c.Heading3Scale - 1.3) > 0.01), c => FormatDouble(c.Heading3Scale)),
        new("Heading4Scale", c => IsNonDefaultMarkdownProperty(c, "Heading4Scale", Math.Abs(c.Heading4Scale - 1.1) > 0.01), c => FormatDouble(c.Heading4Scale)),
        new("CodeFontSize", c => IsNonDefaultMarkdownProperty(c, "CodeFontSize", Math.Abs(c.CodeFontSize - 12) > 0.01), c => FormatDouble(c.CodeFontSize)),
        new("BackgroundColour", c => IsNonDefaultMarkdownProperty(c, "BackgroundColour", c.BackgroundColour != 0), c => FormatColourLiteral(c.BackgroundColour)),
        new("TextColour", c => IsNonDefaultMarkdownProperty(c, "TextColour", c.TextColour != unchecked((int)0xFF111827)), c => FormatColourLiteral(c.TextColour)),
        new("HeadingColour", c => IsNonDefaultMarkdownProperty(c, "HeadingColour", c.HeadingColour != unchecked((int)0xFF111827)), c => FormatColourLiteral(c.HeadingColour)),
        new("LinkColour", c => IsNonDefaultMarkdownProperty(c, "LinkColour", c.LinkColour != unchecked((int)0xFF2563EB)), c => FormatColourLiteral(c.LinkColour)),
        new("VisitedLinkColour", c => IsNonDefaultMarkdownProperty(c, "VisitedLinkColour", c.VisitedLinkColour != unchecked((int)0xFF7C3AED)), c => FormatColourLiteral(c.VisitedLinkColour)),
        new("StrongColour", c => IsNonDefaultMarkdownProperty(c, "StrongColour", c.StrongColour != unchecked((int)0xFF111827)), c => FormatColourLiteral(c.StrongColour)),
        new("EmphasisColour", c => IsNonDefaultMarkdownProperty(c, "EmphasisColour", c.EmphasisColour != unchecked((int)0xFF374151)), c => FormatColourLiteral(c.EmphasisColour)),
        new("InlineCodeTextColour", c => IsNonDefaultMarkdownProperty(c, "InlineCodeTextColour", c.InlineCodeTextColour != unchecked((int)0xFFB91C1C)), c => FormatColourLiteral(c.InlineCodeTextColour)),
        new("InlineCodeBackgroundColour", c => IsNonDefaultMarkdownProperty(c, "InlineCodeBackgroundColour", c.InlineCodeBackgroundColour != unchecked((int)0xFFF3F4F6)), c => FormatColourLiteral(c.InlineCodeBackgroundColour)),
        new("CodeBlockBackgroundColour", c => IsNonDefaultMarkdownProperty(c, "CodeBlockBackgroundColour", c.CodeBlockBackgroundColour != unchecked((int)0xFFF9FAFB)), c => FormatColourLiteral(c.CodeBlockBackgroundColour)),
        new("CodeBlockBorderColour", c => IsNonDefaultMarkdownProperty(c, "CodeBlockBorderColour", c.CodeBlockBorderColour != unchecked((int)0xFFE5E7EB)), c => FormatColourLiteral(c.CodeBlockBorderColour)),
        new("BlockquoteBorderColour", c => IsNonDefaultMarkdownProperty(c, "BlockquoteBorderColour", c.BlockquoteBorderColour != unchecked((int)0xFFD1D5DB)), c => FormatColourLiteral(c.BlockquoteBorderColour)),
        new("BlockquoteTextColour", c => IsNonDefaultMarkdownProperty(c, "BlockquoteTextColour", c.BlockquoteTextColour != unchecked((int)0xFF4B5563)), c => FormatColourLiteral(c.BlockquoteTextColour)),
        new("RuleColour", c => IsNonDefaultMarkdownProperty(c, "RuleColour", c.RuleColour != unchecked((int)0xFFE5E7EB)), c => FormatColourLiteral(c.RuleColour)),
        new("SelectionColour", c => IsNonDefaultMarkdownProperty(c, "SelectionColour", c.SelectionColour != unchecked((int)0x663B82F6)), c => FormatColourLiteral(c.SelectionColour)),
        new("MarkdownText", c => IsMarkdownViewerControl(c) && !string.IsNullOrEmpty(c.MarkdownText), c => $"\"{EscapeString(c.MarkdownText)}\""),
        new("AutoPlay", "VideoAutoPlay", c => IsVideoPlayerControl(c) && c.VideoAutoPlay, _ => "True"),
        new("ShowControls", "VideoShowControls", c => IsVideoPlayerControl(c) && !c.VideoShowControls, _ => "False"),
        new("Loop", "VideoLoop", c => IsVideoPlayerControl(c) && c.VideoLoop, _ => "True"),
        new("Muted", "VideoMuted", c => IsVideoPlayerControl(c) && c.VideoMuted, _ => "True"),
        new("Volume", "VideoVolume", c => IsVideoPlayerControl(c) && c.VideoVolume != 1.0, c => FormatDouble(DesignerControlViewModel.NormaliseVideoVolume(c.VideoVolume))),
        new("Stretch", "VideoStretch", c => IsVideoPlayerControl(c) && c.VideoStretch != "Uniform", c => $"ImageStretch.{DesignerControlViewModel.NormaliseVideoStretch(c.VideoStretch)}"),
        new("ResourceName", "VideoResourceName", c => IsVideoPlayerControl(c) && c.VideoResourceName.Length > 0, c => $"\"{EscapeString(c.VideoResourceName)}\""),
        new("ShowToolbar", c => IsPdfViewerControl(c) && !c.PdfShowToolbar, _ => "False"),
        new("ShowDownloadButton", c => IsPdfViewerControl(c) && !c.PdfShowDownloadButton, _ => "False"),
        new("Zoom", c => IsPdfViewerControl(c) && c.PdfZoom != 1.0, c => c.PdfZoom.ToString("0.0###############", CultureInfo.InvariantCulture)),
        new("ZoomMode", c => IsPdfViewerControl(c), c => $"PDFZoomMode.{DesignerControlViewModel.NormalisePdfZoomMode(c.PdfZoomMode)}"),
        new("ResourceName", c => IsPdfViewerControl(c) && c.PdfResourceName.Length > 0, c => $"\"{EscapeString(c.PdfResourceName)}\""),
        new("UserAgent", c => IsHTMLViewerControl(c) && !string.IsNullOrEmpty(c.UserAgent), c => $"\"{EscapeString(c.UserAgent)}\""),
        new("UseThemeColours", c => IsHTMLViewerControl(c) && c.UseThemeColours, _ => "True"),
        new("DownloadPolicy", c => IsHTMLViewerControl(c) && DesignerControlViewModel.NormaliseHTMLViewerDownloadPolicy(c.DownloadPolicy) != "Ask", c => $"HTMLViewerDownloadPolicy.{DesignerControlViewModel.NormaliseHTMLViewerDownloadPolicy(c.DownloadPolicy)}"),
        new("UserStyleSheet", c => IsHTMLViewerControl(c) && !string.IsNullOrEmpty(c.UserStyleSheet), c => $"\"{EscapeString(c.UserStyleSheet)}\""),
        new("BridgeEnabled", c => IsHTMLViewerControl(c) && c.BridgeEnabled, _ => "True"),
        new("OpenLinksInBrowser", c => IsHTMLViewerControl(c) && !c.OpenLinksInBrowser, _ => "False"),
        new("BaseURL", c => IsHTMLViewerControl(c) && !string.IsNullOrEmpty(c.BaseURL), c => $"\"{EscapeString(c.BaseURL)}\""),
        new("HTML", c => IsHTMLViewerControl(c) && !string.IsNullOrEmpty(c.Html), c => $"\"{EscapeString(c.Html)}\""),
        new("Source", c => IsHTMLViewerControl(c) && string.IsNullOrEmpty(c.Html) && !string.IsNullOrEmpty(c.Source), c => $"\"{EscapeString(c.Source)}\""),
        new("Volume", "AudioVolume", c => IsAudioPlayerControl(c) && Math.Abs(c.AudioVolume - 1.0) > 0.0001, c => FormatDouble(Math.Clamp(c.AudioVolume, 0.0, 1.0))),
        new("Pan", "AudioPan", c => IsAudioPlayerControl(c) && Math.Abs(c.AudioPan) > 0.0001, c => FormatDouble(Math.Clamp(c.AudioPan, -1.0, 1.0))),
        new("Loop", "AudioLoop", c => IsAudioPlayerControl(c) && c.AudioLoop, _ => "True"),
        new("Caption", c => IsGroupBoxControl(c) && c.Caption != "GroupBox", c => $"\"{EscapeString(c.Caption)}\""),
        new("ShowCaption", c => IsGroupBoxControl(c) && !c.ShowCaption, _ => "False"),
        new("BorderColour", c => IsGroupBoxControl(c) && (c.HasExplicitDesignerProperty("BorderColour") || c.BorderColour != unchecked((int)0xFFA0A0A0)), c => FormatColourLiteral(c.BorderColour)),
        new("BorderThickness", c => IsGroupBoxControl(c) && (c.BorderThickness != 1 || c.HasExplicitDesignerProperty("BorderThickness")), c => Math.Max(0, c.BorderThickness).ToString()),
        new("CornerRadius", c => IsGroupBoxControl(c) && (c.CornerRadius != 4 || c.HasExplicitDesignerProperty("CornerRadius")), c => Math.Max(0, c.CornerRadius).ToString()),
        new("CaptionColour", c => IsGroupBoxControl(c) && c.HasExplicitCaptionColour, c => FormatColourLiteral(c.CaptionColour)),
        new("Enabled", c => !c.Enabled, _ => "False"),
        new("Visible", c => !c.Visible, _ => "False"),
        new("PlaceholderText", c => IsPlaceholderTextControl(c) && (!string.IsNullOrEmpty(c.PlaceholderText) || IsSearchFieldControl(c)), c => $"\"{EscapeString(c.PlaceholderText)}\""),
        new("TagsHaveCloseButton", c => IsTagFieldControl(c) && !c.TagsHaveCloseButton, _ => "False"),
        new("ParseOnComma", c => IsTagFieldControl(c) && !c.ParseOnComma, _ => "False"),
        new("AllowDuplicates", c => IsTagFieldControl(c) && c.AllowDuplicates, _ => "True"),
        new("MaximumTags", c => IsTagFieldControl(c) && c.MaximumTags > 0, c => Math.Max(0, c.MaximumTags).ToString()),
        new("SuggestionMinimumLength", c => IsTagFieldControl(c) && c.SuggestionMinimumLength != 2, c => Math.Max(0, c.SuggestionMinimumLength).ToString()),
        new("SelectionBackground", c => c.SupportsSelectionColours && c.HasExplicitSelectionBackground, c => FormatColourLiteral(c.SelectionBackground)),
        new("SelectionText", c => c.SupportsSelectionColours && c.HasExplicitSelectionText, c => FormatColourLiteral(c.SelectionText)),
        new("TagBackgroundColour", c => IsTagFieldControl(c) && c.HasExplicitTagBackgroundColour, c => FormatColourLiteral(c.TagBackgroundColour)),
        new("TagTextColour", c => IsTagFieldControl(c) && c.HasExplicitTagTextColour, c => FormatColourLiteral(c.TagTextColour)),
        new("Placeholder", c => IsComboBoxControl(c) && !string.IsNullOrEmpty(c.PlaceholderText), c => $"\"{EscapeString(c.PlaceholderText)}\""),
        new("URL", c => IsLinkControl(c) && !string.IsNullOrEmpty(c.Url), c => $"\"{EscapeString(c.Url)}\""),
        new("ReadOnly", c => c.ReadOnly, _ => "True"),
        new("Password", c => IsPasswordTextInputControl(c) && c.Password, _ => "True"),
        new("TextAlignment", c => IsTextAlignmentControl(c) && c.TextAlignment != 0, c => FormatTextAlignmentLiteral(c.TextAlignment)),
        new("VerticalTextAlignment", c => c.HasVerticalTextAlignmentOverride, c => FormatVerticalTextAlignmentLiteral(c.VerticalTextAlignment)),
        new("GroupName", c => c.BaseControlType == "RadioButton" && !string.IsNullOrEmpty(c.GroupName), c => $"\"{EscapeString(c.GroupName)}\""),
        new("Checked", c => c.Checked, _ => "True"),
        new("Opacity", c => c.Opacity < 1.0, c => FormatDouble(c.Opacity)),
        new("ToolTip", c => !string.IsNullOrEmpty(c.ToolTip), c => $"\"{EscapeString(c.ToolTip)}\""),
        new("MouseCursor", c => c.CanBeAddedToWindow && !c.IsNonVisual && !string.Equals(DesignerControlViewModel.NormaliseMouseCursor(c.MouseCursor), "Default", StringComparison.OrdinalIgnoreCase), c => $"MouseCursor.{DesignerControlViewModel.NormaliseMouseCursor(c.MouseCursor)}"),
        new("FontSize", c => c.SupportsTypographyProperties && !IsTabPanelControl(c) && (Math.Abs(c.FontSize - 13) > 0.01 || c.HasExplicitDesignerProperty("FontSize")), c => FormatDouble(c.FontSize)),
        new("Bold", c => c.SupportsTypographyProperties && (c.Bold || c.HasExplicitDesignerProperty("Bold")), c => c.Bold ? "True" : "False"),
        new("Italic", c => c.SupportsTypographyProperties && (c.Italic || c.HasExplicitDesignerProperty("Italic")), c => c.Italic ? "True" : "False"),
        new("FontName", c => c.SupportsTypographyProperties && !string.IsNullOrEmpty(c.FontName), c => $"\"{EscapeString(c.FontName)}\""),
        new("Underline", c => IsLabelControl(c) && c.Underline, _ => "True"),
        new("Ellipsis", c => IsLabelControl(c) && c.Ellipsis, _ => "True"),
        new("TextColour", c => c.SupportsTextColour && c.HasExplicitTextColour, c => FormatColourLiteral(c.TextColour)),
        new("Pressed", c => c.BaseControlType == "ToggleButton" && (c.Pressed || c.HasExplicitDesignerProperty("Pressed")), c => c.Pressed ? "True" : "False"),
        new("Icon", "IconAsset", c => IsButtonControl(c) && !string.IsNullOrEmpty(c.IconAsset), c => $"Picture.FromAsset(\"{EscapeString(c.IconAsset)}\")"),
        new("IconSize", c => IsButtonControl(c) && (Math.Abs(c.IconSize - 16) > 0.01 || c.HasExplicitDesignerProperty("IconSize")), c => FormatDouble(DesignerControlViewModel.NormaliseButtonIconSize(c.IconSize))),
        new("CornerRadius", "ButtonCornerRadius", c => c.BaseControlType == "Button" && c.ButtonCornerRadius is not null, c => c.ButtonCornerRadius!.Value.ToString(CultureInfo.InvariantCulture)),
        new("TextAlign", c => IsButtonControl(c) && c.TextAlign != "Centre", c => $"\"{c.TextAlign}\""),
        new("IsDefault", c => c.SupportsButtonDialogRoles && (c.IsDefault || c.HasExplicitDesignerProperty("IsDefault")), c => c.IsDefault ? "True" : "False"),
        new("IsCancel", c => c.SupportsButtonDialogRoles && (c.IsCancel || c.HasExplicitDesignerProperty("IsCancel")), c => c.IsCancel ? "True" : "False"),
        new("Symbol", c => IsButtonControl(c) && string.IsNullOrEmpty(c.IconAsset) && !string.IsNullOrEmpty(c.Symbol) && !c.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase), c => $"SystemSymbol.{c.Symbol}"),
        new("SymbolPosition", c => IsButtonControl(c) && !c.SymbolPosition.Equals("Leading", StringComparison.OrdinalIgnoreCase) && (!string.IsNullOrEmpty(c.IconAsset) || !string.IsNullOrEmpty(c.Symbol) && !c.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase)), c => $"SymbolPosition.{c.SymbolPosition}"),
        new("BackgroundColour", c => IsButtonControl(c) && (c.HasBackgroundColour || c.BackgroundColour != 0), c => FormatColourLiteral(c.BackgroundColour)),
        new("HasBackgroundColour", c => IsButtonControl(c) && !c.HasBackgroundColour && c.BackgroundColour != 0, _ => "False"),
        new("TextColour", c => IsButtonControl(c) && (c.HasTextColour || c.TextColour != DesignerControlViewModel.DefaultTextColourForType(c.BaseControlType)), c => FormatColourLiteral(c.TextColour)),
        new("HasTextColour", c => IsButtonControl(c) && !c.HasTextColour && c.TextColour != DesignerControlViewModel.DefaultTextColourForType(c.BaseControlType), _ => "False"),
        new("Multiline", c => (IsLabelControl(c) || IsTagFieldControl(c)) && c.Multiline, _ => "True"),
        new("LockLeft", c => !c.LockLeft, _ => "False"),
        new("LockTop", c => !c.LockTop, _ => "False"),
        new("LockRight", c => c.LockRight, _ => "True"),
        new("LockBottom", c => c.LockBottom, _ => "True"),
        new("Minimum", c => c.GetRangeState().Minimum != 0, c => FormatDouble(c.GetRangeState().Minimum)),
        new("Maximum", c => c.BaseControlType == "MeterBar" ? c.GetRangeState().Maximum != 100 : Math.Abs(c.GetRangeState().Maximum - 100) > 0.01, c => FormatDouble(c.GetRangeState().Maximum)),
        new("Value", c => c.GetRangeState().Value != 0, c => FormatDouble(c.GetRangeState().Value)),
        new("StartAngle", c => c.BaseControlType == "RadialGauge" && c.GaugeStartAngle != 0, c => FormatDouble(c.GaugeStartAngle)),
        new("SweepAngle", c => c.BaseControlType == "RadialGauge" && c.GaugeSweepAngle != 360, c => FormatDouble(c.GaugeSweepAngle)),
        new("Thickness", c => c.BaseControlType is "RadialGauge" or "MeterBar" && c.GaugeThickness != 12, c => FormatDouble(c.GaugeThickness)),
        new("ShowValue", c => c.BaseControlType is "RadialGauge" or "MeterBar" && !c.GaugeShowValue, c => c.GaugeShowValue ? "True" : "False"),
        new("ValueText", c => c.BaseControlType is "RadialGauge" or "MeterBar" && c.GaugeValueText != "", c => $"\"{EscapeString(c.GaugeValueText)}\""),
        new("Caption", c => c.BaseControlType is "RadialGauge" or "MeterBar" && c.GaugeCaption != "", c => $"\"{EscapeString(c.GaugeCaption)}\""),
        new("Thresholds", c => c.BaseControlType == "RadialGauge" && c.GaugeThresholds != "", c => $"\"{EscapeString(c.GaugeThresholds)}\""),
        new("FillColour", c => c.BaseControlType is "RadialGauge" or "MeterBar" && c.GaugeFillColour is not null, c => FormatColourLiteral(c.GaugeFillColour!.Value)),
        new("TrackColour", c => c.BaseControlType is "RadialGauge" or "MeterBar" && c.GaugeTrackColour is not null, c => FormatColourLiteral(c.GaugeTrackColour!.Value)),
        new("TextColour", c => c.BaseControlType is "RadialGauge" or "MeterBar" && c.GaugeTextColour is not null, c => FormatColourLiteral(c.GaugeTextColour!.Value)),
        new("Indeterminate", c => c.Indeterminate, _ => "True"),
        new("BackgroundColour", c => IsBackgroundColourControl(c) && (c.BackgroundColour != DesignerControlViewModel.DefaultBackgroundColourForType(c.BaseControlType) || c.HasExplicitDesignerProperty("BackgroundColour")), c => FormatColourLiteral(c.BackgroundColour)),
        new("FillColour", c => IsProgressBarControl(c) && (c.FillColour != unchecked((int)0xFF0078D4) || c.HasExplicitDesignerProperty("FillColour")), c => FormatColourLiteral(c.FillColour)),
        new("ClipContents", c => (IsContainerControl(c) || IsGroupBoxControl(c)) && !c.ClipContents, c => c.ClipContents ? "True" : "False"),
        new("Orientation", c => IsSeparatorControl(c) && !string.Equals(c.Orientation, "Horizontal", StringComparison.OrdinalIgnoreCase), c => $"Orientation.{DesignerControlViewModel.NormaliseOrientation(c.Orientation, "Horizontal")}"),
        new("Thickness", c => IsSeparatorControl(c) && Math.Abs(CoerceSeparatorThickness(c.Thickness) - 1) > 0.01, c => FormatDouble(CoerceSeparatorThickness(c.Thickness))),
        new("Orientation", c => IsSplitterControl(c) && !string.Equals(c.Orientation, "Vertical", StringComparison.OrdinalIgnoreCase), c => $"Orientation.{DesignerControlViewModel.NormaliseOrientation(c.Orientation, "Vertical")}"),
        new("Thickness", c => IsSplitterControl(c) && Math.Abs(CoerceSplitterThickness(c.Thickness) - 6) > 0.01, c => FormatDouble(CoerceSplitterThickness(c.Thickness))),
        new("MinimumBeforeArea", c => IsSplitterControl(c) && c.MinimumBeforeArea > 0, c => FormatDouble(c.MinimumBeforeArea)),
        new("MinimumAfterArea", c => IsSplitterControl(c) && c.MinimumAfterArea > 0, c => FormatDouble(c.MinimumAfterArea)),
        new("ShowsPreview", c => IsSplitterControl(c) && c.ShowsPreview, _ => "True"),
        new("DragIncrement", c => IsSplitterControl(c) && Math.Abs(c.DragIncrement - 1) > 0.01, c => FormatDouble(Math.Max(0, c.DragIncrement))),
        new("TickFrequency", c => IsSliderControl(c) && c.TickFrequency > 0, c => FormatDouble(c.TickFrequency)),
        new("TickPlacement", c => IsSliderControl(c) && !string.Equals(c.TickPlacement, "BottomRight", StringComparison.OrdinalIgnoreCase), c => $"TickPlacement.{DesignerControlViewModel.NormaliseTickPlacement(c.TickPlacement)}"),
        new("Orientation", c => IsSliderControl(c) && !string.Equals(c.Orientation, "Horizontal", StringComparison.OrdinalIgnoreCase), c => $"Orientation.{DesignerControlViewModel.NormaliseOrientation(c.Orientation, "Horizontal")}"),
        new("SnapToTicks", c => IsSliderControl(c) && c.SnapToTicks, _ => "True"),
        new("Increment", c => IsNumericTextFieldControl(c) && Math.Abs(c.Increment - 1) > 0.01, c => FormatDouble(c.Increment)),
        new("DecimalPlaces", c => IsNumericTextFieldControl(c) && c.DecimalPlaces > 0, c => Math.Clamp(c.DecimalPlaces, 0, 15).ToString()),
        new("UseGroupingSeparators", c => IsNumericTextFieldControl(c) && c.UseGroupingSeparators, _ => "True"),
        new("HasUpDownButtons", c => IsNumericTextFieldControl(c) && !c.HasUpDownButtons, _ => "False"),
        new("CharacterCase", c => IsTextFieldControl(c) && !string.Equals(c.CharacterCase, "Normal", StringComparison.OrdinalIgnoreCase), c => $"CharacterCase.{NormaliseCharacterCase(c.CharacterCase)}"),
        new("InputMask", c => IsTextFieldControl(c) && !string.IsNullOrEmpty(c.InputMask), c => $"\"{EscapeString(c.InputMask)}\""),
        new("AllowFocus", c => c.AllowFocus, _ => "True"),
        new("AllowFocusRing", c => !c.AllowFocusRing, _ => "False"),
        new("BackdropStretch", c => IsBackdropControl(c) && !string.Equals(c.BackdropStretch, "Uniform", StringComparison.OrdinalIgnoreCase), c => $"ImageStretch.{c.BackdropStretch}"),
        new("BackColour", c => IsGameCanvasControl(c) && c.BackColour != unchecked((int)0xFF101010), c => FormatColourLiteral(c.BackColour)),
        new("FrameRate", c => c.FrameRate != 60, c => ((int)c.FrameRate).ToString()),
        new("Locale", c => (IsDateTimePickerControl(c) || IsCalendarControl(c)) && !string.IsNullOrEmpty(c.DateTimePickerLocaleIdentifier), c => $"Locale.FromIdentifier(\"{EscapeString(c.DateTimePickerLocaleIdentifier)}\")"),
        new("SelectedDate", c => (IsDateTimePickerControl(c) || IsCalendarControl(c)) && !string.IsNullOrEmpty(c.SelectedDate), c => $"DateTime.Parse(\"{c.SelectedDate}\")"),
        new("DisplayDateStart", c => IsDateTimePickerControl(c) && !string.IsNullOrEmpty(c.DisplayDateStart), c => $"DateTime.Parse(\"{c.DisplayDateStart}\")"),
        new("DisplayDateEnd", c => IsDateTimePickerControl(c) && !string.IsNullOrEmpty(c.DisplayDateEnd), c => $"DateTime.Parse(\"{c.DisplayDateEnd}\")"),
        new("Watermark", c => IsDateTimePickerControl(c) && !string.IsNullOrEmpty(c.Watermark), c => $"\"{EscapeString(c.Watermark)}\""),
        new("DisplayDateStart", c => IsCalendarControl(c) && !string.IsNullOrEmpty(c.CalendarDisplayDateStart), c => $"DateTime.Parse(\"{c.CalendarDisplayDateStart}\")"),
        new("DisplayDateEnd", c => IsCalendarControl(c) && !string.IsNullOrEmpty(c.CalendarDisplayDateEnd), c => $"DateTime.Parse(\"{c.CalendarDisplayDateEnd}\")"),
        new("DisplayDate", c => IsCalendarControl(c) && !string.IsNullOrEmpty(c.CalendarDisplayDate), c => $"DateTime.Parse(\"{c.CalendarDisplayDate}\")"),
        new("ViewMode", c => IsCalendarControl(c) && !string.Equals(c.CalendarViewMode, "Month", StringComparison.OrdinalIgnoreCase), c => $"CalendarViewMode.{DesignerControlViewModel.NormaliseCalendarViewMode(c.CalendarViewMode)}"),
        new("FirstDayOfWeek", c => IsCalendarControl(c) && c.CalendarFirstDayOfWeek != 0, c => Math.Clamp(c.CalendarFirstDayOfWeek, 0, 6).ToString()),
        new("ShowWeekends", c => IsCalendarControl(c) && !c.CalendarShowWeekends, _ => "False"),
        new("WorkDayStartHour", c => IsCalendarControl(c) && c.CalendarWorkDayStartHour != 8, c => Math.Clamp(c.CalendarWorkDayStartHour, 0, 23).ToString()),
        new("WorkDayEndHour", c => IsCalendarControl(c) && c.CalendarWorkDayEndHour != 18, c => Math.Clamp(c.CalendarWorkDayEndHour, 1, 24).ToString()),
        new("TimeSlotMinutes", c => IsCalendarControl(c) && c.CalendarTimeSlotMinutes != 30, c => Math.Clamp(c.CalendarTimeSlotMinutes, 1, 1440).ToString()),
        new("IsTodayHighlighted", c => IsCalendarControl(c) && !c.CalendarIsTodayHighlighted, _ => "False"),
        new("ShowTimeIndicator", c => IsCalendarControl(c) && !c.CalendarShowTimeIndicator, _ => "False"),
        new("Hour", c => IsTimePickerControl(c) && c.TimePickerInitialTimeSet, c => Math.Clamp(c.Hour, 0, 23).ToString()),
        new("Minute", c => IsTimePickerControl(c) && c.TimePickerInitialTimeSet, c => Math.Clamp(c.Minute, 0, 59).ToString()),
        new("Second", c => IsTimePickerControl(c) && c.TimePickerInitialTimeSet, c => Math.Clamp(c.Second, 0, 59).ToString()),
        new("UseSeconds", c => IsTimePickerControl(c) && c.UseSeconds, _ => "True"),
        new("Use24HourClock", c => !c.Use24HourClock, _ => "False"),
        new("MinuteIncrement", c => c.MinuteIncrement != 1, c => c.MinuteIncrement.ToString()),
        new("SelectedColour", c => c.SelectedColour != -1, c => FormatColourLiteral(c.SelectedColour)),
        new("ShowAlpha", c => !c.ShowAlpha, _ => "False"),
        new("SelectedView", c => IsColourPickerControl(c) && !string.Equals(DesignerControlViewModel.NormaliseColourPickerView(c.ColourPickerSelectedView), "Spectrum", StringComparison.OrdinalIgnoreCase), c => $"ColourPickerView.{DesignerControlViewModel.NormaliseColourPickerView(c.ColourPickerSelectedView)}"),
        new("Palette", c => IsColourPickerControl(c) && !string.Equals(DesignerControlViewModel.NormaliseColourPickerPalette(c.ColourPickerPalette), "Standard", StringComparison.OrdinalIgnoreCase), c => $"ColourPickerPalette.{DesignerControlViewModel.NormaliseColourPickerPalette(c.ColourPickerPalette)}"),
        new("TabFontSize", c => IsTabPanelControl(c) && (Math.Abs(c.TabFontSize - 13) > 0.01 || c.HasExplicitDesignerProperty("FontSize")), c => FormatDouble(c.TabFontSize)),
        new("TabOverflowMode", c => IsTabPanelControl(c) && c.TabOverflowMode != "Scroll", c => $"TabOverflowMode.{c.TabOverflowMode}"),
        new("ShowCloseButtons", c => IsTabPanelControl(c) && c.ShowCloseButtons, _ => "True"),
        new("AllowTabReordering", c => IsTabPanelControl(c) && c.AllowTabReordering, _ => "True"),
        new("HasBorder", c => IsMarkdownViewerControl(c) && (c.HasExplicitDesignerProperty("HasBorder") || c.HasBorder), c => c.HasBorder ? "True" : "False"),
        new("HasBorder", c => !IsMarkdownViewerControl(c) && (IsListBoxControl(c) ? !c.HasBorder : c.HasBorder), c => IsListBoxControl(c) ? "False" : "True"),
        new("BorderThickness", c => IsMarkdownViewerControl(c) && (c.HasExplicitDesignerProperty("BorderThickness") || c.BorderThickness != 1), c => c.BorderThickness.ToString()),
        new("BorderThickness", c => !IsMarkdownViewerControl(c) && c.HasBorder && c.BorderThickness != 1, c => c.BorderThickness.ToString()),
        new("BorderColour", c => IsMarkdownViewerControl(c) && (c.HasExplicitDesignerProperty("BorderColour") || c.BorderColour != unchecked((int)0xFFD1D5DB)), c => FormatColourLiteral(c.BorderColour)),
        new("BorderColour", c => !IsMarkdownViewerControl(c) && c.HasBorder && c.BorderColour != unchecked((int)0xFF000000), c => FormatColourLiteral(c.BorderColour)),
        new("HasHeaders", c => !c.HasHeaders, _ => "False"),
        new("GridLinesVisible", c => c.GridLinesVisible, _ => "True"),
        new("SelectionMode", c => c.BaseControlType != "SegmentedButton" && c.SelectionMode != "Single", c => $"\"{c.SelectionMode}\""),
        new("PreserveSelectionOnEmptyClick", c => IsListBoxControl(c) && c.PreserveSelectionOnEmptyClick, _ => "True"),
        new("ColumnSortable", c => c.ColumnSortable, _ => "True"),
        new("ColumnSortCycleToNone", c => IsListBoxControl(c) && c.ColumnSortCycleToNone, _ => "True"),
        new("AllowColumnReorder", c => IsListBoxControl(c) && !c.AllowColumnReorder, _ => "False"),
        new("AllowColumnResize", c => IsListBoxControl(c) && !c.AllowColumnResize, _ => "False"),
        new("HoverHighlight", c => !c.HoverHighlight, _ => "False"),
        new("HighlightCurrentCell", c => c.HighlightCurrentCell, _ => "True"),
        new("RowHeight", c => (IsListBoxControl(c) || IsTreeViewControl(c) || c.BaseControlType == "RadioButtonGroup") && c.RowHeight > 0, c => c.RowHeight.ToString()),
        new("RowSpacing", c => c.BaseControlType == "RadioButtonGroup" && c.RowSpacing != 4, c => Math.Max(0, c.RowSpacing).ToString()),
        new("Orientation", c => c.BaseControlType == "RadioButtonGroup" && !string.Equals(c.Orientation, "Vertical", StringComparison.OrdinalIgnoreCase), c => $"Orientation.{DesignerControlViewModel.NormaliseOrientation(c.Orientation, "Vertical")}"),
        new("HeaderHeight", c => IsListBoxControl(c) && c.HeaderHeight > 0, c => c.HeaderHeight.ToString()),
        new("AllowDragReorder", c => c.AllowDragReorder, _ => "True"),
        new("HasClearButton", c => !c.HasClearButton, _ => "False"),
        new("AutoComplete", c => !c.AutoComplete, _ => "False"),
        new("Sorted", c => c.Sorted, _ => "True"),
        new("Stretch", c => c.Stretch != "Uniform", c => $"ImageStretch.{c.Stretch}"),
        new("StretchDirection", c => c.StretchDirection != "Both", c => $"ImageStretchDirection.{c.StretchDirection}"),
        new("ImageAlignment", c => c.ImageAlignment != "Centre", c => $"ImageAlignment.{c.ImageAlignment}"),
        new("Title", c => IsChartControl(c) && !string.IsNullOrEmpty(c.ChartTitle), c => $"\"{EscapeString(c.ChartTitle)}\""),
        new("Subtitle", c => IsChartControl(c) && !string.IsNullOrEmpty(c.ChartSubtitle), c => $"\"{EscapeString(c.ChartSubtitle)}\""),
        new("TitleFontName", c => IsChartControl(c) && !string.IsNullOrEmpty(c.ChartTitleFontName), c => $"\"{EscapeString(c.ChartTitleFontName)}\""),
        new("TitleFontSize", c => IsChartControl(c) && (Math.Abs(c.ChartTitleFontSize - 15) > 0.01 || c.HasExplicitDesignerProperty("ChartTitleFontSize")), c => FormatDouble(c.ChartTitleFontSize)),
        new("LegendFontName", c => IsChartControl(c) && !string.IsNullOrEmpty(c.ChartLegendFontName), c => $"\"{EscapeString(c.ChartLegendFontName)}\""),
        new("LegendFontSize", c => IsChartControl(c) && (Math.Abs(c.ChartLegendFontSize - 11) > 0.01 || c.HasExplicitDesignerProperty("ChartLegendFontSize")), c => FormatDouble(c.ChartLegendFontSize)),
        new("LabelAngle", c => IsChartControl(c) && Math.Abs(c.ChartLabelAngle) > 0.01, c => FormatDouble(c.ChartLabelAngle)),
        new("Type", c => IsChartControl(c) && c.ChartType != "Bar", c => $"ChartType.{c.ChartType}"),
        new("ShowLegend", c => IsChartControl(c) && !c.ShowLegend, _ => "False"),
        new("ShowGrid", c => IsChartControl(c) && !c.ShowGrid, _ => "False"),
        new("ShowValues", c => IsChartControl(c) && c.ShowValues, _ => "True"),
        new("ShowTooltips", c => IsChartControl(c) && !c.ShowTooltips, _ => "False"),
        new("Type", c => IsShapeControl(c) && !string.Equals(DesignerControlViewModel.NormaliseShapeType(c.ShapeType), "Rectangle", StringComparison.OrdinalIgnoreCase), c => $"ShapeType.{DesignerControlViewModel.NormaliseShapeType(c.ShapeType)}"),
        new("FillColour", c => IsShapeControl(c) && c.ShapeFillColour != 0, c => FormatColourLiteral(c.ShapeFillColour)),
        new("BorderColour", c => IsShapeControl(c) && c.HasExplicitShapeBorderColour, c => FormatColourLiteral(c.ShapeBorderColour)),
        new("BorderThickness", c => IsShapeControl(c) && Math.Abs(c.ShapeBorderThickness - 1) > 0.01, c => FormatDouble(c.ShapeBorderThickness)),
        new("CornerRadius", c => IsShapeControl(c) && c.ShapeCornerRadius > 0, c => FormatDouble(c.ShapeCornerRadius)),
        new("Active", c => IsSpinnerControl(c) && c.SpinnerActive, _ => "True"),
        new("Colour", c => IsSpinnerControl(c) && c.HasExplicitSpinnerColour, c => FormatColourLiteral(c.SpinnerColour))
    ];

    /// <summary>
    /// Written property names for position, size and the four anchoring locks, looked up
    /// case-sensitively. The set uses the written names Left and Top from the descriptor table
    /// rather than the X and Y names those descriptors pair them with, so a lookup here must use a
    /// descriptor's written name; checking X or Y would not match. Width, Height and the lock names
    /// are the same on both sides, so only Left and Top depend on which name is used.
    /// </summary>
    private static readonly HashSet<string> NonVisualSkipProperties = new(StringComparer.Ordinal)
    {
        "Left",
        "Top",
        "Width",
        "Height",
        "LockLeft",
        "LockTop",
        "LockRight",
        "LockBottom"
    };

    /// <summary>
    /// The same eight placement properties as the set above, but keyed by the model-side names X
    /// and Y instead of Left and Top, matching the second name carried by the Left and Top
    /// descriptors. Width, Height and the four lock names match the set above, because those
    /// descriptors use a single name or the same name on both sides. Ordinal comparison means a
    /// differently cased name such as "x" or "width" is not found.
    /// </summary>
    private static readonly HashSet<string> ProjectControlPlacementPropertyNames = new(StringComparer.Ordinal)
    {
        "X",
        "Y",
        "Width",
        "Height",
        "LockLeft",
        "LockTop",
        "LockRight",
        "LockBottom"
    };

    /// <summary>
    /// Two property names, BackgroundColour and ClipContents, held for ordinal lookup. Both also
    /// appear as written names in the descriptor table: BackgroundColour in several entries split
    /// by control kind (the markdown viewer, buttons, and the IsBackgroundColourControl entry that
    /// also accepts an explicit designer flag), and ClipContents in the container and group box
    /// entry, which writes only when clipping is turned off.
    /// </summary>
    private static readonly HashSet<string> InheritedAwareDesignerPropertyNames = new(StringComparer.Ordinal)
    {
        "BackgroundColour",
        "ClipContents"
    };

    /// <summary>
    /// Fourteen event names covering opening, mouse, focus and drag-and-drop events, kept as an
    /// array so iteration follows the listed order. A membership test on the array is a linear scan
    /// using default string equality, which is ordinal and case-sensitive, so "mousedown" does not
    /// match MouseDown.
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
    /// Filled once by BuildAllEventNames when the type's static fields initialise. Within this part
    /// of the partial class, static initialisers run in textual order, so BaseControlEvents and the
    /// sets declared above are already assigned when this call runs. C# gives no order between
    /// initialisers in different parts of a partial class, so moving this field, or a field it
    /// reads, into another part can change what is assigned at the moment it runs.
    /// </summary>
    private static readonly HashSet<string> AllEventNames = BuildAllEventNames();

    /// <summary>
    /// An AsyncLocal gives each asynchronous flow its own copy of the value, starting at 0. A value
    /// set in one flow is seen by tasks and continuations that flow starts afterwards, but changes
    /// made inside those child flows do not return to the caller, and separate concurrent flows do
    /// not share a total. Because the field is static, one holder serves every instance, while the
    /// stored number still varies per flow.
    /// </summary>
    private static readonly AsyncLocal<long> _designerSourceParseCount = new();
}
