using Telsaren.Studio.Models;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using System.Linq;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.Studio.ViewModels;

/// <summary>ViewModel for an individual source file tab (var, function, class, extension, etc.).</summary>
public partial class ItemTabViewModel : ObservableObject
{
    /// <summary>
    /// Project module layout version observed by compiler diagnostics.
    /// The explicit value also permits non-mutating remaps to request one diagnostic refresh.
    /// </summary>
    [ObservableProperty]
    private int _projectLibraryVersion;

    /// <summary>Selected definition node in the FromClause dropdown.</summary>
    [ObservableProperty]
    private MemberNodeViewModel? _selectedMemberNode;

    // ── Tab-based editor properties ──

    /// <summary>
    /// The accessor body text displayed in the member editor tab. For properties
    /// and computed properties this is a single selected getter or setter body so
    /// that each accessor has its own tab and diagnostic panel.
    /// </summary>
    [ObservableProperty]
    private string _editorText = "";

    /// <summary>
    /// Requests explicit user focus for the editor region summarised by the toolbar
    /// command. The owning editor control consumes and clears this after focusing,
    /// preserving normal single-click text navigation without movement.
    /// </summary>
    [ObservableProperty]
    private ItemTabFocusTarget _pendingFocusTarget;

    /// <summary>
    /// Each listed dependent property is re-notified whenever this flag changes, since their values
    /// are derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMethodTypeParametersVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodOverrideToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractEnabled))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractDisabledReason))]
    [NotifyPropertyChangedFor(nameof(IsMethodAdvancedSectionVisible))]
    private bool _isMethodSelected;

    [ObservableProperty]
    private bool _isPropertySelected;

    [ObservableProperty]
    private bool _isConstantSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature))]
    [NotifyPropertyChangedFor(nameof(IsAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsParametersVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodTypeParametersVisible))]
    [NotifyPropertyChangedFor(nameof(TypeFieldLabel))]
    [NotifyPropertyChangedFor(nameof(TypeFieldWatermark))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodOverrideToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractEnabled))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractDisabledReason))]
    private bool _isComputedPropertySelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature))]
    [NotifyPropertyChangedFor(nameof(IsScopeVisible))]
    [NotifyPropertyChangedFor(nameof(IsAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsParametersVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodTypeParametersVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodMetadataPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodMetadataSplitterVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodOverrideToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractEnabled))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractDisabledReason))]
    [NotifyPropertyChangedFor(nameof(IsMethodAdvancedSectionVisible))]
    private bool _isComputedAccessorSelected;

    [ObservableProperty]
    private string _computedAccessorTitle = "";
}
