using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>One edit of a Web page in the designer: undo puts the page back to the state before it, redo to the state after.</summary>
internal sealed class WebDesignerUndoAction(WebPageDesignerViewModel designer, WebLayoutEdit edit) : IUndoAction
{
    public void Undo() => designer.ApplySnapshot(edit.Before);

    public void Redo() => designer.ApplySnapshot(edit.After);
}
