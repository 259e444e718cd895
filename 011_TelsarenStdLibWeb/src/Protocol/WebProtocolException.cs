namespace Telsaren.StdLib.Web.Protocol;

/// <summary>A client request that breaks the protocol (for example one for a page that is no longer active).</summary>
public sealed class WebProtocolException(string message) : Exception(message);
