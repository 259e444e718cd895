namespace Telsaren.Studio.Models;

/// <summary>Represents a scratch note where users can experiment with Telsaren code.</summary>
public class NoteInfo
{
    private string _name = string.Empty;
    private string _content = string.Empty;
    private long _documentVersion;

    /// <summary>Gets or sets the note name (used as filename).</summary>
    public string Name
    {
        get => _name;
        set
        {
            // Null is stored as empty, so Name never returns null.
            value ??= string.Empty;
            if (string.Equals(_name, value, StringComparison.Ordinal))
                return;
            _name = value;
            // The version only moves on a real ordinal change, so setting the same text leaves it
            // unchanged.
            _documentVersion++;
        }
    }

    /// <summary>Gets or sets the note content (Telsaren source code).</summary>
    public string Content
    {
        get => _content;
        set
        {
            value ??= string.Empty;
            if (string.Equals(_content, value, StringComparison.Ordinal))
                return;
            _content = value;
            _documentVersion++;
        }
    }

    /// <summary>Gets the monotonic document version for name or content changes.</summary>
    public long DocumentVersion => _documentVersion;

    /// <summary>Gets or sets whether the note is in preview mode.</summary>
    public bool IsPreviewMode { get; set; }
}
