/*
 * Tests the app theme layer at two levels: the packaged theme resource loaded through Avalonia,
 * and the theme model that ThemeCompiler validates, serializes, compiles and resolves. The Theme
 * and Recipe helpers build a small Light-only theme with one foundation and Buttons/Surface
 * recipes, and each fact varies the states and values. Resolved values are checked against recipe
 * values and against foundations that appear in the compiled variant even though the theme never
 * declares them.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;

namespace Telsaren.AppThemes.Tests;

public sealed class AppThemeTests
{
    /// <summary>
    /// Runs on the headless Avalonia application that TestApp registers, which the avares resource
    /// lookup goes through.
    /// </summary>
    [AvaloniaFact]
    public void StudioThemeResourceLoadsWithLightAndDarkBrushes()
    {
        var include = new StyleInclude(new Uri("avares://Telsaren.Studio/"))
        {
            Source = new Uri("avares://Telsaren.AppThemes/TelsarenTheme.axaml")
        };

        // The same key must resolve in both variants and give different colours, which shows both
        // the light and the dark dictionaries were loaded; the font lookup passes a null variant.
        Assert.True(include.TryGetResource("SecondaryText", ThemeVariant.Light, out var light));
        Assert.True(include.TryGetResource("SecondaryText", ThemeVariant.Dark, out var dark));
        Assert.NotEqual(((ISolidColorBrush)light!).Color, ((ISolidColorBrush)dark!).Color);
        Assert.True(include.TryGetResource("EditorCodeFontFamily", null, out var font));
        Assert.IsType<FontFamily>(font);
    }

    /// <summary>
    /// Only Light is filled in, so compiled results are read from the Light variant, and Accent is
    /// the one foundation the theme declares itself.
    /// </summary>
    private static AppThemeDefinition Theme(params AppThemeRecipe[] recipes) => new()
    {
        Name = "Ocean",
        Light = new AppThemeVariantDefinition
        {
            Foundations = ImmutableSortedDictionary.Create<string, string>(StringComparer.Ordinal).Add("Accent", "#FF112233"),
            Recipes = [.. recipes]
        }
    };

    private static AppThemeRecipe Recipe(ThemeControlState state, string background) => new()
    {
        Family = "Buttons", Part = "Surface", State = state,
        Values = ImmutableSortedDictionary.Create<string, string>(StringComparer.Ordinal).Add("Background", background)
    };

    [Fact]
    public void StoredThemeReadsBackAndCompilesForItsPlatform()
    {
        var theme = Theme(Recipe(ThemeControlState.Hover, "#FF00FF00"));
        var manifest = new AppThemeDeploymentManifest
        {
            Themes = [theme],
            Assignments = new DesktopThemeAssignments { DefaultThemeId = theme.Id }
        };

        // Enums are written as names, so this also covers reading a stored manifest in that form.
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } });
        var read = ThemeCompiler.DeserializeManifest(json);
        var compiled = ThemeCompiler.Resolve(read, AppThemePlatform.Linux)!;

        // Comparing serialized text checks the round trip without relying on equality of the theme
        // objects.
        Assert.Equal(ThemeCompiler.Serialize(theme), ThemeCompiler.Serialize(read.Themes[0]));
        Assert.Equal("#FF112233", compiled.Light.Foundations["Accent"]);
        // Hover|Focused has no recipe of its own, so the Hover recipe, whose state is a subset of
        // it, supplies the value.
        Assert.Equal("#FF00FF00", compiled.Light.Resolve("Buttons", "Surface", ThemeControlState.Hover | ThemeControlState.Focused, "Background"));
    }

    [Fact]
    public void RecipeWithMoreSpecificStateWinsAndDisabledNeedsItsOwnRecipe()
    {
        var variant = ThemeCompiler.Compile(Theme(
            Recipe(ThemeControlState.Hover, "#FF00FF00"),
            Recipe(ThemeControlState.Hover | ThemeControlState.Pressed, "#FFFF0000"))).Light;

        // Hover|Pressed takes the more specific of the two recipes; Default, matched by neither,
        // falls back to the ControlBackground foundation; and Disabled wins over the Hover recipe
        // with DisabledBackground.
        Assert.Equal("#FFFF0000", variant.Resolve("Buttons", "Surface", ThemeControlState.Hover | ThemeControlState.Pressed, "Background"));
        Assert.Equal(variant.Foundations["ControlBackground"], variant.Resolve("Buttons", "Surface", ThemeControlState.Default, "Background"));
        Assert.Equal(variant.Foundations["DisabledBackground"],
            variant.Resolve("Buttons", "Surface", ThemeControlState.Hover | ThemeControlState.Disabled, "Background"));
    }

    [Fact]
    public void InvalidThemesAreRefusedWithTheirDiagnostics()
    {
        // A non-hex value is refused as early as Serialize, and the diagnostic names the family,
        // part and property; an unsupported state is refused by Compile.
        var badValue = Assert.Throws<AppThemeValidationException>(() => ThemeCompiler.Serialize(Theme(Recipe(ThemeControlState.Hover, "green"))));
        Assert.Contains(badValue.Diagnostics, d => d.Contains("Buttons Surface Background"));

        var badState = Assert.Throws<AppThemeValidationException>(() => ThemeCompiler.Compile(Theme(Recipe(ThemeControlState.Expanded, "#FF000000"))));
        Assert.Contains(badState.Diagnostics, d => d.Contains("does not support the state"));

        // An assignment naming an id that no theme has is reported with its platform, and JSON
        // holding only a Name fails to deserialize.
        var dangling = Assert.Throws<AppThemeValidationException>(() =>
            ThemeCompiler.ValidateStorage([], new DesktopThemeAssignments { LinuxThemeId = "missing" }));
        Assert.Contains(dangling.Diagnostics, d => d.Contains("Linux"));

        Assert.Throws<AppThemeValidationException>(() => ThemeCompiler.Deserialize("{\"Name\":\"x\"}"u8.ToArray()));
    }

    /// <summary>
    /// A family list must not hold an empty entry, and a font source with '#' needs an absolute
    /// URI.
    /// </summary>
    [Theory]
    [InlineData("Inter, System", true)]
    [InlineData("avares://App/Assets/Fonts#Inter", true)]
    [InlineData("Inter,,System", false)]
    [InlineData("Fonts#Inter", false)]
    public void FontValuesNeedNonEmptyEntriesAndAbsoluteFontSources(string value, bool valid) =>
        Assert.Equal(valid, ThemeFontFamily.TryParse(value, out _));
}
