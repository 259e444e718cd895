/*
 * Links an inspector property's model member to the Language property it stands for. Resolve first
 * renames the model member to the current Language member name. It then walks the control type and
 * its base types in the standard-library application catalog until one declares a property with
 * that name, and copies the property's name, type name, readonly flag and description. If no
 * property is found, the returned source carries only the model member.
 */
using System.Collections.Generic;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.StdLib;

namespace Telsaren.Studio.Services.Inspectors;

/// <summary>
/// Identifies the canonical current Language member behind an inspector
/// property and its declared Language type.
/// </summary>
internal sealed record InspectorPropertySource(
    string ModelMember,
    string? CanonicalMember,
    string? TypeName,
    bool IsReadonly,
    string? Description)
{
    /// <summary>
    /// Always returns a source, whether or not a Language property is found; the original
    /// modelMember is kept in every case.
    /// </summary>
    internal static InspectorPropertySource Resolve(string type, string modelMember)
    {
        // The constant arms mostly strip a control prefix, for example "GaugeStartAngle" becomes
        // "StartAngle" and "PdfZoom" becomes "Zoom". They are tested before the guarded arms, so a
        // listed name never reaches them. A name starting with "DesignerWindow" drops those 14
        // characters, so "DesignerWindowTitle" becomes "Title". Any other name is translated by
        // TelsarenSolution, or kept as is when that returns null.
        var current = modelMember switch
        {
            "ChartType" => "Type",
            "ChartTitle" => "Title",
            "ChartSubtitle" => "Subtitle",
            "ChartTitleFontName" => "TitleFontName",
            "ChartTitleFontSize" => "TitleFontSize",
            "ChartLegendFontName" => "LegendFontName",
            "ChartLegendFontSize" => "LegendFontSize",
            "ChartLabelAngle" => "LabelAngle",
            "Url" => "URL",
            "Html" => "HTML",
            "IconAsset" => "Icon",
            "ImageAsset" => "Image",
            "BackdropImageAsset" => "Backdrop",
            "PdfResourceName" => "ResourceName",
            "PdfShowToolbar" => "ShowToolbar",
            "PdfShowDownloadButton" => "ShowDownloadButton",
            "PdfZoom" => "Zoom",
            "PdfZoomMode" => "ZoomMode",
            "DateTimePickerLocaleIdentifier" => "Locale",
            "CalendarViewMode" => "ViewMode",
            "CalendarDisplayDate" => "DisplayDate",
            "CalendarDisplayDateStart" => "DisplayDateStart",
            "CalendarDisplayDateEnd" => "DisplayDateEnd",
            "CalendarFirstDayOfWeek" => "FirstDayOfWeek",
            "CalendarShowWeekends" => "ShowWeekends",
            "CalendarWorkDayStartHour" => "WorkDayStartHour",
            "CalendarWorkDayEndHour" => "WorkDayEndHour",
            "CalendarTimeSlotMinutes" => "TimeSlotMinutes",
            "CalendarIsTodayHighlighted" => "IsTodayHighlighted",
            "CalendarShowTimeIndicator" => "ShowTimeIndicator",
            "ColourPickerSelectedView" => "SelectedView",
            "ColourPickerPalette" => "Palette",
            "ShapeFillColour" => "FillColour",
            "ShapeBorderColour" => "BorderColour",
            "ShapeBorderThickness" => "BorderThickness",
            "ShapeCornerRadius" => "CornerRadius",
            "SpinnerActive" => "Active",
            "SpinnerColour" => "Colour",
            "AudioVolume" => "Volume",
            "AudioPan" => "Pan",
            "AudioLoop" => "Loop",
            "TimerInterval" => "Interval",
            "InitialPanelCount" => "PanelCount",
            "GaugeStartAngle" => "StartAngle",
            "GaugeSweepAngle" => "SweepAngle",
            "GaugeThickness" => "Thickness",
            "GaugeShowValue" => "ShowValue",
            "GaugeValueText" => "ValueText",
            "GaugeCaption" => "Caption",
            "GaugeThresholds" => "Thresholds",
            "GaugeFillColour" => "FillColour",
            "GaugeTrackColour" => "TrackColour",
            "GaugeTextColour" => "TextColour",
            "MeterLabelPosition" => "LabelPosition",
            "MeterSegmented" => "Segmented",
            "MeterSegments" => "Segments",
            "MeterThresholds" => "Thresholds",
            "VideoResourceName" => "ResourceName",
            "VideoAutoPlay" => "AutoPlay",
            "VideoShowControls" => "ShowControls",
            "VideoLoop" => "Loop",
            "VideoMuted" => "Muted",
            "VideoVolume" => "Volume",
            "VideoStretch" => "Stretch",
            _ when modelMember.StartsWith("DesignerWindow", System.StringComparison.Ordinal) => modelMember[14..],
            _ => TelsarenSolution.GetGeneratedLanguageMemberForDesignerProperty(modelMember) ?? modelMember
        };
        var catalog = StdLibMetadata.ApplicationCatalog;
        // If the base-type chain ever revisits a name (compared ignoring case), Add returns false
        // and the walk ends instead of looping forever.
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // The next type comes from the catalog's base name. Without one, it falls back to the
        // built-in TypeSymbol's parent name, and the walk ends when both yield null.
        for (var typeName = type; typeName is not null && seen.Add(typeName);
             typeName = catalog.GetTypeBaseName(typeName)
                 ?? TypeSymbol.FromBuiltInName(typeName)?.Parent?.Name)
        {
            var member = catalog.GetMember(typeName, current, false);
            // Only a member of kind Property counts; any other kind with the same name is skipped
            // and the walk moves on to the base type. As a result, the nearest declaring type
            // wins.
            if (member is { Kind: MemberDescriptorKind.Property })
                return new InspectorPropertySource(modelMember, member.Name, member.Type?.Name, member.IsReadonly, member.Description);
        }
        // When no property is found, CanonicalMember, TypeName and Description are null and
        // IsReadonly is false.
        return new InspectorPropertySource(modelMember, null, null, false, null);
    }
}
