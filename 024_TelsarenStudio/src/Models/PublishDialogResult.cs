using Telsaren.Studio.Services;

namespace Telsaren.Studio.Models;

/// <summary>
/// The publish dialog's answer: whether it was confirmed, the Windows and Linux package formats,
/// and for a web project its publishing settings (the desktop formats then carry no meaning).
/// </summary>
public sealed record PublishDialogResult(
    bool Confirmed,
    WindowsPublishFormat WindowsPublishFormat,
    LinuxPublishFormat LinuxPublishFormat,
    WebPublishSettings? WebPublishing);
