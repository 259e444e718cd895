/*
 * Reverses or repeats switching a method between abstract and non-abstract. It gives the item tab
 * a whole method state snapshot together with the text document for that side. MethodMemberState
 * is that snapshot: shape, body, opener and closer text with their lines, description and
 * deprecation details.
 */
using AvaloniaEdit.Document;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

public class ChangeMethodAbstractnessAction : IUndoAction
{
    private readonly ItemTabViewModel _tab;
    private readonly MethodMemberState _before;
    private readonly MethodMemberState _after;
    private readonly TextDocument _beforeDocument;
    private readonly TextDocument _afterDocument;

    public ChangeMethodAbstractnessAction(
        ItemTabViewModel tab,
        MethodMemberState before,
        MethodMemberState after,
        TextDocument beforeDocument,
        TextDocument afterDocument)
    {
        _tab = tab;
        _before = before;
        // A null after state falls back to the before state. Redo then reapplies the before
        // snapshot, paired with the after document.
        _after = after ?? before;
        _beforeDocument = beforeDocument;
        _afterDocument = afterDocument;
    }

    public void Undo()
    {
        _tab.ApplyMethodAbstractnessForUndo(_before, _beforeDocument);
    }

    public void Redo()
    {
        _tab.ApplyMethodAbstractnessForUndo(_after, _afterDocument);
    }
}

public sealed record MethodMemberState(
    bool IsAbstract,
    string Body,
    bool IsAsync,
    string AccessModifier,
    string OpenerText,
    string CloserText,
    int OpenerLine,
    int CloserLine,
    MemberKind Kind,
    string Name,
    string ReturnType,
    List<ParameterInfo> Parameters,
    string TypeParameters,
    string Description,
    int DescriptionStartLine,
    int DescriptionEndLine,
    bool IsDeprecated,
    string DeprecationMessage);
