/*
 * Installs a compiled application theme on an Avalonia application or styled element. It builds a
 * design-system style set and a resource dictionary, merges them into the target, and records the
 * installation per owner, so installing again on the same owner replaces the earlier installation.
 * When the theme uses the system accent, the installation listens for platform colour changes and
 * rebuilds the light and dark theme dictionaries on the UI thread. Lookup helpers find the active
 * theme and its semantic tokens by searching element parents, then an async-local creation
 * context, then application resources, and finally the theme's own foundation values. Warning
 * helpers check theme previews for missing fonts, low text contrast, transparent colours and
 * clipping risks.
 */
using System.Runtime.CompilerServices;
using Telsaren.AppThemes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.VisualTree;
using AvaloniaApplication = Avalonia.Application;

namespace Telsaren.StdLib.Desktop;

public static class DesktopThemeManager
{
    /// <summary>
    /// Keyed weakly by owner, so an installation lives as long as its owner without keeping the
    /// owner alive; each owner has at most one entry.
    /// </summary>
    private static readonly ConditionalWeakTable<AvaloniaObject, DesktopThemeInstallation> Installations = new();
    /// <summary>
    /// Flows with the logical async call chain, so a theme set by BeginControlCreation applies only
    /// to code running on that flow.
    /// </summary>
    private static readonly AsyncLocal<CreationContext?> CreationTheme = new();

    /// <summary>
    /// Outside a running application the platform settings are null, so the installation never
    /// subscribes to colour changes.
    /// </summary>
    public static DesktopThemeInstallation Install(
        StyledElement root, CompiledAppTheme theme)
        => Install(root, theme, AvaloniaApplication.Current?.PlatformSettings);

    internal static DesktopThemeInstallation Install(
        StyledElement root, CompiledAppTheme theme, IPlatformSettings? platformSettings)
        => InstallCore(root, root.Styles, root.Resources, theme, platformSettings);

