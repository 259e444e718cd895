/*
 * Wraps a web layout timer model, passing its id, name, interval and auto-start flag through
 * read-only, and adds a selection flag that raises change notifications.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.ViewModels;

public sealed class WebTimerItemViewModel : ObservableObject {
    private bool _isSelected;
    public WebTimerItemViewModel(WebTimerModel model) => Model = model;
    public WebTimerModel Model { get; }
    public Guid Id => Model.Id;
    public string Name => Model.Name;
    public long IntervalMilliseconds => Model.IntervalMilliseconds;
    public bool StartsAutomatically => Model.StartsAutomatically;
    public bool IsSelected { get=>_isSelected; set=>SetProperty(ref _isSelected,value); }
    /// <summary>
    /// A timer named Tick shows as "Timer Tick".
    /// </summary>
    public override string ToString() => "Timer " + (Name);
}
