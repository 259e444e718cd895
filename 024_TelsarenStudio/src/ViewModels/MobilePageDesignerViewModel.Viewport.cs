using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.ViewModels;

// Members the designer view (MobilePageDesignerView.8.cs) calls that no piece of the first commit
// declares: the toolbar's choice lists, the viewport signal and the end of a sizing preview.
public sealed partial class MobilePageDesignerViewModel
{
    // Fit (no fixed percent) is the one choice the code names; SetZoom accepts 25–200 percent,
    // but no piece lists the fixed steps.
    public static IReadOnlyList<(string Label, double? Percent)> ZoomChoices { get; } = [("Fit", null)];

    // "Default" (the empty token) is the one choice the code names; the captured native
    // text-size tokens are not listed anywhere.
    public static IReadOnlyList<(string Label, string Token)> TextScaleChoices { get; } = [("Default", "")];

    public event Action? ViewportChanged;

    // The keyboard modes the preview options offer: the view's two labels, and the
    // "No keyboard" that KeyboardPreviewLabel falls back to.
    public static IReadOnlyList<(string Label, MobileKeyboardClassification Classification)> KeyboardChoices { get; } =
    [
        ("No keyboard", MobileKeyboardClassification.NotPresented),
        ("Docked keyboard", MobileKeyboardClassification.Docked),
        ("Floating keyboard", MobileKeyboardClassification.Floating),
    ];

    // Drops the sizing preview's copy; the live document was never touched.
    internal void EndSizingPreview() => _previewDocument = null;

    internal void UpdateSizingPreviewCanvasHeight(Guid canvasId, double height)
    {
        if (_previewDocument is null || !double.IsFinite(height)
            || !_previewDocument.Controls.TryGetValue(canvasId, out var control)) return;
        control.InitialProperties["PreferredHeight"] = Math.Clamp(Math.Round(height), 44, 1024)
            .ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    internal void UpdateSizingPreviewImageMaximumHeight(Guid id, double height)
    {
        if (_previewDocument is null || !double.IsFinite(height)
            || !_previewDocument.Controls.TryGetValue(id, out var control)) return;
        control.Sizing = control.Sizing with { ImageMaximumHeight = Math.Clamp(Math.Round(height), 44, 1024) };
    }

    // A layout diagnostic as the notice list shows it: its own message (no other wording is in
    // the first commit).
    private static string FriendlyNotice(MobileLayoutValidationError notice) => notice.Message;
}
