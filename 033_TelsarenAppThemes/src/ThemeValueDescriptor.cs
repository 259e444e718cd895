/*
 * Describes one theme value: its id, display name, kind, separate light and dark defaults, and
 * optional range and choices.
 */
namespace Telsaren.AppThemes;

public enum ThemeValueKind { Colour, Number, Choice, FontFamily, FontWeight }

/// <summary>
/// Minimum and Maximum default to 0 and 100, and Choices to null, when not given.
/// </summary>
public sealed record ThemeValueDescriptor(
    string Id,
    string DisplayName,
    ThemeValueKind Kind,
    string LightDefault,
    string DarkDefault,
    double Minimum = 0,
    double Maximum = 100,
    string[]? Choices = null);
