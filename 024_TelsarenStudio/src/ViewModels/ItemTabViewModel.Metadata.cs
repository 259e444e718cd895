using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel
{
    /// <summary>
    /// The tab starts with no member selected.
    /// </summary>
    [ObservableProperty]
    public partial bool NoMemberSelected { get; set; } = true;

    // Method-specific properties
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature), nameof(EventHandlerTitle))]
    public partial string MethodName { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature), nameof(EventHandlerTitle))]
    public partial string MethodParametersText { get; set; }

    /// <summary>
    /// HasMethodParametersValidationError is refreshed from this message, so set the message rather
    /// than the flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMethodParametersValidationError))]
    public partial string MethodParametersValidationMessage { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature))]
    public partial string MethodExtendsType { get; set; }

    /// <summary>
    /// Unlike MethodExtendsType, this raises no notification for MethodSignature.
    /// </summary>
    [ObservableProperty]
    public partial string MethodExtendsName { get; set; }

    /// <summary>
    /// Any property computed from the extension-method choice must be listed here as well, or its
    /// binding will not refresh when this flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature), nameof(IsAsyncVisible), nameof(IsExtensionMethodAsyncVisible), nameof(IsExtensionMethodToggleVisible), nameof(IsMethodOverrideToggleVisible), nameof(IsMethodAbstractToggleVisible), nameof(IsMethodAbstractEnabled), nameof(IsMethodAbstractDisabledReason))]
    public partial bool IsExtensionMethodSelected { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature))]
    public partial string MethodTypeParametersText { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature), nameof(EventHandlerTitle))]
    public partial string MethodReturnType { get; set; }

    [ObservableProperty]
    public partial string MethodScope { get; set; }

    [ObservableProperty]
    public partial bool IsMethodShared { get; set; }

    [ObservableProperty]
    public partial bool IsMethodSharedToggleVisible { get; set; }

    /// <summary>
    /// Changing the abstract flag refreshes the signature and whether the toggle is enabled, but
    /// does not re-raise the disabled reason.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature), nameof(IsMethodAbstractEnabled))]
    public partial bool IsMethodAbstract { get; set; }

    /// <summary>
    /// This raises change notifications for the abstract toggle's enabled state and disabled
    /// reason, but not for MethodSignature.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractEnabled), nameof(IsMethodAbstractDisabledReason))]
    public partial bool EnclosingTypeIsAbstract { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature))]
    public partial bool IsMethodOverride { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature), nameof(EventHandlerTitle))]
    public partial bool IsMethodAsync { get; set; }

    /// <summary>
    /// Expanding or collapsing the panel changes how the signature and event handler title are
    /// presented, and switches which name or signature views are shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature), nameof(EventHandlerTitle), nameof(IsExpandedMethodNameVisible), nameof(IsCollapsedMethodSignatureVisible), nameof(IsMethodMetadataSplitterVisible))]
    public partial bool IsMethodPanelExpanded { get; set; }

    [ObservableProperty]
    public partial bool IsMethodAdvancedPanelExpanded { get; set; }

    [ObservableProperty]
    public partial bool IsMethodBodyVisible { get; set; }
}
