/*
 * Holds a success flag, a list of HEAD file entries and an optional error message.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitHeadTreeResult(
    bool Succeeded,
    IReadOnlyList<GitHeadFileEntry> Files,
    string? ErrorMessage = null);
