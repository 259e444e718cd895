/*
 * Supplies AvaloniaEdit's overload tooltip with one completion item's parameter hint at a time.
 * Changing SelectedIndex or IncludeDescriptions raises PropertyChanged for the header and content
 * so the tooltip reads them again, and both return the same text. The index is not clamped when
 * set; an out-of-range index shows an empty string instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using AvaloniaEdit.CodeCompletion;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>
/// Overload provider for the static signature insight tooltip.
/// Cycles through available completion items to show all overloads of a method.
/// </summary>
internal class SignatureOverloadProvider : IOverloadProvider
{
    private readonly IReadOnlyList<CompletionItem> _items;
    /// <summary>
    /// Not readonly because the IncludeDescriptions setter can change it after construction.
    /// </summary>
    private bool _includeDescriptions;
    private int _selectedIndex;

    public SignatureOverloadProvider(
        IReadOnlyList<CompletionItem> items,
        bool includeDescriptions)
    {
        _items = items;
        _includeDescriptions = includeDescriptions;
    }

    /// <summary>Toggle whether documentation descriptions appear in the signature hint.</summary>
    public bool IncludeDescriptions
    {
        get => _includeDescriptions;
        set
        {
            // Setting the same value returns early, so no change notification is raised.
            if (_includeDescriptions == value) return;
            _includeDescriptions = value;
            NotifyContentChanged();
        }
    }

    #region IOverloadProvider

    public int Count => _items.Count;

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Any value is accepted. On a change, CurrentIndexChanged fires first, then
            // notifications for SelectedIndex, the header and content, and last the index text.
            if (_selectedIndex != value)
            {
                _selectedIndex = value;
                CurrentIndexChanged?.Invoke(this, EventArgs.Empty);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedIndex)));
                NotifyContentChanged();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentIndexText)));
            }
        }
    }

    private void NotifyContentChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentHeader)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentContent)));
    }

    public object CurrentHeader
    {
        get
        {
            // A negative or past-end index yields an empty string rather than throwing, e.g. index
            // 3 with 3 items.
            if (_selectedIndex < 0 || _selectedIndex >= _items.Count)
                return "";

            return _items[_selectedIndex].GetParameterHintText(_includeDescriptions);
        }
    }

    /// <summary>
    /// The content repeats the header, so the tooltip body shows the same hint text.
    /// </summary>
    public object CurrentContent => CurrentHeader;

    public string CurrentIndexText
    {
        get
        {
            if (_items.Count <= 1) return null; // Don't show count for single item
            // The position shown is one-based, e.g. index 0 of 3 items reads "1 of 3".
            return $"{_selectedIndex + 1} of {_items.Count}";
        }
    }

    #endregion

    public event EventHandler CurrentIndexChanged;
    public event PropertyChangedEventHandler PropertyChanged;
}
