/*
 * Captures a handler method's async flag and opener text from both before and after a change. On
 * undo or redo it hands the matching pair back to the item tab.
 */
using AvaloniaEdit.Document;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

public sealed class ChangeEventHandlerAsyncAction : IUndoAction
{
    private readonly ItemTabViewModel _tab;
    private readonly MethodMemberInfo _method;
    private readonly bool _beforeIsAsync;
    /// <summary>
    /// Stored next to the flag so that undo and redo each pass a matching flag and opener text to
    /// the tab in a single call.
    /// </summary>
    private readonly string _beforeOpenerText;
    private readonly bool _afterIsAsync;
    private readonly string _afterOpenerText;

    public ChangeEventHandlerAsyncAction(
        ItemTabViewModel tab,
        MethodMemberInfo method,
        bool beforeIsAsync,
        string beforeOpenerText,
        bool afterIsAsync,
        string afterOpenerText)
    {
        _tab = tab;
        _method = method;
        _beforeIsAsync = beforeIsAsync;
        _beforeOpenerText = beforeOpenerText;
        _afterIsAsync = afterIsAsync;
        _afterOpenerText = afterOpenerText;
    }

    public void Undo() =>
        _tab.ApplyEventHandlerAsyncForUndo(_method, _beforeIsAsync, _beforeOpenerText);

    public void Redo() =>
        _tab.ApplyEventHandlerAsyncForUndo(_method, _afterIsAsync, _afterOpenerText);
}
