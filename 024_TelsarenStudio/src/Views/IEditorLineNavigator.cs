/*
 * Exposes the current line, the line count, whether line navigation is possible, and a way to go
 * to a line.
 */
using Avalonia.Controls;

namespace Telsaren.Studio.Views;

internal interface IEditorLineNavigator
{
    bool CanGoToLine { get; }
    int CurrentEditorLine { get; }
    int EditorLineCount { get; }
    void GoToLine(int lineNumber);
}
