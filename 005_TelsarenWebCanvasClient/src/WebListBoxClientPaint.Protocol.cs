using System.Collections.Generic;

namespace Telsaren.WebCanvas.Client;

/// <summary>Browser-native list text suppressed after client painting succeeds.</summary>
public sealed record WebListBoxTextSuppression(long Row, int Column, bool Header);

/// <summary>Client-painted list detail bitmaps and native text cutovers.</summary>
public sealed record WebListBoxClientPaintResult(
    long Revision,
    long PaintRevision,
    byte[] Background,
    byte[] Content,
    IReadOnlyList<WebListBoxTextSuppression> SuppressedText);
