using System.Collections.ObjectModel;
using System.ComponentModel;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// One TreeViewNode: its text, tag, expansion and children, shown by the TreeView's item template
/// and kept with the Telsaren instance that stands for it.
/// </summary>
internal sealed class TreeViewNodeState : INotifyPropertyChanged
{
    private string _text = "";
    private bool _isExpanded;

    internal TreeViewNodeState(TelsarenInstance instance) => Instance = instance;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal TelsarenInstance Instance { get; }

    public string Text
    {
        get => _text;
        set { _text = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text))); }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set { _isExpanded = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded))); }
    }

    public ObservableCollection<TreeViewNodeState> Children { get; } = new();

    internal TreeViewNodeState? Parent { get; set; }

    /// <summary>The tree whose roots hold this node or one of its ancestors, or null while detached.</summary>
    internal TreeViewState? Tree { get; set; }

    internal Value Tag { get; set; } = Value.NothingValue;
}
