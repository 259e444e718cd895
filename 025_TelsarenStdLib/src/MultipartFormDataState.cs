using System.Net.Http;

namespace Telsaren.StdLib;

/// <summary>One field or file of a multipart form.</summary>
internal interface IFormPart
{
    void AddTo(MultipartFormDataContent content);
}

/// <summary>The parts of a MultipartFormData, in the order they were added.</summary>
internal sealed class MultipartFormDataState
{
    public List<IFormPart> Parts { get; } = [];

    /// <summary>A new request body each time, so a request can be sent again.</summary>
    public HttpContent BuildContent()
    {
        var content = new MultipartFormDataContent();
        foreach (var part in Parts)
            part.AddTo(content);
        return content;
    }
}
