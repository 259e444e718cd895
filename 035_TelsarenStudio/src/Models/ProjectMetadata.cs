/*
 * Holds the per-project settings as one serialisable object, with nullable mobile parts left out
 * of JSON when null. IsEmpty, DeepClone and ContentEquals each walk the same parts and call each
 * part's own method, so a new property has to be added to all three to be judged empty, copied and
 * compared. Only DesktopAppearance raises PropertyChanged; every other setter is a plain
 * auto-property.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Telsaren.AppThemes;
using Telsaren.Mobile.Layout;
using Telsaren.StdLib.Web;

namespace Telsaren.Studio.Models;

public class ProjectMetadata : INotifyPropertyChanged
{
    public const string DefaultLocaleIdentifier = "en-GB";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Null means no backend was chosen, and the property is then left out of the written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RuntimeBackend { get; set; }

    /// <summary>
    /// Desktop application theme assignments. Uses the shared AppThemes model
    /// so desktop and browser clients apply identical host policy. The default
    /// instance follows the host. Shared projects still carry a concrete
    /// mode policy. Fixed always resolves to its one bundled theme.
    /// </summary>
    public DesktopThemeAssignments DesktopAppearance
    {
        get => _desktopAppearance;
        set
        {
            // Null is rejected outright, which keeps the backing field non-null for IsEmpty and
            // ContentEquals.
            if (value is null)
            {
                throw new InvalidDataException(
                    "Desktop application theme settings must not be null.");
            }

            // An assignment that is == to the current value returns early, so listeners see
            // PropertyChanged only on a real change.
            if (_desktopAppearance == value)
            {
                return;
            }

            _desktopAppearance = value;
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(nameof(DesktopAppearance)));
        }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MobileNavigationDocument? MobileNavigation { get; set; }

    /// <summary>
    /// When present, this part is read and written through its own converter.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(MobileAppStoreMetadataConverter))]
    public MobileAppStoreMetadata? MobileAppStore { get; set; }

    /// <summary>
    /// Empty means no part differs from a fresh instance: the nullable mobile parts must be null,
    /// list entries count only when non-empty, so one blank URL scheme still leaves this empty, the
    /// locale check ignores case, and blank supported-locale entries are ignored.
    /// </summary>
    public bool IsEmpty()
    {
        return RuntimeBackend is null
            && Identity.IsEmpty()
            && DesktopBehavior.IsEmpty()
            && DesktopAppearance.IsEmpty()
            && ControlLibrary.IsEmpty()
            && WebAppearance.IsEmpty()
            && WebHosting.IsEmpty()
            && MobileNavigation is null
            && MobilePlatform.IsEmpty()
            && MobileAppStore is null
            && WebInstallation.IsEmpty()
            && !FileAssociations.Any(association => !association.IsEmpty())
            && !UrlSchemes.Any(scheme => !scheme.IsEmpty())
            && Signing.IsEmpty()
            && Installer.IsEmpty()
            && string.Equals(
                DefaultLocale,
                DefaultLocaleIdentifier,
                StringComparison.OrdinalIgnoreCase)
            && !SupportedLocales.Any(locale => !string.IsNullOrWhiteSpace(locale));
    }

    /// <summary>
    /// DesktopAppearance is passed as the same reference rather than cloned, so both instances hold
    /// one object; the clone starts with no PropertyChanged subscribers.
    /// </summary>
    public ProjectMetadata DeepClone() => new()
    {
        RuntimeBackend = RuntimeBackend,
        Identity = Identity.DeepClone(),
        DesktopBehavior = DesktopBehavior.DeepClone(),
        DesktopAppearance = DesktopAppearance,
        ControlLibrary = ControlLibrary.DeepClone(),
        WebAppearance = WebAppearance.DeepClone(),
        WebHosting = WebHosting.DeepClone(),
        MobilePlatform = MobilePlatform.DeepClone(),
        MobileAppStore = MobileAppStore?.DeepClone(),
        MobileNavigation = MobileNavigation?.DeepClone(),
        WebInstallation = WebInstallation.DeepClone(),
        FileAssociations = FileAssociations
            .Select(association => association.DeepClone())
            .ToList(),
        UrlSchemes = UrlSchemes
            .Select(scheme => scheme.DeepClone())
            .ToList(),
        Signing = Signing.DeepClone(),
        Installer = Installer.DeepClone(),
        DefaultLocale = DefaultLocale,
        SupportedLocales = new List<string>(SupportedLocales)
    };

    /// <summary>
    /// Lists compare pairwise in order after their counts match, so the same associations in a
    /// different order are unequal. DefaultLocale ignores case but SupportedLocales does not: en-GB
    /// against en-gb matches as the default locale yet differs as a supported entry.
    /// </summary>
    public bool ContentEquals(ProjectMetadata? other)
    {
        if (other is null)
        {
            return false;
        }

        return string.Equals(
                RuntimeBackend,
                other.RuntimeBackend,
                StringComparison.Ordinal)
            && Identity.ContentEquals(other.Identity)
            && DesktopBehavior.ContentEquals(other.DesktopBehavior)
            && DesktopAppearance == other.DesktopAppearance
            && ControlLibrary.ContentEquals(other.ControlLibrary)
            && WebAppearance.ContentEquals(other.WebAppearance)
            && WebHosting.ContentEquals(other.WebHosting)
            && MobilePlatform.ContentEquals(other.MobilePlatform)
            && (MobileAppStore is null
                ? other.MobileAppStore is null
                : MobileAppStore.ContentEquals(other.MobileAppStore))
            && (MobileNavigation is null
                ? other.MobileNavigation is null
                : MobileNavigation.ContentEquals(other.MobileNavigation))
            && WebInstallation.ContentEquals(other.WebInstallation)
            && FileAssociations.Count == other.FileAssociations.Count
            && UrlSchemes.Count == other.UrlSchemes.Count
            && FileAssociations.Zip(other.FileAssociations)
                .All(pair => pair.First.ContentEquals(pair.Second))
            && UrlSchemes.Zip(other.UrlSchemes)
                .All(pair => pair.First.ContentEquals(pair.Second))
            && Signing.ContentEquals(other.Signing)
            && Installer.ContentEquals(other.Installer)
            && string.Equals(
                DefaultLocale,
                other.DefaultLocale,
                StringComparison.OrdinalIgnoreCase)
            && SupportedLocales.SequenceEqual(
                other.SupportedLocales,
                StringComparer.Ordinal);
    }

    public AppIdentityMetadata Identity { get; set; } = new();

    public DesktopBehaviorMetadata DesktopBehavior { get; set; } = new();

    /// <summary>
    /// Starts as a fresh instance, and the setter keeps it from becoming null.
    /// </summary>
    private DesktopThemeAssignments _desktopAppearance = new();

    public VisualDesignerLibraryMetadata ControlLibrary { get; set; } = new();

    public WebAppearanceMetadata WebAppearance { get; set; } = new();

    public WebHostingMetadata WebHosting { get; set; } = new();

    /// <summary>
    /// IsEmpty, DeepClone and ContentEquals call into this without a null check, so assigning null
    /// here makes them throw.
    /// </summary>
    public MobilePlatformMetadata MobilePlatform { get; set; } = new();

    public WebInstallationMetadata WebInstallation { get; set; } = new();

    public List<FileAssociationMetadata> FileAssociations { get; set; } = new();

    public List<UrlSchemeMetadata> UrlSchemes { get; set; } = new();

    public ProjectSigningMetadata Signing { get; set; } = new();

    public ProjectInstallerMetadata Installer { get; set; } = new();

    /// <summary>
    /// IsEmpty treats this value, in any letter case, as the default locale.
    /// </summary>
    public string DefaultLocale { get; set; } = DefaultLocaleIdentifier;

    /// <summary>
    /// Order matters: ContentEquals compares entries position by position.
    /// </summary>
    public List<string> SupportedLocales { get; set; } = new();
}
