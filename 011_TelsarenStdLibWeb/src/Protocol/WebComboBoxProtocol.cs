/*
 * Defines the combo box messages: two client messages, one reporting a change to the text or
 * selection and one asking for suggestions, plus a suggestion window that repeats the request's
 * RequestId, InputRevision and ItemGeneration alongside the item count, autocomplete data and the
 * suggestion list.
 */
namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebComboBoxChangeRequest(
    long ActivationId,
    Guid ControlId,
    long ClientSequence,
    long InputRevision,
    long ItemGeneration,
    string Operation,
    string Text,
    long SelectedIndex) : WebClientMessage;

public sealed record WebComboBoxSuggestionRequest(
    long ActivationId,
    Guid ControlId,
    Guid RequestId,
    long InputRevision,
    long ItemGeneration,
    string Text,
    bool CaretAtEnd,
    bool HasFocus) : WebClientMessage;

public sealed record WebComboBoxSuggestion(long Index, string Text);

public sealed record WebComboBoxSuggestionWindow(
    long ActivationId,
    Guid ControlId,
    Guid RequestId,
    long InputRevision,
    long ItemGeneration,
    long ItemCount,
    long AutoCompleteIndex,
    string AutoCompleteText,
    IReadOnlyList<WebComboBoxSuggestion> Suggestions);
