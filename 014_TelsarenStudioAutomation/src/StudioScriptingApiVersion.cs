namespace Telsaren.Studio.Automation;

/// <summary>
/// Current version of the user-visible Studio Script host capabilities.
/// </summary>
/// <remarks>
/// DOC-STUDIO-SCRIPT-API-11
/// </remarks>
public static class StudioScriptingApiVersion
{
    /// <summary>
    /// Major version of the user-visible Studio Script host capabilities.
    /// </summary>
    /// <remarks>
    /// DOC-STUDIO-SCRIPT-API-11
    /// </remarks>
    public const int Major = 1;

    /// <summary>
    /// Minor version of the user-visible Studio Script host capabilities.
    /// </summary>
    /// <remarks>
    /// DOC-STUDIO-SCRIPT-API-11
    /// </remarks>
    public const int Minor = 2;

    /// <summary>
    /// Current user-visible Studio Script host capability version.
    /// </summary>
    /// <remarks>
    /// DOC-STUDIO-SCRIPT-API-11
    /// </remarks>
    public const string Current = "1.2";

    /// <summary>
    /// Version in which <c>ISolution.documents</c>, <c>SourceDocument</c>, and direct writes to the logical <c>text</c> property were introduced.
    /// </summary>
    /// <remarks>
    /// DOC-STUDIO-SCRIPT-API-12
    /// </remarks>
    public const string IntroducedIn12 = "1.2";

    /// <summary>
    /// Version in which read-only logical <c>text</c> properties were introduced.
    /// </summary>
    /// <remarks>
    /// DOC-STUDIO-SCRIPT-API-12
    /// </remarks>
    public const string IntroducedIn11 = "1.1";

    /// <summary>
    /// Version in which the original shared declarative Studio Script API descriptors were introduced.
    /// </summary>
    /// <remarks>
    /// DOC-STUDIO-SCRIPT-API-12
    /// </remarks>
    public const string IntroducedIn10 = "1.0";
}
