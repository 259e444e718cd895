using System;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// One colour edit in the Web page designer, over every control it was begun on: each preview
/// writes the colour to the page at once, and the commit records the whole edit, from before the
/// first preview to the last, as one undo step.
/// </summary>
public sealed class WebColourEditTransaction
{
    private readonly Func<string, bool> _preview;
    private readonly Func<bool> _commit;

    internal WebColourEditTransaction(Func<string, bool> preview, Func<bool> commit)
    {
        _preview = preview;
        _commit = commit;
    }

    /// <summary>Shows the colour on the controls; false when a control has gone or nothing changed.</summary>
    public bool Preview(string value) => _preview(value);

    /// <summary>Records the edit for undo; false when it ended where it began.</summary>
    public bool Commit() => _commit();
}
