namespace Telsaren.StdLib;

/// <summary>How URL.EditQuery changes a query name: replace its values, add one, or remove it.</summary>
internal enum QueryEdit
{
    Set,
    Append,
    Remove
}
