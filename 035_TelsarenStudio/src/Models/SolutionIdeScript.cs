/*
 * Holds one script with a generated id. Any real change to its name or code raises a change
 * notification and sets IsDirty, which is cleared only by setting it explicitly.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.Models;

public sealed class SolutionIdeScript : ObservableObject
{
  public const string FileExtension = ".objoscript";

  private string _name = "New Script";
  private string _code = "";
  private bool _isDirty;

  public string Id { get; init; } = Guid.NewGuid().ToString("D");

  public string Name
  {
    get => _name;
    set
    {
      // Null becomes empty, and Unicode normalization makes differently composed but identical
      // names equal, so they don't mark the script dirty.
      var normalized = (value ?? "").Normalize();
      if (SetProperty(ref _name, normalized)) IsDirty = true;
    }
  }

  public string Code
  {
    get => _code;
    set
    {
      if (SetProperty(ref _code, value)) IsDirty = true;
    }
  }

  public bool IsDirty
  {
    get => _isDirty;
    set => SetProperty(ref _isDirty, value);
  }

  public string FileName => Name + FileExtension;
}
