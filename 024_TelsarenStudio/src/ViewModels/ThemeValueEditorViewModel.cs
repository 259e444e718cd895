/*
 * Manages one editable theme value as a draft string with a validation error, plus callbacks for
 * committing and for reporting draft changes. Commit validates, clears the draft, then calls the
 * commit callback, and restores the draft if that callback returns false. Reset clears the draft
 * and passes null to the callback.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.AppThemes;

namespace Telsaren.Studio.ViewModels;

public sealed partial class ThemeValueEditorViewModel : ObservableObject
{
  private readonly Func<string?, bool> _commit;
  private readonly Action _draftChanged;
  [ObservableProperty] private string _value;
  [ObservableProperty] private string _error = "";
  public bool HasDraft { get; private set; }
  public bool CanReset => IsAuthored || HasDraft;

  internal void Edit(string value)
  {
    Value = value;
    HasDraft = true;
    // Revalidation runs only while an error is already shown, so typing clears a failed state
    // without flagging errors early.
    if (Error.Length > 0) ValidateDraft();
    OnPropertyChanged(nameof(CanReset));
    _draftChanged();
  }

  internal void RestoreDraft(string value)
  {
    Value = value;
    HasDraft = true;
    ValidateDraft();
    OnPropertyChanged(nameof(CanReset));
  }

  internal void AcceptDraft()
  {
    HasDraft = false;
    Error = "";
    OnPropertyChanged(nameof(CanReset));
  }

  internal void SetEffectiveValue(string? value)
  {
    // Only a value that is neither authored nor being drafted follows the effective value, and a
    // current "SystemAccent" is kept.
    if (!IsAuthored && !HasDraft && Value != "SystemAccent") Value = value!;
  }

  public ThemeValueDescriptor Descriptor { get; }
  public string Label => Descriptor.DisplayName;
  public string Hint => ThemeCatalog.ValueHint(Descriptor);
  public string Origin { get; }
  public bool IsAuthored { get; }
  public bool IsChoice => Descriptor.Kind == ThemeValueKind.Choice;
  public IReadOnlyList<string> Choices => Descriptor.Choices ?? Array.Empty<string>();

  internal ThemeValueEditorViewModel(ThemeValueDescriptor descriptor, string? authored, string? inherited, Func<string?, bool> commit, Action draftChanged)
  {
    Descriptor = descriptor;
    _commit = commit;
    _draftChanged = draftChanged;
    IsAuthored = authored is not null;
    // When authored is null, inherited is assumed non-null.
    _value = authored ?? inherited!;
    Origin = IsAuthored ? "Theme override" : "Inherited from base / foundations";
  }

  internal bool ValidateDraft()
  {
    if (!ThemeCatalog.IsValidValue(Descriptor, Value))
    {
      Error = Hint;
      return false;
    }
    Error = "";
    return true;
  }

  public bool Commit()
  {
    if (!ValidateDraft()) return false;
    AcceptDraft();
    var success = _commit(Value);
    // On failure the same Value is restored as a draft and revalidated, so the editor stays dirty.
    if (!success) RestoreDraft(Value);
    _draftChanged();
    return success;
  }

  public void Reset()
  {
    AcceptDraft();
    // The callback's result is ignored here.
    _commit(null);
    _draftChanged();
  }
}
