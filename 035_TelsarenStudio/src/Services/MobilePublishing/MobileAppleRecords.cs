namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>An existing TestFlight beta group; AllBuilds means Apple gives the group every build itself.</summary>
internal sealed record MobileAppleBetaGroup(string Id, string Name, bool IsInternal, bool AllBuilds)
{
    public override string ToString() => Name;
}

/// <summary>A build App Store Connect holds for the app, with its processing state.</summary>
internal sealed record MobileAppleBuild(string Id, string MarketingVersion, string Number, string ProcessingState, bool Expired);

/// <summary>One part of an upload: the address and byte range to send, with the headers Apple asks for.</summary>
internal sealed record MobileAppleUploadPart(
    string Method, string Url, long Offset, long Length, IReadOnlyDictionary<string, string> Headers);

/// <summary>A file reserved under a build upload, its state and the parts it is sent in.</summary>
internal sealed record MobileAppleUploadFile(
    string Id, string Name, long Size, string State, IReadOnlyList<MobileAppleUploadPart> Parts)
{
    /// <summary>Prints a fixed text so logging a file never exposes its upload addresses.</summary>
    public override string ToString() => "App Store upload file (upload capabilities redacted)";
}
