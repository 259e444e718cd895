/*
 * JSON-bound records for a control's grid placement at a breakpoint and a navigation bar's
 * identity.
 */
using System.Text.Json.Serialization;
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.StdLib.Web.Deployment;

/// <summary>
/// Unknown JSON properties make deserialization fail; when not passed, RowSpan is 1 and HeightMode
/// is Fixed.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WebDeploymentPlacement(
	string Breakpoint,
	int Row,
	int Column,
	int ColumnSpan,
	int RowSpan = 1,
	WebHeightMode HeightMode = WebHeightMode.Fixed);

/// <summary>
/// Equally strict: any extra property in an identity payload is rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WebNavigationBarIdentity(Guid Id, string Name, string Kind);
