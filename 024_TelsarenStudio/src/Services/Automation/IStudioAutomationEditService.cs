/*
 * Declares the source changes automation can request: replacing a document's text, creating a
 * source in a project, moving a source into a module, and renaming a source.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// Owns live-editor-aware source mutations requested through automation.
/// </summary>
internal interface IStudioAutomationEditService
{
    void ApplyDocumentText(SourceFile document, string newText,
        AutomationInvocationContext? invocation = null);

    void CreateSource(SourceFile document, TelsarenProject project,
        AutomationInvocationContext? invocation = null);

    void MoveSourceIntoModule(SourceFile document, SourceFile parentModule,
        AutomationInvocationContext? invocation = null);

    void RenameSource(SourceFile document, string newName,
        AutomationInvocationContext? invocation = null);

    /// <summary>
    /// Every changing method above takes an optional invocation context, but this method requires
    /// one.
    /// </summary>
    void CompleteInvocation(AutomationInvocationContext invocation);
}
