using System.Text;

namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Normalized display kind for a provider stream chunk.
/// </summary>
/// <remarks>Stream kinds distinguish visible prose from separately presented provider reasoning.</remarks>
internal enum StreamContentKind
{
  /// <summary>User-visible completion prose or tool information.</summary>
  Text,
  /// <summary>Inline reasoning text delimited by structured <c>think</c> tags.</summary>
  Thinking
}

/// <summary>
/// Contiguously typed text carried across separate provider updates.
/// </summary>
/// <remarks>Segments store normalized display text rather than provider-native chunk values.</remarks>
internal sealed record StreamContentSegment(StreamContentKind Kind, string Text);

/// <summary>
/// Converts provider-specific inline reasoning delimiters into normalized stream segments.
/// </summary>
/// <remarks>The normalizer holds partial tag and structured-state data between provider chunks.</remarks>
internal sealed class StreamContentNormalizer
{
  /// <summary>
  /// Holds a partial tag that may be split across chunks; it always starts with '&lt;' when
  /// non-empty.
  /// </summary>
  private readonly StringBuilder _tagBuffer = new();
  private bool _insideThinkTag;

  /// <summary>
  /// Processes one provider text chunk and returns its non-empty normalized segments.
  /// </summary>
  /// <param name="text">Provider chunk text, or null/empty for no visible progress.</param>
  /// <returns>Typed text segments in the original provider order.</returns>
  /// <remarks>Unknown complete tags, stray angle brackets, and overflowed malformed tags remain visible.</remarks>
  public IReadOnlyList<StreamContentSegment> Process(string? text)
  {
    var segments = new List<StreamContentSegment>();
    if (string.IsNullOrEmpty(text))
      return segments;

    foreach (char character in text)
    {
      if (character == '<')
      {
        // A new '<' while a tag is pending releases the pending text as visible content, so
        // "a<b<think>" emits "<b" and still recognizes the think tag.
        if (_tagBuffer.Length > 0)
          Append(segments, CurrentKind, _tagBuffer.ToString());
        _tagBuffer.Clear();
        _tagBuffer.Append(character);
        continue;
      }

      if (_tagBuffer.Length == 0)
      {
        Append(segments, CurrentKind, character.ToString());
        continue;
      }

      _tagBuffer.Append(character);
      var tag = _tagBuffer.ToString();

      // Tag names match case-insensitively; a recognized think tag only flips state and is never
      // emitted.
      if (character == '>')
      {
        if (tag.Equals("<think>", StringComparison.OrdinalIgnoreCase))
          _insideThinkTag = true;
        else if (tag.Equals("</think>", StringComparison.OrdinalIgnoreCase))
          _insideThinkTag = false;
        else
          Append(segments, CurrentKind, tag);
        _tagBuffer.Clear();
      }
      else if (_tagBuffer.Length > 10)
      {
        Append(segments, CurrentKind, tag);
        _tagBuffer.Clear();
      }
    }

    return segments;
  }

  /// <summary>
  /// Releases an unfinished structured tag as ordinary visible text.
  /// </summary>
  /// <returns>One text segment for the buffered tail, or no segments when the buffer is empty.</returns>
  /// <remarks>The structured inline state is not changed.</remarks>
  public IReadOnlyList<StreamContentSegment> Complete()
  {
    // Leaves _insideThinkTag as is, so an unclosed think block keeps its Thinking kind for the
    // released tail.
    if (_tagBuffer.Length == 0)
      return [];

    var segment = new StreamContentSegment(CurrentKind, _tagBuffer.ToString());
    _tagBuffer.Clear();
    return [segment];
  }

  private StreamContentKind CurrentKind => _insideThinkTag
    ? StreamContentKind.Thinking
    : StreamContentKind.Text;

  private static void Append(
    List<StreamContentSegment> segments,
    StreamContentKind kind,
    string text)
  {
    if (text.Length == 0)
      return;

    // Merges adjacent runs of the same kind so callers get at most one segment per kind change.
    if (segments.Count > 0 && segments[^1].Kind == kind)
    {
      segments[^1] = segments[^1] with { Text = segments[^1].Text + text };
      return;
    }

    segments.Add(new StreamContentSegment(kind, text));
  }
}
