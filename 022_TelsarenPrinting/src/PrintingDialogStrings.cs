/*
 * Builds the full set of labels for the page-setup and print dialogs. Resolve asks an optional
 * localisation provider for each of eighteen fixed keys, passing the same locale identifier every
 * time. ResolveString substitutes the built-in English default whenever no usable translation
 * comes back. The result is a positional, immutable record whose parameters match the argument
 * order in Resolve.
 */
using System;
using Telsaren.VM;

namespace Telsaren.Printing;

/// <summary>
/// Positional record with value equality across all eighteen strings; since every parameter is a
/// string, a swapped argument in Resolve still compiles and silently mislabels a field.
/// </summary>
public sealed record PrintingDialogStrings(
    string PageSetupTitle,
    string PageSetupAccept,
    string PrintTitle,
    string PrintAccept,
    string Cancel,
    string Printer,
    string Orientation,
    string Portrait,
    string Landscape,
    string PaperWidth,
    string PaperHeight,
    string LeftMargin,
    string TopMargin,
    string RightMargin,
    string BottomMargin,
    string Copies,
    string FirstPage,
    string LastPage)
{
    /// <summary>
    /// Each label pairs a Key constant, looked up through the provider, with a Default constant
    /// used when lookup fails; keys share the Telsaren.System.Printing prefix, and dialog-specific
    /// ones sit under PageSetupDialog or PrintDialog.
    /// </summary>
    public const string PageSetupTitleKey = "Telsaren.System.Printing.PageSetupDialog.Title";
    public const string PageSetupTitleDefault = "Page Setup";
    public const string PageSetupAcceptKey = "Telsaren.System.Printing.PageSetupDialog.Accept";
    public const string PageSetupAcceptDefault = "OK";
    public const string PrintTitleKey = "Telsaren.System.Printing.PrintDialog.Title";
    public const string PrintTitleDefault = "Print";
    public const string PrintAcceptKey = "Telsaren.System.Printing.PrintDialog.Accept";
    public const string PrintAcceptDefault = "OK";
    /// <summary>
    /// Cancel has a single key shared by both dialogs, unlike the separate accept keys.
    /// </summary>
    public const string CancelKey = "Telsaren.System.Printing.Cancel";
    public const string CancelDefault = "Cancel";
    public const string PrinterKey = "Telsaren.System.Printing.Printer";
    public const string PrinterDefault = "Printer";
    public const string OrientationKey = "Telsaren.System.Printing.Orientation";
    public const string OrientationDefault = "Orientation";
    public const string PortraitKey = "Telsaren.System.Printing.Orientation.Portrait";
    public const string PortraitDefault = "Portrait";
    public const string LandscapeKey = "Telsaren.System.Printing.Orientation.Landscape";
    public const string LandscapeDefault = "Landscape";
    public const string PaperWidthKey = "Telsaren.System.Printing.PaperWidth";
    public const string PaperWidthDefault = "Paper width";
    public const string PaperHeightKey = "Telsaren.System.Printing.PaperHeight";
    public const string PaperHeightDefault = "Paper height";
    public const string LeftMarginKey = "Telsaren.System.Printing.LeftMargin";
    public const string LeftMarginDefault = "Left margin";
    public const string TopMarginKey = "Telsaren.System.Printing.TopMargin";
    public const string TopMarginDefault = "Top margin";
    public const string RightMarginKey = "Telsaren.System.Printing.RightMargin";
    public const string RightMarginDefault = "Right margin";
    public const string BottomMarginKey = "Telsaren.System.Printing.BottomMargin";
    public const string BottomMarginDefault = "Bottom margin";
    public const string CopiesKey = "Telsaren.System.Printing.Copies";
    public const string CopiesDefault = "Copies";
    public const string FirstPageKey = "Telsaren.System.Printing.FirstPage";
    public const string FirstPageDefault = "First page";
    public const string LastPageKey = "Telsaren.System.Printing.LastPage";
    public const string LastPageDefault = "Last page";

    /// <summary>
    /// A null provider is allowed and yields all eighteen defaults; a null localeIdentifier is
    /// passed straight through to Localise, so its meaning is left to the provider.
    /// </summary>
    public static PrintingDialogStrings Resolve(
        ILocalisationProvider? provider,
        string? localeIdentifier = null)
    {
        // Each ResolveString call is independent, so one missing translation falls back on its own
        // while the other labels stay localised.
        return new PrintingDialogStrings(
            ResolveString(provider, PageSetupTitleKey, PageSetupTitleDefault, localeIdentifier),
            ResolveString(provider, PageSetupAcceptKey, PageSetupAcceptDefault, localeIdentifier),
            ResolveString(provider, PrintTitleKey, PrintTitleDefault, localeIdentifier),
            ResolveString(provider, PrintAcceptKey, PrintAcceptDefault, localeIdentifier),
            ResolveString(provider, CancelKey, CancelDefault, localeIdentifier),
            ResolveString(provider, PrinterKey, PrinterDefault, localeIdentifier),
            ResolveString(provider, OrientationKey, OrientationDefault, localeIdentifier),
            ResolveString(provider, PortraitKey, PortraitDefault, localeIdentifier),
            ResolveString(provider, LandscapeKey, LandscapeDefault, localeIdentifier),
            ResolveString(provider, PaperWidthKey, PaperWidthDefault, localeIdentifier),
            ResolveString(provider, PaperHeightKey, PaperHeightDefault, localeIdentifier),
            ResolveString(provider, LeftMarginKey, LeftMarginDefault, localeIdentifier),
            ResolveString(provider, TopMarginKey, TopMarginDefault, localeIdentifier),
            ResolveString(provider, RightMarginKey, RightMarginDefault, localeIdentifier),
            ResolveString(provider, BottomMarginKey, BottomMarginDefault, localeIdentifier),
            ResolveString(provider, CopiesKey, CopiesDefault, localeIdentifier),
            ResolveString(provider, FirstPageKey, FirstPageDefault, localeIdentifier),
            ResolveString(provider, LastPageKey, LastPageDefault, localeIdentifier));
    }

    /// <summary>
    /// Returns a non-null label for every key: either the provider's text or defaultText, with
    /// Localise called at most once.
    /// </summary>
    private static string ResolveString(
        ILocalisationProvider? provider,
        string localisationKey,
        string defaultText,
        string? localeIdentifier)
    {
        // The null-conditional call skips Localise entirely when provider is null, leaving
        // localised null.
        var localised = provider?.Localise(localisationKey, localeIdentifier);
        // Fall back when the provider is null, returns null or whitespace, or echoes the key
        // unchanged (ordinal match), which counts as a missing translation. Example:
        // Localise(CancelKey) returning "Telsaren.System.Printing.Cancel" yields "Cancel".
        if (!string.IsNullOrWhiteSpace(localised) &&
            !string.Equals(localised, localisationKey, StringComparison.Ordinal))
            return localised;

        // Resolve only ever passes the matching Default constant here, so every fallback is one of
        // this record's English strings.
        return defaultText;
    }
}
