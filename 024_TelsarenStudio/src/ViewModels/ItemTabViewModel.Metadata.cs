/*
 * Holds the editable metadata of the method-like member selected in an item tab, and works out
 * from it which editor controls show or are enabled and the declaration line they read as. Each
 * field is a source-generated observable property. Its NotifyPropertyChangedFor list re-raises the
 * derived read-only values that read it, so a getter that starts reading another field needs that
 * field's list updated too. The derived values also read member-kind flags such as
 * IsMethodSelected, IsEventHandler and IsConstructorOrDestructor, which none of these lists raise.
 * MethodSignature assembles the source-style text, and EventHandlerTitle reuses it.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel
{
    /// <summary>
    /// Starts true so the editor treats the tab as empty until a member is chosen.
    /// </summary>
    [ObservableProperty]
    public partial bool NoMemberSelected { get; set; } = true;

    // Method-specific properties
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature), nameof(EventHandlerTitle))]
    public partial string MethodName { get; set; }

    /// <summary>
    /// Raw parameter text that MethodSignature puts between the parentheses as typed; null is
    /// treated as empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature), nameof(EventHandlerTitle))]
    public partial string MethodParametersText { get; set; }

    /// <summary>
    /// A null or empty message means the parameters are valid, as read by
    /// HasMethodParametersValidationError.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMethodParametersValidationError))]
    public partial string MethodParametersValidationMessage { get; set; }

    /// <summary>
    /// The Extends clause appears in the signature only while this is non-blank and the extension
    /// toggle is on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature))]
    public partial string MethodExtendsType { get; set; }

    /// <summary>
    /// Used as the parameter name inside the Extends clause.
    /// </summary>
    [ObservableProperty]
    public partial string MethodExtendsName { get; set; }

    /// <summary>
    /// Turning this on moves the Async box into the advanced section and hides the override and
    /// abstract toggles.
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
    /// Also raises IsMethodAbstractEnabled, because a method that is already abstract keeps its
    /// toggle enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature), nameof(IsMethodAbstractEnabled))]
    public partial bool IsMethodAbstract { get; set; }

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
    /// Swaps the expanded name field for the collapsed one-line signature, and shows the splitter
    /// only while expanded.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature), nameof(EventHandlerTitle), nameof(IsExpandedMethodNameVisible), nameof(IsCollapsedMethodSignatureVisible), nameof(IsMethodMetadataSplitterVisible))]
    public partial bool IsMethodPanelExpanded { get; set; }

    [ObservableProperty]
    public partial bool IsMethodAdvancedPanelExpanded { get; set; }

    [ObservableProperty]
    public partial bool IsMethodBodyVisible { get; set; }

    // Values derived from the member kind and the fields above; each is raised by the
    // NotifyPropertyChangedFor lists of the properties it reads.

    public bool HasMethodParametersValidationError => !string.IsNullOrEmpty(MethodParametersValidationMessage);

    public bool IsMemberDeprecationMessageEnabled => MemberIsDeprecated;

    /// <summary>Members with a signature of their own: not events, constructors, destructors or computed properties.</summary>
    private bool IsPlainMethod =>
        IsMethodSelected && !IsEventDefinition && !IsConstructorOrDestructor
        && !IsComputedPropertySelected && !IsComputedAccessorSelected;

    /// <summary>
    /// Unlike IsPlainMethod, this does not require IsMethodSelected and does not exclude event
    /// handlers.
    /// </summary>
    private bool CanMethodBeAsync =>
        !IsEventDefinition && !IsInterfaceMember && !IsConstructorOrDestructor
        && !IsComputedPropertySelected && !IsComputedAccessorSelected;

    public bool IsScopeVisible => !IsEventDefinition && !IsInterfaceMember && !IsComputedAccessorSelected;

    /// <summary>An extension method shows its Async box in the advanced section instead.</summary>
    public bool IsAsyncVisible => CanMethodBeAsync && !IsExtensionMethodSelected;

    public bool IsExtensionMethodAsyncVisible => CanMethodBeAsync && IsExtensionMethodSelected;

    public bool IsEventHandlerAsyncToggleVisible => IsEventHandler;

    /// <summary>
    /// Destructors and properties take no parameter list, which matches MethodSignature leaving out
    /// their parentheses.
    /// </summary>
    public bool IsParametersVisible => !IsDestructor && !IsComputedPropertySelected && !IsComputedAccessorSelected;

    public bool IsMethodTypeParametersVisible => IsPlainMethod;

    public string TypeFieldLabel => IsComputedPropertySelected ? "Type:" : "Returns:";

    /// <summary>
    /// A property reads "Type", an event definition "None", and anything else "Return type".
    /// </summary>
    public string TypeFieldWatermark => IsComputedPropertySelected ? "Type" : IsEventDefinition ? "None" : "Return type";

    public bool IsExtensionMethodToggleVisible => IsPlainMethod && !IsInterfaceMember;

    /// <summary>An extension method can't be an override.</summary>
    public bool IsMethodOverrideToggleVisible => IsPlainMethod && !IsInterfaceMember && !IsExtensionMethodSelected;

    public bool IsMethodAbstractToggleVisible => IsPlainMethod && !IsInterfaceMember && !IsEventHandler && !IsExtensionMethodSelected;

    /// <summary>
    /// Abstract can be ticked only inside an abstract type; a method that is already abstract can
    /// always be unticked.
    /// </summary>
    public bool IsMethodAbstractEnabled => IsMethodAbstractToggleVisible && (EnclosingTypeIsAbstract || IsMethodAbstract);

    public string? IsMethodAbstractDisabledReason =>
        EnclosingTypeIsAbstract ? null : "Only a method of an abstract class can be abstract.";

    public bool IsMethodAdvancedSectionVisible =>
        IsMethodSelected && !IsEventDefinition && !IsEventHandler && !IsInterfaceMember && !IsComputedAccessorSelected;

    /// <summary>Event handlers and computed accessors show a header of their own instead.</summary>
    public bool IsMethodMetadataPanelVisible => !IsEventHandler && !IsComputedAccessorSelected;

    public bool IsMethodMetadataSplitterVisible => IsMethodMetadataPanelVisible && IsMethodPanelExpanded;

    public bool IsExpandedMethodNameVisible => IsMethodPanelExpanded && !IsConstructorOrDestructor;

    public bool IsCollapsedMethodSignatureVisible => !IsMethodPanelExpanded;

    /// <summary>The declaration line the metadata fields describe, as it reads in source.</summary>
    public string MethodSignature
    {
        get
        {
            // Modifiers come first, always in the order Async, Override, Abstract. For example,
            // Async with name "Load", parameters "id As Integer" and return type "Task" gives
            // "Async Function Load(id As Integer) As Task".
            var text = new System.Text.StringBuilder();
            if (IsMethodAsync) text.Append("Async ");
            if (IsMethodOverride) text.Append("Override ");
            if (IsMethodAbstract) text.Append("Abstract ");
            // A constructor or destructor never gets an As clause, even if a return type was
            // typed. A blank return type makes a plain method a Sub instead of a Function.
            bool hasReturn = !string.IsNullOrWhiteSpace(MethodReturnType) && !IsConstructorOrDestructor;
            text.Append(IsDestructor ? "Destructor" : IsConstructorOrDestructor ? "Constructor"
                : IsComputedPropertySelected ? "Property " + MethodName
                : (hasReturn ? "Function " : "Sub ") + MethodName);
            // Type parameters follow the name, for example "Load(Of T)".
            if (!string.IsNullOrWhiteSpace(MethodTypeParametersText))
                text.Append("(Of ").Append(MethodTypeParametersText).Append(')');
            // Destructors and properties get no parentheses at all, while a constructor with no
            // parameters still gets "()".
            if (!IsDestructor && !IsComputedPropertySelected)
            {
                var parameters = MethodParametersText ?? "";
                // The Extends clause goes before any typed parameters. For example, name "s", type
                // "String" and parameters "n As Integer" give "Extends s As String, n As Integer".
                if (IsExtensionMethodSelected && !string.IsNullOrWhiteSpace(MethodExtendsType))
                    parameters = $"Extends {MethodExtendsName} As {MethodExtendsType}" + (string.IsNullOrWhiteSpace(parameters) ? "" : ", " + parameters);
                text.Append('(').Append(parameters).Append(')');
            }
            if (hasReturn) text.Append(" As ").Append(MethodReturnType);
            return text.ToString();
        }
    }

    /// <summary>
    /// Empty for anything but an event handler, so the handler header shows no stale text after the
    /// selection changes.
    /// </summary>
    public string EventHandlerTitle => IsEventHandler ? MethodSignature : "";

    public string EventHandlerSubtitle =>
        IsEventHandler ? "Event handler: its name and parameters come from the event it handles." : "";
}
