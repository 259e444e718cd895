/*
 * Declares the UI hooks automation calls: opening a document with an optional range to reveal,
 * appending to or clearing output for an extension invocation, reading an input line, and showing
 * a notification with a severity.
 */
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// Presentation hooks for automation.
/// </summary>
internal interface IStudioAutomationPresentationService
{
    void OpenDocument(SourceFile document, AutomationTextRange? revealRange);
    void AppendOutput(string extensionId, string invocationId, string text);
    void ClearOutput(string extensionId, string invocationId);
    Task<string> ReadInputLineAsync(string extensionId, string invocationId,
        CancellationToken cancellationToken);
    void ShowNotification(string extensionId, string message,
        AutomationNotificationSeverity severity);
}
