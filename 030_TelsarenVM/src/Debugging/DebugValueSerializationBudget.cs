/*
 * Caps the work of one protocol response. The child-node count and the shared pool of string
 * characters only ever decrease, so one instance covers one response and is never refilled. The
 * per-string and per-label caps stay fixed for the instance's lifetime.
 */
namespace Telsaren.VM.Debugging;

/// <summary>
/// Limits the work performed by one protocol response. The limits are deliberately
/// explicit so an enormous collection cannot turn inspection into an unbounded traversal.
/// </summary>
public sealed class DebugValueSerializationBudget
{
    public const int DefaultMaxChildNodes = 2000;
    public const int DefaultMaxCollectionChildren = 100;
    public const int DefaultMaxStringCharacters = 32 * 1024;
    public const int DefaultMaxTotalStringCharacters = 512 * 1024;
    public const int DefaultMaxLabelCharacters = 256;

    private int _remainingChildNodes;
    private int _remainingStringCharacters;

    public int MaxCollectionChildren { get; }
    public int MaxStringCharacters { get; }
    public int MaxLabelCharacters { get; }

    public DebugValueSerializationBudget(
        int maxChildNodes = DefaultMaxChildNodes,
        int maxCollectionChildren = DefaultMaxCollectionChildren,
        int maxStringCharacters = DefaultMaxStringCharacters,
        int maxTotalStringCharacters = DefaultMaxTotalStringCharacters,
        int maxLabelCharacters = DefaultMaxLabelCharacters)
    {
        // Every limit must be at least 1; a zero or negative value throws
        // ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxChildNodes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxCollectionChildren);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxStringCharacters);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxTotalStringCharacters);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxLabelCharacters);

        _remainingChildNodes = maxChildNodes;
        _remainingStringCharacters = maxTotalStringCharacters;
        MaxCollectionChildren = maxCollectionChildren;
        MaxStringCharacters = maxStringCharacters;
        MaxLabelCharacters = maxLabelCharacters;
    }

    public bool TryReserveChildNode()
    {
        // Once exhausted this keeps returning false, and the counter never drops below zero.
        if (_remainingChildNodes == 0)
            return false;

        _remainingChildNodes--;
        return true;
    }

    internal string LimitString(string value)
    {
        // The effective limit is the smaller of the per-string cap and what remains in the pool.
        // An empty string always passes, even with nothing left.
        var limit = Math.Min(MaxStringCharacters, _remainingStringCharacters);
        if (value.Length <= limit)
        {
            _remainingStringCharacters -= value.Length;
            return value;
        }

        // Only reached when the string is longer than limit, so emitted equals limit. With a pool
        // of 100 and a 250-character string, 100 characters are emitted, the pool drops to 0, and
        // the suffix reports 150 more characters.
        var emitted = Math.Min(value.Length, limit);
        _remainingStringCharacters -= emitted;
        var omitted = value.Length - emitted;

        // Once the pool is empty, any non-empty string becomes a placeholder carrying only its
        // length. "N0" with the invariant culture groups digits, e.g. "40,000".
        return emitted == 0
            ? "<string omitted: " + value.Length.ToString("N0",
                System.Globalization.CultureInfo.InvariantCulture) + " characters>"
            : value[..emitted] + "… <" + omitted.ToString("N0",
                System.Globalization.CultureInfo.InvariantCulture) +
              " more characters>";
    }

    /// <summary>
    /// Labels are cut at MaxLabelCharacters plus an ellipsis and are not charged to the shared
    /// character pool.
    /// </summary>
    internal string LimitLabel(string value) =>
        value.Length <= MaxLabelCharacters
            ? value
            : value[..MaxLabelCharacters] + "…";
}
