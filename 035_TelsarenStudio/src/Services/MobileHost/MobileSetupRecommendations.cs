namespace Telsaren.Studio.Services.MobileHost;

using Telsaren.Studio.Models.MobileDesigner;

/// <summary>The compatibility view model for one qualified combination.</summary>
internal sealed record MobileSetupRecommendationEntry(
    MobileCompatibilityCombination Combination,
    MobileSetupRecommendationLabel Label,
    bool IsCurrentSelection,
    int ChangesRequired,
    string ChannelText,
    string SummaryText,
    string WithdrawalReason,
    string WithdrawalRemedy,
    string? ImplementationRemedy = null)
{
    /// <summary>Whether this unlabelled combination is already the current selection.</summary>
    internal bool NoActionRequired => Label == MobileSetupRecommendationLabel.None && IsCurrentSelection;
}
