using Avalonia.Controls;

namespace Telsaren.Studio.Services;

// Application chrome flips direction for Arabic/RTL launches, while a
// materialized authored document has exactly one design-time direction.
// Keeping documents LTR prevents remounting their template from moving their
// live subtree between opposite geometries during Settings theme changes.
internal sealed class MobileDesignerThemeScope : ThemeVariantScope
{
    /// <summary>
    /// Opting out keeps documents in one fixed direction whatever the application's flow direction.
    /// </summary>
    protected override bool BypassFlowDirectionPolicies => true;
}
