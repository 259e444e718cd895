namespace Telsaren.Studio.Models.WebLayout;

/// <summary>Thrown when a persisted Web layout file is missing or ill-formed.</summary>
public sealed class WebLayoutFormatException : Exception
{
    /// <summary>Creates a layout format exception.</summary>
    public WebLayoutFormatException(string message)
        : base(message)
    {
    }
}
