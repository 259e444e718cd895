namespace Telsaren.AppThemes;

/// <summary>The operating systems a desktop theme can be assigned to.</summary>
public enum AppThemePlatform
{
    MacOS,
    Windows,
    Linux
}

/// <summary>Light or dark, or whichever the system uses.</summary>
public enum AppThemeAppearance
{
    System,
    Light,
    Dark
}
