namespace Telsaren.Studio.Services;

/// <summary>Undoable action for replacing matches in a search results view model.</summary>
internal interface ISearchReplacementAction : IUndoAction
{
    /// <summary>True if the current replacement state still matches the replacement this action represents.</summary>
    bool MatchesCurrentState(bool undo);
}
