/*
 * Stores the layout document and code text from before and after one designer edit, so that undo
 * and redo each hand one stored pair back to the designer's ApplyEdit.
 */
using Telsaren.Studio.Services;
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.ViewModels;

/// <summary>Undo/redo for atomic visual/sidecar transactions.</summary>
internal sealed class MobilePageEditAction : IUndoAction {
  private MobilePageDesignerViewModel _designer;
  private readonly MobileLayoutDocument _before;
  private readonly MobileLayoutDocument _after;
  private readonly string _beforeCode;
  private readonly string _afterCode;

  public MobilePageEditAction(MobilePageDesignerViewModel designer, MobileLayoutDocument before,
    MobileLayoutDocument after, string beforeCode, string afterCode) {
    _designer = designer;
    // Both documents go through DeepClone here, before they are stored.
    _before = before.DeepClone(); _after = after.DeepClone();
    _beforeCode = beforeCode; _afterCode = afterCode;
  }

  /// <summary>
  /// Each undo or redo calls DeepClone again instead of passing the stored field.
  /// </summary>
  public void Undo() => _designer.ApplyEdit(_before.DeepClone(), _beforeCode);
  public void Redo() => _designer.ApplyEdit(_after.DeepClone(), _afterCode);
}