    public static DesktopThemeInstallation Install(
        AvaloniaApplication application, CompiledAppTheme theme,
        AppThemeAppearance appearance = AppThemeAppearance.System)
    {
        // Rejects an undefined appearance value before anything is added to the application.
        if (!Enum.IsDefined(appearance)) throw new ArgumentOutOfRangeException(nameof(appearance));
        var installation = InstallCore(application, application.Styles,
            application.Resources, theme, application.PlatformSettings);
        // System and any other defined value map to Default, which lets Avalonia follow the
        // operating system.
        application.RequestedThemeVariant = appearance switch
        {
            AppThemeAppearance.Light => ThemeVariant.Light,
            AppThemeAppearance.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
        return installation;
    }

    private static DesktopThemeInstallation InstallCore(
        AvaloniaObject owner, Styles targetStyles, IResourceDictionary targetResources,
        CompiledAppTheme? theme, IPlatformSettings? platformSettings)
    {
        Styles? styles = null;
        ResourceDictionary? resources = null;
        // Reads the accent once, before anything is built. The same colour feeds the styles and
        // the resources, and the installation keeps it as the baseline for later change checks.
        var accent = DesktopSystemAccent.Read(platformSettings);
        // With a null theme nothing is built, but an installation is still created and replaces
        // the previous one, which removes the earlier theme.
        if (theme != null)
        {
            // Recompiles from the definition, so the closure and the installation below hold the
            // recompiled instance, not the caller's.
            theme = ThemeCompiler.Compile(theme.Definition);
            // An unknown base name throws here, before the target styles or resources are touched.
            styles = theme.Definition.BaseDesignSystem switch
            {
                "telsaren.macos" => MacOSDesignSystem.Create(),
                "telsaren.fluent" => new FluentDesignSystem(),
                "telsaren.windows11" or "telsaren.gnome" => PlatformDesignSystem.Create(theme, accent),
                _ => throw new InvalidDataException("Unsupported application theme base.")
            };

            resources = DesktopThemeResources.Create(theme, styles, accent);

            DesktopThemeStyles.Append(styles, resources, theme, accent);
        }

        // Platform settings are passed only when the theme uses the system accent; otherwise they
        // are null and the installation ignores colour changes.
        var installation = new DesktopThemeInstallation(targetStyles, targetResources,
            styles, resources, theme,
            theme != null && DesktopSystemAccent.IsUsed(theme) ? platformSettings : null, accent,
            colour =>
            {
                // Nothing was built for a null theme, so there is nothing to refresh.
                if (theme == null || styles == null || resources == null) return;
                if (theme.Definition.BaseDesignSystem is "telsaren.windows11" or "telsaren.gnome")
                    PlatformDesignSystem.RefreshPalette(styles, theme, colour);
                // Builds a fresh dictionary, then copies only its Light and Dark theme
                // dictionaries into the installed one. The merged dictionary instance stays in
                // place and needs no remove and re-add.
                var refreshed = DesktopThemeResources.Create(theme, styles, colour);
                DesktopThemeStyles.PopulateRecipeResources(refreshed, theme, colour);
                foreach (var variant in new[] {ThemeVariant.Light, ThemeVariant.Dark})
                    resources.ThemeDictionaries[variant] = refreshed.ThemeDictionaries[variant];
            });

        // The new installation has already merged its content in its constructor. Disposing the
        // old one removes only its own styles and resources. Remove comes before Add because Add
        // throws on an existing key.
        if (Installations.TryGetValue(owner, out var existing)) existing.Dispose();
        Installations.Remove(owner);
        Installations.Add(owner, installation);
        return installation;
    }

    public static AppThemeDeploymentManifest? LoadDeployment(string rootDirectory)
    {
        var path = Path.Combine(rootDirectory, "Resources", "Themes", "manifest.json");
        if (!File.Exists(path)) return null;
        // The size check runs before reading, so a file over 16 × 1024 × 1024 = 16,777,216 bytes
        // throws without being loaded.
        return new FileInfo(path).Length > 16L * 1024 * 1024
            ? throw new InvalidDataException("The application theme deployment manifest exceeds 16 MiB.")
            : ThemeCompiler.DeserializeManifest(File.ReadAllBytes(path));
    }

    public static DesktopThemeInstallation? ApplyDeployment(AvaloniaApplication application, global::Telsaren.VM.VM? vm)
    {
        // Returns null without changing the application when there is no VM or resource root, or
        // when no manifest file exists.
        if (vm == null || string.IsNullOrEmpty(vm.ResourceRootDirectory)) return null;
        var deployment = LoadDeployment(vm.ResourceRootDirectory);
        if (deployment == null) return null;
        // Resolve can give null. Install still runs in that case, setting the appearance and
        // replacing any earlier installation, but fonts are applied only for a real theme.
        var theme = ThemeCompiler.Resolve(deployment, DesktopThemeAssignments.CurrentPlatform);
        var installation = Install(application, theme, deployment.Assignments.Appearance);
        if (theme != null) FontsMethods.UseApplicationTheme(vm, application);
        return installation;
    }

    public static IDisposable BeginControlCreation(
        CompiledAppTheme theme, ThemeVariant? variant = null, StyledElement? resourceScope = null)
    {
        // Keeps the outer context so nested scopes restore correctly. Scopes must be disposed in
        // reverse order of creation.
        var previous = CreationTheme.Value;
        CreationTheme.Value = new CreationContext(theme, variant, resourceScope);
        return new CreationScope(previous);
    }

    public static CompiledAppTheme? GetTheme(StyledElement? element = null)
    {
        for (var node = element; node != null; node = node.Parent)
            if (node.Resources.TryGetResource("Telsaren.AppTheme.Definition", null, out var value) &&
                value is CompiledAppTheme theme) return theme;
        // Any active creation context ends the search here, before application resources are
        // consulted.
        if (CreationTheme.Value is { Theme: var creationTheme }) return creationTheme;
        return AvaloniaApplication.Current?.Resources.TryGetResource(
            "Telsaren.AppTheme.Definition", null, out var shared) == true ? shared as CompiledAppTheme : null;
    }

    /// <summary>
    /// A creation scope's explicit variant overrides the element's own variant.
    /// </summary>
    internal static ThemeVariant EffectiveVariant(StyledElement element)
        => CreationTheme.Value?.Variant ?? element.ActualThemeVariant;

    public static bool TryGetSemanticValue(StyledElement? element, string token, out object? value)
    {
        // The variant comes from the creation scope first, then the element, then the application,
        // and otherwise Light.
        var variant = CreationTheme.Value?.Variant ?? element?.ActualThemeVariant
            ?? AvaloniaApplication.Current?.ActualThemeVariant ?? ThemeVariant.Light;
        for (var node = element; node != null; node = node.Parent)
            if (node.Resources.TryGetResource(
                    DesktopThemeResources.Key(token), variant, out value)) return true;
        // After the element's ancestors, searches the creation scope's resource element and its
        // parents.
        for (var node = CreationTheme.Value?.ResourceScope; node != null; node = node.Parent)
            if (node.Resources.TryGetResource(DesktopThemeResources.Key(token), variant, out value))
                return true;
        if (AvaloniaApplication.Current?.Resources.TryGetResource(
                DesktopThemeResources.Key(token), variant, out value) == true) return true;
        var theme = GetTheme(element);
        if (theme != null)
        {
            // Only tokens in the foundation catalog can be parsed straight from the theme; any
            // other token falls through to a false result.
            var descriptor = ThemeCatalog.Foundations.FirstOrDefault(x => x.Id == token);
            if (descriptor != null)
            {
                // Picks the dark variant for Dark and the light variant for any other variant.
                var resolved = theme.Variant(variant == ThemeVariant.Dark).Foundations[token];
                value = DesktopThemeResources.Parse(descriptor, resolved, null);
                return true;
            }
        }
        value = null;
        return false;
    }

    public static Color SemanticColour(StyledElement? element, string token, Color fallback)
    {
        if (TryGetSemanticValue(element, token, out var value))
        {
            // Brushes are reduced to their effective colour. Any other value type, like a missing
            // token, yields the fallback.
            if (value is Color colour) return colour;
            if (value is ISolidColorBrush brush) return DesktopThemeResources.EffectiveColour(brush);
        }
        return fallback;
    }

    internal static object? PartValue(Control control, string family, string part,
        string property, object? fallback)
    {
        var theme = GetTheme(control);
        if (theme == null) return fallback;
        var state = DesktopThemeControlAdapter.State(control);
        var variant = control.GetValue(DesktopThemeProperties.VisualVariantProperty);
        var compiled = theme.Variant((CreationTheme.Value?.Variant ?? control.ActualThemeVariant) == ThemeVariant.Dark);
        // A recipe counts when family and part match, its variant is Default or the control's
        // visual variant, all of its state flags are set on the control, and it declares the
        // property. A selected control only takes recipes that include Selected. For example, a
        // Hover recipe passes the flag test for a Hover|Selected control but is rejected by the
        // Selected rule.
        var declared = compiled.Recipes.Any(r => r.Family == family && r.Part == part &&
            (r.Variant == "Default" || r.Variant == variant) && (r.State & state) == r.State &&
            ((state & ThemeControlState.Selected) == 0 || (r.State & ThemeControlState.Selected) != 0) &&
            r.Values.ContainsKey(property));
        // Single throws unless exactly one catalog entry has this property id. The accent comes
        // from the SystemAccent token, falling back to the platform's reported accent.
        return !declared ? fallback : DesktopThemeResources.Parse(
            ThemeCatalog.RecipeValues.Single(x => x.Id == property),
            compiled.Resolve(family, part, state, property, variant),
            SemanticColour(control, "SystemAccent", DesktopSystemAccent.Read(AvaloniaApplication.Current?.PlatformSettings)));
    }

    internal static Color PartColour(Control control, string family, string part,
        string property, Color fallback) => PartValue(control, family, part, property, fallback) switch
        {
            Color colour => colour,
            ISolidColorBrush brush => DesktopThemeResources.EffectiveColour(brush),
            _ => fallback
        };

    public static IReadOnlyList<string> FontWarnings(CompiledAppTheme theme)
    {
        var available = new Dictionary<string, bool>(StringComparer.Ordinal);
        var messages = new List<string>();
        // Gathers each distinct font stack from both variants' foundations and from recipes that
        // set FontFamily, so each stack is checked only once.
        foreach (var stack in new[] {theme.Light, theme.Dark}.SelectMany(
                     x => new[] {x.Foundations["FontFamily"], x.Foundations["MonospaceFamily"]})
                     .Concat(new[] {theme.Light, theme.Dark}.SelectMany(x => x.Recipes)
                         .Where(x => x.Values.ContainsKey("FontFamily"))
                         .Select(x => x.Values["FontFamily"]))
                     .Distinct(StringComparer.Ordinal))
        {
            if (!ThemeFontFamily.TryParse(stack, out var families)) continue;
            var index = Array.FindIndex(families, family =>
            {
                // Caches availability per family, so a family shared by several stacks is probed
                // only once.
                if (!available.TryGetValue(family, out var installed))
                    available[family] = installed = DesktopThemeResources.IsFontAvailable(family);
                return installed;
            });
            // Index 0 means the preferred font exists and gives no warning. For example, with
            // stack "A, B", a missing A and an installed B give index 1 and a fallback warning.
            // Index -1 means no family is installed.
            if (index != 0) messages.Add(index > 0
                ? $"Font '{families[0]}' is unavailable on this computer. Using fallback '{families[index]}' from '{stack}'."
                : $"No font in '{stack}' is available on this computer. The renderer will use its default fallback font.");
        }
        return messages;
    }

    public static IReadOnlyList<string> PreviewWarnings(Control scope, CompiledAppTheme theme)
    {
        var warnings = FontWarnings(theme).ToList();
        foreach (var pair in new[]
                 {
                     ("PrimaryText", "ControlBackground"), ("PrimaryText", "WindowBackground"),
                     ("AccentText", "Accent"), ("SelectionText", "SelectionBackground")
                 })
        {
            var text = SemanticColour(scope, pair.Item1, Colors.Black);
            var back = SemanticColour(scope, pair.Item2, Colors.White);
            // Only fully opaque pairs are checked against 4.5. Missing tokens fall back to black
            // on white, which gives a ratio of 21 and no warning.
            if (text.A == 255 && back.A == 255 && Contrast(text, back) < 4.5)
                warnings.Add($"Low text contrast between {pair.Item1} and {pair.Item2}; check both appearances.");
        }

        uint argb = 0;
        foreach (var (token, value) in theme.Definition.Variant(scope.ActualThemeVariant == ThemeVariant.Dark).Foundations)
        {
            // The top 8 bits of the ARGB value are alpha, so any value below 255 is at least
            // partly transparent.
            if (ThemeCatalog.TryParseColour(value, out argb) && argb >> 24 < 255)
                warnings.Add($"{token} is transparent; its appearance depends on the surface behind it.");
        }

        // Flags a button-like control with a finite positive Height when its font needs more room
        // than that height or its MinHeight exceeds it. For example, 14 × 1.2 = 16.8 exceeds a 16
        // height.
        if (scope.GetVisualDescendants().OfType<TemplatedControl>().Any(c =>
                c is Button or TextBox or ComboBox or NumericUpDown &&
                double.IsFinite(c.Height) && c.Height > 0 &&
                (c.FontSize * 1.2 > c.Height || c.MinHeight > c.Height)))
            warnings.Add(
                "Some captions or native control details may clip inside fixed heights. Preview your windows before shipping.");
        // Removes duplicate messages, such as the same font warning coming from both variants.
        return warnings.Distinct().ToArray();
    }

    /// <summary>
    /// Computes the sRGB relative-luminance contrast ratio, which ranges from 1 to 21. Black (0) on
    /// white (1) gives 1.05 / 0.05 = 21.
    /// </summary>
    private static double Contrast(Color a, Color b)
    {
        static double Channel(byte value)
        {
            var c = value / 255.0;
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        static double Luminance(Color colour)
            => 0.2126 * Channel(colour.R) + 0.7152 * Channel(colour.G) + 0.0722 * Channel(colour.B);
        var luminanceA = Luminance(a);
        var luminanceB = Luminance(b);
        return (Math.Max(luminanceA, luminanceB) + 0.05) /
               (Math.Min(luminanceA, luminanceB) + 0.05);
    }

    private sealed record CreationContext(
        CompiledAppTheme? Theme, ThemeVariant? Variant, StyledElement? ResourceScope);

    /// <summary>
    /// Restores the context saved when the scope began. Disposing it again writes the same saved
    /// context back.
    /// </summary>
    private sealed class CreationScope : IDisposable
    {
        private CreationContext? _previous;
        public CreationScope(CreationContext? previous) { _previous = previous; }
        public void Dispose() => CreationTheme.Value = _previous;
    }
}

/// <summary>
/// Holds exactly what was merged into the target styles and resources, so Dispose can remove only
/// those entries.
/// </summary>
public sealed class DesktopThemeInstallation : IDisposable
{
    private readonly Styles _targetStyles;
    private readonly IResourceDictionary _targetResources;
    private readonly Styles? _styles;
    private readonly ResourceDictionary? _resources;
    private readonly IPlatformSettings? _platformSettings;
    private readonly Action<Color> _refreshAccent;
    /// <summary>
    /// The last accent applied, used to skip refreshes when the platform reports no actual accent
    /// change.
    /// </summary>
    private Color _accent;
    private bool _disposed;

    public CompiledAppTheme? Theme { get; }

    internal DesktopThemeInstallation(
        Styles targetStyles, IResourceDictionary targetResources, Styles? styles,
        ResourceDictionary? resources, CompiledAppTheme? theme,
        IPlatformSettings? platformSettings, Color accent, Action<Color> refreshAccent)
    {
        _targetStyles = targetStyles;
        _targetResources = targetResources;
        _styles = styles;
        _resources = resources;
        Theme = theme;
        _platformSettings = platformSettings;
        _accent = accent;
        _refreshAccent = refreshAccent;
        // If merging or subscribing fails, undoes whatever was added so the target keeps none of
        // this installation, then rethrows.
        try
        {
            if (resources != null) targetResources.MergedDictionaries.Add(resources);
            if (styles != null) targetStyles.Add(styles);
            if (_platformSettings != null)
                _platformSettings.ColorValuesChanged += OnPlatformColoursChanged;
        }
        catch
        {
            if (styles != null) targetStyles.Remove(styles);
            if (resources != null) targetResources.MergedDictionaries.Remove(resources);
            throw;
        }
    }

    private void OnPlatformColoursChanged(object? sender, PlatformColorValues values)
    {
        // The posted callback may run after disposal, so it checks _disposed again before doing
        // anything.
        void Refresh()
        {
            if (_disposed) return;
            var accent = DesktopSystemAccent.Read(_platformSettings);
            if (_accent == accent) return;
            _accent = accent;
            _refreshAccent(accent);
        }
        // The change event may arrive off the UI thread. Resource dictionaries are updated only on
        // the UI thread, either directly or by posting.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) Refresh();
        else Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
    }

    public void Dispose()
    {
        // Repeat calls do nothing. Unsubscribing comes first so no refresh starts while the
        // entries are being removed.
        if (_disposed) return;
        _disposed = true;
        if (_platformSettings != null)
            _platformSettings.ColorValuesChanged -= OnPlatformColoursChanged;
        if (_styles != null) _targetStyles.Remove(_styles);
        if (_resources != null) _targetResources.MergedDictionaries.Remove(_resources);
    }
}
