namespace Telsaren.Studio.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// The settings pages and the search over their keyword lists: a page is found when one of its
    /// keywords contains the whole query, as MatchesKeywords compares them.
    /// </summary>
    private static class SettingsSearch
    {
        public const string AiAssistantCategory = "AiAssistant";
        public const string AnalyserCategory = "Analyser";
        public const string AppearanceCategory = "Appearance";
        public const string DesignerCategory = "Designer";
        public const string EditorCategory = "Editor";
        public const string ExternalAgentsCategory = "ExternalAgents";
        public const string GeneralCategory = "General";
        public const string GitCategory = "Git";
        public const string LicenseCategory = "License";
        public const string PrivacyCategory = "Privacy";
        public const string RemoteTargetsCategory = "RemoteTargets";
        public const string WebCategory = "Web";

        /// <summary>
        /// In the order a hidden selection falls back through.
        /// </summary>
        private static readonly (string Category, string[] Keywords)[] Categories =
        [
            (AiAssistantCategory, AiAssistantKeywords),
            (AnalyserCategory, AnalyserKeywords),
            (AppearanceCategory, AppearanceKeywords),
            (DesignerCategory, DesignerKeywords),
            (EditorCategory, EditorKeywords),
            (ExternalAgentsCategory, ExternalAgentsKeywords),
            (GeneralCategory, GeneralKeywords),
            (GitCategory, GitKeywords),
            (LicenseCategory, LicenseKeywords),
            (PrivacyCategory, PrivacyKeywords),
            (RemoteTargetsCategory, RemoteTargetsKeywords),
            (WebCategory, WebKeywords),
        ];

        /// <summary>
        /// The canonical name of a stored or tagged category, compared without case; an unknown
        /// name gives General.
        /// </summary>
        public static string NormalizeCategory(string? category) =>
            Categories.Select(entry => entry.Category)
                .FirstOrDefault(name => string.Equals(name, category?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? GeneralCategory;

        /// <summary>
        /// The categories the query finds; a blank query finds them all.
        /// </summary>
        public static IReadOnlySet<string> GetVisibleCategories(string? query) =>
            Categories
                .Where(entry => string.IsNullOrWhiteSpace(query) || MatchesKeywords(query.Trim(), entry.Keywords))
                .Select(entry => entry.Category)
                .ToHashSet(StringComparer.Ordinal);

        /// <summary>
        /// The first visible category in fallback order, or General when none is visible.
        /// </summary>
        public static string GetPreferredCategory(IReadOnlySet<string> visibleCategories) =>
            Categories.Select(entry => entry.Category).FirstOrDefault(visibleCategories.Contains) ?? GeneralCategory;
    }
}
