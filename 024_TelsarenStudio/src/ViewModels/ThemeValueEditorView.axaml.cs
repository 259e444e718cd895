/*
 * Holds the editable state of one theme value, starting from the authored override or else the
 * inherited value, together with a draft flag and a validation message. Edits and restores mark a
 * draft. Commit validates the value, passes it to the supplied commit callback and keeps the draft
 * if the callback reports no change. Reset clears the draft and passes null to that callback.
 */
using System;
using System.Collections.Generic;
using Telsaren.AppThemes;

namespace Telsaren.Studio.ViewModels;

public sealed partial class ThemeValueEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly Func<string, bool> _commit;
    private readonly Action _draftChanged;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _value;
    public bool HasDraft { get; private set; }
    public bool CanReset => IsAuthored || HasDraft;

    internal void Edit(string value)
    {
        Value = value;
        HasDraft = true;
        // While typing, the value is revalidated only once an error is already shown, so a fresh
        // edit is not flagged before a commit attempt.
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

    internal void SetEffectiveValue(string value)
    {
        // Effective-value updates reach only inherited values with no pending draft, and they
        // never replace the literal SystemAccent.
        if (!IsAuthored && !HasDraft && Value != "SystemAccent")
            Value = value;
    }

    public ThemeValueDescriptor Descriptor { get; }
    public string Label => Descriptor.DisplayName;
    public string Hint => ThemeCatalog.ValueHint(Descriptor);
    public string Origin { get; }
    public bool IsAuthored { get; }
    public bool IsChoice => Descriptor.Kind == ThemeValueKind.Choice;
    public IReadOnlyList<string> Choices => Descriptor.Choices ?? Array.Empty<string>();
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _error = "";

    internal ThemeValueEditorViewModel(ThemeValueDescriptor descriptor, string? authored, string inherited, Func<string, bool> commit, Action draftChanged)
    {
        Descriptor = descriptor;
        _commit = commit;
        _draftChanged = draftChanged;
        IsAuthored = authored is not null;
        _value = authored ?? inherited;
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
        bool changed = _commit(Value);
        // When the callback reports no change, the value is put back as a draft and revalidated,
        // so the draft flag and CanReset stay set.
        if (!changed) RestoreDraft(Value);
        _draftChanged();
        return changed;
    }

    public void Reset()
    {
        AcceptDraft();
        _commit(null!);
        _draftChanged();
    }
}
