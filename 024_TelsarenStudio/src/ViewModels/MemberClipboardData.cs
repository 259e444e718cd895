namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Serialized payload placed on the clipboard for member copy/cut/paste operations.
/// </summary>
internal sealed record MemberClipboardData(int Version, List<MemberClipboardEntry> Members)
{
  /// <summary>Declaration texts joined by blank lines for text clipboard fallback.</summary>
  internal string PlainText => string.Join("\n\n", Members.Select(member => member.DeclarationText));

  /// <summary>
  /// Compare against Version when reading a payload so that data from a different format version
  /// can be told apart.
  /// </summary>
  internal const int CurrentVersion = 1;
}
