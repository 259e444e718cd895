/*
 * Holds form entries until AddTo appends them to a MultipartFormDataContent: a text field as
 * string content under its name, a file as raw bytes with a file name and content type.
 */
using System.Net.Http.Headers;

namespace Telsaren.StdLib;

internal class FormFieldPart : IFormPart
{
    private readonly string _name;
    private readonly string _value;

    public FormFieldPart(string name, string value) { _name = name; _value = value; }

    public void AddTo(MultipartFormDataContent content)
    {
        content.Add(new StringContent(_value), _name);
    }
}

internal class FormFilePart : IFormPart
{
    private readonly string _name;
    private readonly byte[] _content;
    private readonly string _fileName;
    private readonly string _mimeType;

    public FormFilePart(string name, byte[] content, string fileName, string mimeType)
    {
        _name = name;
        _content = content;
        _fileName = fileName;
        _mimeType = mimeType;
    }

    public void AddTo(MultipartFormDataContent content)
    {
        var byteContent = new ByteArrayContent(_content);
        // Parse throws when the stored MIME type is malformed, so a bad type fails while the part
        // is added rather than when it is built.
        byteContent.Headers.ContentType = MediaTypeHeaderValue.Parse(_mimeType);
        content.Add(byteContent, _name, _fileName);
    }
}
