using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// ViewModel for an item definition tab that hosts an embedded code editor.
/// </summary>
public partial class ItemTabViewModel : ObservableObject
{
    /// <summary>Returns true if the item is an event definition (hides scope, async, extension toggles).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScopeVisible))]
    [NotifyPropertyChangedFor(nameof(IsAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodTypeParametersVisible))]
    [NotifyPropertyChangedFor(nameof(TypeFieldWatermark))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodOverrideToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractEnabled))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractDisabledReason))]
    [NotifyPropertyChangedFor(nameof(IsMethodAdvancedSectionVisible))]
    private bool _isEventDefinition;

    /// <summary>Returns true if the item is an event handler (existing behavior with signature and title split).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature))]
    [NotifyPropertyChangedFor(nameof(EventHandlerTitle))]
    [NotifyPropertyChangedFor(nameof(EventHandlerSubtitle))]
    [NotifyPropertyChangedFor(nameof(IsMethodMetadataPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodMetadataSplitterVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractEnabled))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractDisabledReason))]
    [NotifyPropertyChangedFor(nameof(IsMethodAdvancedSectionVisible))]
    [NotifyPropertyChangedFor(nameof(IsEventHandlerAsyncToggleVisible))]
    private bool _isEventHandler;

    /// <summary>
    /// When displayed within an embedded interface body (not standalone interface type definition).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScopeVisible))]
    [NotifyPropertyChangedFor(nameof(IsAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodOverrideToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractEnabled))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractDisabledReason))]
    [NotifyPropertyChangedFor(nameof(IsMethodAdvancedSectionVisible))]
    private bool _isInterfaceMember;

    /// <summary>Returns true if the item is a constructor or destructor.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature))]
    [NotifyPropertyChangedFor(nameof(EventHandlerTitle))]
    [NotifyPropertyChangedFor(nameof(EventHandlerSubtitle))]
    [NotifyPropertyChangedFor(nameof(IsAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodTypeParametersVisible))]
    [NotifyPropertyChangedFor(nameof(IsExpandedMethodNameVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodOverrideToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractEnabled))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractDisabledReason))]
    private bool _isConstructorOrDestructor;

    /// <summary>Returns true if the item is specifically a destructor (hides parameters field).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature))]
    [NotifyPropertyChangedFor(nameof(EventHandlerTitle))]
    [NotifyPropertyChangedFor(nameof(EventHandlerSubtitle))]
    [NotifyPropertyChangedFor(nameof(IsParametersVisible))]
    private bool _isDestructor;

    /// <summary>Editor line to scroll to, if any.</summary>
    [ObservableProperty] private int? _pendingScrollLine;

    /// <summary>Character range to highlight in the editor, if any.</summary>
    [ObservableProperty] private (int Offset, int Length)? _pendingHighlight;

    /// <summary>
    /// Raw parameter list as the user typed it. Destructor tabs hide this field, since
    /// IsParametersVisible depends on IsDestructor.
    /// </summary>
    [ObservableProperty] private string _parametersText;

    /// <summary>
    /// Return type as typed in the editor. Each of these plain fields raises only its own change
    /// notice, so a derived view such as MethodSignature may not refresh when it changes.
    /// </summary>
    [ObservableProperty] private string _returnTypeText;

    /// <summary>
    /// Name of the property being defined. It is edited apart from the embedded code editor.
    /// </summary>
    [ObservableProperty] private string _propertyName;

    /// <summary>
    /// Type name as entered. Check the validation message before using this value.
    /// </summary>
    [ObservableProperty] private string _propertyTypeName;

    /// <summary>
    /// Message shown when the type name is not accepted. The view uses it to show the error beside
    /// the type field.
    /// </summary>
    [ObservableProperty] private string _propertyTypeValidationMessage;

    /// <summary>
    /// Default value as source text. It is kept as typed, not as a parsed value.
    /// </summary>
    [ObservableProperty] private string _propertyDefaultValue;

    /// <summary>
    /// Scope chosen for the property, stored as text rather than as an enum.
    /// </summary>
    [ObservableProperty] private string _propertyScope;

    /// <summary>
    /// Shared flag for the property definition. It is edited separately from the scope choice.
    /// </summary>
    [ObservableProperty] private bool _propertyIsShared;

    /// <summary>
    /// Read-only flag. It only has effect through the UI where the toggle below is visible.
    /// </summary>
    [ObservableProperty] private bool _propertyIsReadonly;

    /// <summary>
    /// Controls whether the read-only toggle shows. It is set from outside, because no other
    /// property notifies it.
    /// </summary>
    [ObservableProperty] private bool _isPropertyReadonlyToggleVisible;
}
