/*
 * Records whether a solution may be opened and saved, along with the reasons behind that. Summary
 * shows the first reason plus a count of the rest, and Explanation lists every reason on its own
 * line. EnsureWritable requires Editable access, while EnsureReadable rejects only Unsupported, so
 * other access levels may be read but not saved.
 */
namespace Telsaren.Studio.Models;

public sealed record SolutionCompatibilityReason(
  string Document,
  string Feature,
  string Message,
  SolutionCompatibilityCategory Category = SolutionCompatibilityCategory.UnsupportedContract)
{
  public override string ToString() => $"{Document}: {Message}";
}

public sealed class SolutionCompatibility
{
  public SolutionAccess Access { get; }
  public IReadOnlyList<SolutionCompatibilityReason> Reasons { get; }
  public string Summary =>
    Reasons.Count == 0
      ? ""
      : $"{Reasons[0]}" + (Reasons.Count > 1 ? $" (+{Reasons.Count - 1} more issues)" : "");
  public bool CanWrite => Access == SolutionAccess.Editable;
  public string Explanation => string.Join(Environment.NewLine, Reasons.Select(reason => reason.ToString()));

  internal SolutionCompatibility(SolutionAccess access, IEnumerable<SolutionCompatibilityReason> reasons)
  {
    Access = access;
    // Copied into an array so later changes to the passed sequence cannot alter Reasons.
    Reasons = Array.AsReadOnly(reasons.ToArray());
  }

  /// <summary>
  /// A single shared instance with no reasons.
  /// </summary>
  public static SolutionCompatibility Editable { get; } =
    new(SolutionAccess.Editable, Array.Empty<SolutionCompatibilityReason>());

  public void EnsureWritable()
  {
    if (!CanWrite)
      throw new InvalidOperationException(
        $"This solution cannot be saved safely. {Explanation}");
  }

  internal void EnsureReadable()
  {
    if (Access == SolutionAccess.Unsupported)
      throw new InvalidOperationException(Explanation);
  }
}
