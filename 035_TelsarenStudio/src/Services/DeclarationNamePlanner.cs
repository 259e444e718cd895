/*
 * Immutable records that hold a plan: before and after snapshots for each affected source file and
 * for three build-setting entries, plus warnings and a string-to-string key map.
 */
using System.Text.RegularExpressions;

using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal sealed record DeclarationSourceChange(
    SourceFile Source,
    SourceAuthoredState Before,
    SourceAuthoredState After);

internal sealed record DeclarationSettings(string? Window, string? Page, string? Handler)
{
    internal static DeclarationSettings Capture(BuildSettings settings) =>
        new(settings.DefaultWindow, settings.DefaultWebPage, settings.WebRequestHandler);

    /// <summary>
    /// Writes all three values back, nulls included, so applying a Before snapshot restores exactly
    /// what Capture read.
    /// </summary>
    internal void Apply(BuildSettings settings)
    {
        settings.DefaultWindow = Window;
        settings.DefaultWebPage = Page;
        settings.WebRequestHandler = Handler;
    }
}

internal sealed record DeclarationSettingsChange(
    BuildSettings Settings,
    DeclarationSettings Before,
    DeclarationSettings After);

internal sealed record DeclarationNamePlan(
    IReadOnlyList<DeclarationSourceChange> Sources,
    IReadOnlyList<DeclarationSettingsChange> Settings,
    IReadOnlyList<string> Warnings,
    IReadOnlyDictionary<string, string> SourceKeys);
