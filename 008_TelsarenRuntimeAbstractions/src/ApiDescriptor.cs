/*
 * Defines the member-kind strings an API descriptor may use and the shape of one parameter record.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Runtime.Abstractions;

public static class ApiMemberKinds
{
    public const string Method = "method";
    public const string Property = "property";
    public const string Event = "event";
    public const string Constant = "constant";

    /// <summary>
    /// The match is exact and case-sensitive, so "Method" or " method" is not known.
    /// </summary>
    public static bool IsKnown(string value) => value is Method or Property or Event or Constant;
}

public sealed record ApiParameter
{
    public required string Name { get; init; }
    public required string TypeName { get; init; }
    public bool IsOptional { get; init; }
    public bool IsAssigns { get; init; }
    public string? DefaultValue { get; init; }
    public string? Description { get; init; }
}
