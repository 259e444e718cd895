/*
 * Wraps a component model for the designer's list, forwarding its identity and interval settings
 * read-only while keeping a selection flag of its own.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.ViewModels;

/// <summary>A non-visual component (timer, audio player) of a Web page, as the designer lists it.</summary>
public sealed partial class WebComponentItemViewModel : ObservableObject
{
    public WebComponentItemViewModel(WebComponentModel model)
    {
        // A null model throws here, so every forwarding property can read Model unchecked.
        Model = model ?? throw new ArgumentNullException(nameof(model));
    }

    public WebComponentModel Model { get; }

    /// <summary>
    /// These read the model on each access and raise no change notification themselves.
    /// </summary>
    public Guid Id => Model.Id;
    public string Name => Model.Name;
    public string Type => Model.Type;
    public long IntervalMilliseconds => Model.IntervalMilliseconds;
    public bool StartsAutomatically => Model.StartsAutomatically;

    /// <summary>
    /// Selection lives only on this view model and is never written to the model.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
