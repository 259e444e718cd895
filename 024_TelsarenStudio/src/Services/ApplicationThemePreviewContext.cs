/*
 * Installs a project's compiled application theme into a private theme scope and answers designer
 * preview lookups for colours and typography against it. Update must run first for the current
 * document. It recompiles and reinstalls the theme only when the resolved definition object
 * changes, and it refreshes the light or dark variant on every call. Colour and Typography open a
 * control-creation context per lookup and return the caller's fallback or authored value when no
 * theme is resolved. Dispose releases the installation.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Services;

/// <summary>
/// Resolves a project's application theme for designer preview colours and typography.
/// </summary>
internal sealed class ApplicationThemePreviewContext : IDisposable
{
    /// <summary>
    /// The preview theme is installed into this scope, not into the application itself.
    /// </summary>
    private readonly ThemeVariantScope _scope = new();
    private AppThemeDefinition _definition;
    private DesktopThemeInstallation _installation;
    private CompiledAppTheme _theme;
    private ThemeVariant _variant = ThemeVariant.Light;

    internal bool Update(ItemTabViewModel document)
    {
        // Any other platform value, and a null document, map to TouchPhone.
        AppThemePlatform platform = document?.DesignerPlatform switch
        {
            DesignerPlatform.PcTablet => AppThemePlatform.PcTablet,
            DesignerPlatform.PcDesktop => AppThemePlatform.PcDesktop,
            _ => AppThemePlatform.TouchPhone
        };
        string themeId = document?.Project?.Metadata.DesktopAppearance.ResolveThemeId(platform);
        AppThemeDefinition definition = document?.Project is { } project
            ? ThemeCompiler.ResolveDefinition(project.Themes, themeId)
            : null;
        // Definitions are compared by reference; when the definition becomes null, the old
        // installation is still disposed and Install receives a null theme.
        if (!ReferenceEquals(definition, _definition))
        {
            _definition = definition;
            _theme = definition is null ? null : ThemeCompiler.Compile(definition);
            _installation?.Dispose();
            _installation = DesktopThemeManager.Install(_scope, _theme);
        }

        // The variant comes from the document's preview variant, else the application's actual
        // variant, else Light.
        _variant = document?.DesignerPreviewThemeVariant ?? Application.Current?.ActualThemeVariant ?? ThemeVariant.Light;
        _scope.RequestedThemeVariant = _variant;
        // True only when a theme was compiled, meaning lookups will use it.
        return _theme is not null;
    }

    internal int Colour(
        DesignerControlViewModel control, string part, string property, string token, int fallback)
    {
        // Colours are packed ARGB in an int; for example a fallback of -16777216 becomes
        // 0xFF000000 through the uint cast, which is opaque black.
        if (_theme is null)
            return fallback;
        using var _ = DesktopThemeManager.BeginControlCreation(_theme, _variant, _scope);
        // The token colour is resolved first, with the fallback as its default, and the result is
        // passed into the part-level lookup for the control's family.
        var semantic = DesktopThemeManager.SemanticColour(
            _scope, token, Color.FromUInt32((uint)fallback));
        var resolved = DesktopThemeManager.PartColour(
            _scope,
            DesktopThemeControlAdapter.Family(control.BaseControlType),
            part,
            property,
            semantic);
        return (int)resolved.ToUInt32();
    }

    internal object Typography(DesignerControlViewModel control, string member, object authored)
    {
        // The four chart members are handled apart from the general typography members below.
        if (_theme is not null && member is "ChartTitleFontName" or "ChartTitleFontSize" or "ChartLegendFontName" or "ChartLegendFontSize")
        {
            if (control.HasExplicitDesignerProperty(member))
                return authored;
            using var chartContext = DesktopThemeManager.BeginControlCreation(_theme, _variant, _scope);
            ApplicationRenderTypography typography = ApplicationRenderTypography.Resolve(_scope);
            // A temporary snapshot carries the control's own chart sizes into the renderer, which
            // derives the themed sizes from them and the resolved typography.
            var temporary = new ChartSnapshot
            {
                TitleFontSize = control.ChartTitleFontSize,
                LegendFontSize = control.ChartLegendFontSize
            };
            return member switch
            {
                "ChartTitleFontSize" => ChartRenderer.TitleFontSizeFor(temporary, typography),
                "ChartLegendFontSize" => ChartRenderer.LegendFontSizeFor(temporary, typography),
                "ChartTitleFontName" when string.IsNullOrEmpty(control.ChartTitleFontName) =>
                    typography?.Family.Name ?? authored,
                "ChartLegendFontName" when string.IsNullOrEmpty(control.ChartLegendFontName) =>
                    typography?.Family.Name ?? authored,
                _ => authored
            };
        }
        // Only these five members are themed; anything else, or no theme at all, returns the
        // authored value.
        if (_theme is null || member is not ("FontSize" or "TabFontSize" or "FontName" or "Bold" or "Italic"))
            return authored;
        // Explicit designer values win over the theme. Authoring either
        // FontSize or TabFontSize keeps both typography targets authored.
        if (control.HasExplicitDesignerProperty(member) ||
            (member == "FontSize" && control.HasExplicitDesignerProperty("TabFontSize")) ||
            (member == "TabFontSize" && control.HasExplicitDesignerProperty("FontSize")) ||
            (member == "FontName" && !string.IsNullOrEmpty(control.FontName)))
            return authored;
        // Under a theme, Italic is false unless it was set explicitly on the control.
        if (member == "Italic")
            return false;
        using var _ = DesktopThemeManager.BeginControlCreation(_theme, _variant, _scope);
        // Bold reads FontWeight, FontName reads FontFamily, and both FontSize and TabFontSize read
        // FontSize.
        string name = member == "Bold" ? "FontWeight" : member == "FontName" ? "FontFamily" : "FontSize";
        object value = DesktopThemeControlAdapter.TypographyValue(
            _scope, DesktopThemeControlAdapter.Family(control.BaseControlType), name);
        // Bold is true only at SemiBold weight or heavier, so Medium gives false.
        return member == "Bold" ? (FontWeight)value >= FontWeight.SemiBold
            : member == "FontName" ? ((FontFamily)value).Name
            : value;
    }

    public void Dispose()
    {
        // Fields are cleared so a later Update sees a changed definition and installs afresh.
        _installation?.Dispose();
        _installation = null;
        _definition = null;
        _theme = null;
    }
}
