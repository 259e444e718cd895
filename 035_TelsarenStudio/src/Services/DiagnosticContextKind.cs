/*
 * Context attached to a diagnostic: none or a declaration.
 */
namespace Telsaren.Studio.Services;

public enum DiagnosticContextKind
{
    None = 0,
    Declaration = 1,
}
