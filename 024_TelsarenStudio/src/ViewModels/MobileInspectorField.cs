using System;
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// One editable property shown in the mobile layout Properties inspector,
/// grouped by section: free text, a choice from a fixed list, or a boolean
/// flag. <see cref="Apply"/> applies an edited value to the layout document.
/// </summary>
internal sealed record MobileInspectorField(
    string Key,
    string Label,
    string Section,
    string Value,
    Action<MobileLayoutDocument, string> Apply,
    string[]? Choices = null,
    bool IsEnabled = true,
    bool Multiline = false,
    bool IsMixed = false,
    MobileInitialPropertyKind Kind = MobileInitialPropertyKind.Unknown,
    Action<string?>? Preview = null);
