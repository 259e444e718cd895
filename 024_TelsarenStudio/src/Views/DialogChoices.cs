/*
 * Declares dialog choice and result enums for plugin import, project settings sections, recovery,
 * solution compatibility, UI status icons and unsaved changes.
 */
namespace Telsaren.Studio.Views;

internal enum PluginImportChoice
{
    Primary,
    Secondary
}

public enum ProjectSettingsSection
{
    General,
    Localisation,
    DesktopIntegration,
    Signing,
    Installer,
    Workers,
    Web,
    Mobile,
    MobilePrivacy
}

public enum RecoveryDialogResult
{
    Recover,
    OpenSavedVersion,
    DiscardRecovery,
    Cancel
}

public enum SolutionCompatibilityDialogResult
{
    Cancel,
    OpenReadOnly,
    OpenEditable
}

internal enum UiStatusIconKind
{
    Success,
    Warning,
    Error,
    Pending,
    Neutral
}

/// <summary>
/// Save is the first member, so the default value is Save, not Cancel.
/// </summary>
public enum UnsavedChangesResult
{
    Save,
    DontSave,
    Cancel
}
