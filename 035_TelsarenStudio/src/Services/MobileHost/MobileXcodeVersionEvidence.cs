namespace Telsaren.Studio.Services.MobileHost;

/// <summary>What `xcodebuild -version` printed: the Xcode version (such as 16.4) and its build (such as 16F6).</summary>
internal sealed record MobileXcodeVersionEvidence(string Version, string Build);
