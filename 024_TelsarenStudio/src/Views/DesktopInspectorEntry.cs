using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>A descriptor resolved against the selected control.</summary>
internal sealed record DesktopInspectorEntry(
    InspectorDescriptor Descriptor,
    string Role,
    IDesktopInspectorEditorBinding Binding,
    Func<object?>? ReadValue = null);
