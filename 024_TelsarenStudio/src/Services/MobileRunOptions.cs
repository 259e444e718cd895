namespace Telsaren.Studio.Services;

/// <summary>How a mobile project runs on this machine: in the interactive viewer unless asked otherwise.</summary>
internal sealed record MobileRunOptions(bool UseInteractiveViewer = true);
