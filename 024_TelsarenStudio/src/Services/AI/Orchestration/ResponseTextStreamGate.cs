/*
 * Filters a streamed chat response chunk by chunk, so that fenced code reaches the caller only
 * after the whole response received so far passes TelsarenResponseValidator. Process runs each
 * character through a line-start state machine. Ordinary text is emitted at once. A line's leading
 * whitespace and its backtick or tilde run are held in _linePrefix until the line either proves
 * ordinary or reaches three markers and opens a fence. Fence text collects in _pendingFence and is
 * released when a closing line arrives and validation passes; a failed validation withholds that
 * fence and every later character. Complete is called after the last chunk to flush a held prefix
 * or to judge an unterminated fence, and without a validation context every chunk passes through
 * unchanged.
 */
using System.Text;

namespace Telsaren.Studio.Services.AI.Orchestration;

internal sealed class ResponseTextStreamGate
{
    /// <summary>
    /// When null, gating is off in both Process and Complete, and nothing is ever withheld.
    /// </summary>
    private readonly ChatResponseValidationContext? _validationContext;
    /// <summary>
    /// Holds every character received, including withheld ones, because validation judges the full
    /// response text rather than a single fence.
    /// </summary>
    private readonly StringBuilder _response = new();
    private readonly StringBuilder _linePrefix = new();
    /// <summary>
    /// Withheld fence text, plus all later text once suppression starts; it is cleared only when a
    /// fence is released.
    /// </summary>
    private readonly StringBuilder _pendingFence = new();
    /// <summary>
    /// The current body line inside a fence, kept so that a complete line can be tested as a
    /// closing fence.
    /// </summary>
    private readonly StringBuilder _fenceLine = new();
    private bool _atLineStart = true;
    private bool _insideFence;
    private bool _readingOpeningFenceLine;
    private bool _openingMarkerRun;
    /// <summary>
    /// Once set, it is never cleared, so this instance emits nothing more.
    /// </summary>
    private bool _suppressRemainingText;
    /// <summary>
    /// '\0' means no backtick or tilde has been seen yet at the start of the current line.
    /// </summary>
    private char _candidateMarker;
    private int _candidateMarkerCount;
    private char _fenceMarker;
    /// <summary>
    /// The length of the opening marker run; a closing line needs at least this many markers.
    /// </summary>
    private int _fenceLength;

    public ResponseTextStreamGate(ChatResponseValidationContext? validationContext)
    {
        _validationContext = validationContext;
    }

    public bool HasEmittedText { get; private set; }
    public bool HasWithheldText => _pendingFence.Length > 0;

    public string Process(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        if (_validationContext is null)
        {
            _response.Append(text);
            HasEmittedText = true;
            return text;
        }

        var emitted = new StringBuilder();
        foreach (var character in text)
        {
            // The character is recorded before any branching, so suppressed text still counts in a
            // later validation.
            _response.Append(character);
            if (_suppressRemainingText)
            {
                _pendingFence.Append(character);
                continue;
            }

            if (_insideFence)
            {
                ProcessFenceCharacter(character, emitted);
                continue;
            }

            ProcessOrdinaryCharacter(character, emitted);
        }

        if (emitted.Length > 0)
        {
            HasEmittedText = true;
        }

        return emitted.ToString();
    }

    /// <summary>
    /// Must follow the last Process call; a closing fence line with no trailing newline is never
    /// seen by ProcessFenceCharacter, so it is judged here as an unterminated fence.
    /// </summary>
    public string Complete()
    {
        if (_validationContext is null || _suppressRemainingText)
        {
            return "";
        }

        var emitted = new StringBuilder();
        if (_insideFence)
        {
            // An unterminated fence is validated before release.
            if (TelsarenResponseValidator.Validate(_response.ToString(), _validationContext).IsValid)
            {
                emitted.Append(_pendingFence);
                _pendingFence.Clear();
                _insideFence = false;
            }
            else
            {
                _suppressRemainingText = true;
            }
        }
        else if (_linePrefix.Length > 0)
        {
            FlushLinePrefix(emitted);
        }

        if (emitted.Length > 0)
        {
            HasEmittedText = true;
        }

        return emitted.ToString();
    }

