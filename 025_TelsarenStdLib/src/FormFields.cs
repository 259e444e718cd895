/*
 * Two form parts that each add themselves to a MultipartFormDataContent: FormFieldPart adds a
 * plain string value under its field name, and FormFilePart adds raw bytes with a file name and a
 * content type. Callers build the parts first, then call AddTo on each one against a single shared
 * content object.
 */
namespace Telsaren.StdLib;

/// <summary>Form field part. Implements IFormPart.</summary>
internal class FormFieldPart : IFormPart
{
    private readonly string _name;
    private readonly string _value;

    public FormFieldPart(string name, string value)
    {
        _name = name;
        _value = value;
    }

    public void AddTo(System.Net.Http.MultipartFormDataContent content)
    {
        content.Add(new System.Net.Http.StringContent(_value), _name);
    }
}

/// <summary>Form file part. Implements IFormPart.</summary>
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

    public void AddTo(System.Net.Http.MultipartFormDataContent content)
    {
        var byteArrayContent = new System.Net.Http.ByteArrayContent(_content);
        // MediaTypeHeaderValue.Parse throws FormatException when the stored MIME type string is
        // not a valid media type, so the part is never added.
        byteArrayContent.Headers.ContentType =
            System.Net.Http.Headers.MediaTypeHeaderValue.Parse(_mimeType);
        content.Add(byteArrayContent, _name, _fileName);
    }
}
