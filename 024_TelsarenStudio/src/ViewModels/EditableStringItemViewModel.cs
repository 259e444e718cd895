/*
 * Holds one editable string with change notification; the second constructor seeds it without
 * raising one.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

public partial class EditableStringItemViewModel : ObservableObject
{
    public EditableStringItemViewModel() { }
    public EditableStringItemViewModel(string value) { _value = value; }

    [ObservableProperty]
    private string _value = "";
}
