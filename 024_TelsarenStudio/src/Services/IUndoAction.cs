/*
 * An action that Undo reverses and Redo applies again.
 */
namespace Telsaren.Studio.Services;

public interface IUndoAction
{
    void Undo();
    void Redo();
}
