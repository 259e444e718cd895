using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Design-time half of Web Installation metadata: opting into the contribution
/// requires a concrete, installable application surface.
/// </summary>
public static class WebInstallationValidator
{
    /// <summary>Diagnostic-kind label for compiler-shaped install-shape errors.</summary>
    public const string DiagnosticKind = "Web Installation";

    public static IReadOnlyList<CompilationError> Validate(TelsarenProject project)
    {
        var errors = new List<CompilationError>();
        if (project.Type != ProjectType.Web)
        {
            return errors;
        }

        // Nothing is checked unless installation is turned on, so projects that do not opt in get
        // no errors.
        if (project.Metadata?.WebInstallation is not { AllowInstallation: true } installation)
        {
            return errors;
        }

        // Installing a service-only application would produce a manifest whose
        // start point serves no page — reject at design time, stating how to
        // proceed.
        if (string.IsNullOrWhiteSpace(project.BuildSettings.DefaultWebPage))
        {
            errors.Add(new CompilationError(
                DiagnosticKind,
                "Allowing installation requires a default WebPage. A Web project without one runs as a service-only application with no installable browser app (Project Settings → Web).",
                "App", 1, 1));
        }

        if (project.AppIcons.IsEmpty)
        {
            errors.Add(new CompilationError(
                DiagnosticKind,
                "Allowing installation requires application artwork. Add an app icon in Project Settings → General → App Icon.",
                "App", 1, 1));
        }

        return errors;
    }
}
