/*
 * Renders a readiness report as plain multi-line text: context and state first, then diagnostic
 * codes, detected and required values, and finally check and compatibility metadata. The affected
 * phase and tool fingerprint lines appear only when those values are non-null. Timestamps and the
 * revision use the invariant culture, so the text does not vary with the user's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.Services.MobileHost;

internal static class MobileSetupReportText
{
    internal static string Compose(MobileReadinessReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var builder = new StringBuilder();
        builder.Append("Mobile readiness report").AppendLine();
        builder.Append("Operation: ")
            .Append(report.Context.Operation)
            .Append(" on ")
            .Append(TargetName(report.Context.Target))
            .Append(" (")
            .Append(report.Context.Configuration)
            .Append(')')
            .AppendLine();
        builder.Append("State: ").Append(report.State).AppendLine();
        AppendCodes(builder, "Diagnostic codes", report.DiagnosticCodes);
        AppendValues(builder, "Detected", report.DetectedValues);
        AppendValues(builder, "Required", report.RequiredValues);
        var phase = report.AffectedPhase;
        if (phase is not null)
        {
            builder.Append("Affected phase: ").Append(phase).AppendLine();
        }
        builder.Append("Checked: ").Append(FormatUtc(report.LastCheckUtc)).AppendLine();
        // When the compatibility metadata comes from the baseline, the revision line carries a
        // note saying so.
        builder.Append("Compatibility revision: ")
            .Append(report.CompatibilityRevision.ToString(CultureInfo.InvariantCulture))
            .Append(report.CompatibilityMetadataFromBaseline ? " (bundled with Studio)" : string.Empty)
            .AppendLine();
        builder.Append("Compatibility refresh: ")
            .Append(FormatUtc(report.CompatibilityLastRefreshUtc))
            .AppendLine();
        var toolFingerprint = report.ToolFingerprintId;
        if (toolFingerprint is not null)
        {
            builder.Append("Tool fingerprint: ").Append(toolFingerprint).AppendLine();
        }
        return builder.ToString();
    }

    /// <summary>
    /// Known targets get display names; any other value prints its enum name.
    /// </summary>
    private static string TargetName(MobileExecutionTarget target) => target switch
    {
        MobileExecutionTarget.MobilePreview => "Mobile Preview",
        MobileExecutionTarget.IosSimulator => "iOS Simulator",
        MobileExecutionTarget.IosDevice => "iOS Device",
        _ => target.ToString()
    };

    /// <summary>
    /// An empty list prints "none" on the label line; otherwise each code goes on its own indented
    /// line.
    /// </summary>
    private static void AppendCodes(
        StringBuilder builder,
        string label,
        IReadOnlyList<string> codes)
    {
        builder.Append(label).Append(": ");
        if (codes.Count == 0)
        {
            builder.Append("none").AppendLine();
            return;
        }

        builder.AppendLine();
        foreach (var code in codes)
        {
            builder.Append("  ").Append(code).AppendLine();
        }
    }

    /// <summary>
    /// Keys are sorted ordinally, so the output order is the same whatever order the dictionary
    /// holds them in. Line endings inside values become spaces, so each entry stays on one line.
    /// </summary>
    private static void AppendValues(
        StringBuilder builder,
        string label,
        IReadOnlyDictionary<string, string> values)
    {
        builder.Append(label).Append(": ");
        if (values.Count == 0)
        {
            builder.Append("none").AppendLine();
            return;
        }

        builder.AppendLine();
        foreach (var key in values.Keys.Order(StringComparer.Ordinal))
        {
            builder.Append("  ")
                .Append(key)
                .Append(" = ")
                .AppendLine(values[key].ReplaceLineEndings(" "));
        }
    }

    /// <summary>
    /// A null timestamp prints "never"; any other value is converted to UTC and printed to the
    /// minute with a literal UTC suffix.
    /// </summary>
    private static string FormatUtc(DateTimeOffset? utc)
        => utc?.UtcDateTime.ToString(
            "yyyy-MM-dd HH:mm 'UTC'",
            CultureInfo.InvariantCulture) ?? "never";
}
