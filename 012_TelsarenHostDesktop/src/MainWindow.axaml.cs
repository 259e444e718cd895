/*
 * Declares an internal contract whose one method takes a file path and returns a bool.
 */
namespace Telsaren.Host.Desktop;

internal interface IRecentDocumentPlatformBridge
{
    bool TryRegisterDocument(string filePath);
}