    private void ProcessOrdinaryCharacter(char character, StringBuilder output)
    {
        if (!_atLineStart)
        {
            output.Append(character);
            if (character == '\n')
            {
                _atLineStart = true;
                ResetLineCandidate();
            }

            return;
        }

        // Hold the line prefix until it proves it is ordinary text. That lets
        // an indented fence be withheld as a unit.
        _linePrefix.Append(character);
        if (character == '\n')
        {
            FlushLinePrefix(output);
            _atLineStart = true;
            return;
        }

        if (_candidateMarker == 0)
        {
            // Leading whitespace stays in the prefix, so "   ```" is still recognised as an
            // indented fence.
            if (char.IsWhiteSpace(character))
            {
                return;
            }

            if (character is '`' or '~')
            {
                _candidateMarker = character;
                _candidateMarkerCount = 1;
            }
            else
            {
                FlushLinePrefix(output);
                _atLineStart = false;
            }

            return;
        }

        if (character == _candidateMarker)
        {
            _candidateMarkerCount++;
            // For example, "``" followed by "`" opens a fence on the third marker, while "``x" is
            // flushed as ordinary text by the branch below.
            if (_candidateMarkerCount >= 3)
            {
                BeginFence();
            }

            return;
        }

        // Inline `` `` code `` and similar text remain ordinary text.
        FlushLinePrefix(output);
        _atLineStart = false;
    }

    private void BeginFence()
    {
        _insideFence = true;
        _readingOpeningFenceLine = true;
        _openingMarkerRun = true;
        _fenceMarker = _candidateMarker;
        _fenceLength = _candidateMarkerCount;
        // Moves the indentation and the first three markers into the withheld text, so none of the
        // fence line has been emitted.
        _pendingFence.Append(_linePrefix);
        _linePrefix.Clear();
        ResetLineCandidate();
    }

    private void ProcessFenceCharacter(char character, StringBuilder output)
    {
        _pendingFence.Append(character);

        if (_readingOpeningFenceLine)
        {
            if (character == '\n')
            {
                _readingOpeningFenceLine = false;
                _openingMarkerRun = false;
                _fenceLine.Clear();
            }
            else if (_openingMarkerRun && character == _fenceMarker)
            {
                _fenceLength++;
            }
            else
            {
                _openingMarkerRun = false;
            }

            return;
        }

        _fenceLine.Append(character);
        if (character != '\n')
        {
            return;
        }

        var line = _fenceLine.ToString().TrimEnd('\n');
        _fenceLine.Clear();
        // Only whole lines are tested; the trailing '\n' is removed before the check.
        if (!IsClosingFence(line))
        {
            return;
        }

        // Validity also counts attribution issues, so a fence with a bad `Source:` citation is
        // withheld as well.
        if (TelsarenResponseValidator.Validate(_response.ToString(), _validationContext!).IsValid)
        {
            output.Append(_pendingFence);
            _pendingFence.Clear();
            _insideFence = false;
            _atLineStart = true;
            ResetLineCandidate();
        }
        else
        {
            _suppressRemainingText = true;
        }
    }

    /// <summary>
    /// Counts the marker run after the indentation and requires the rest to be whitespace; after a
    /// "````" opening, a "```" line stays inside the fence.
    /// </summary>
    private bool IsClosingFence(string line)
    {
        var trimmed = line.TrimStart();
        var length = 0;
        while (length < trimmed.Length && trimmed[length] == _fenceMarker)
        {
            length++;
        }

        return
            length >= _fenceLength &&
            string.IsNullOrWhiteSpace(trimmed[length..]);
    }

    private void FlushLinePrefix(StringBuilder output)
    {
        output.Append(_linePrefix);
        _linePrefix.Clear();
        ResetLineCandidate();
    }

    private void ResetLineCandidate()
    {
        _candidateMarker = '\0';
        _candidateMarkerCount = 0;
    }
}
