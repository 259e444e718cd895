using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services.Licensing;

/// <summary>Non-secret result returned after a licence email verification has been requested.</summary>
public sealed record LicenseManagementChallengeResult(
	bool Success,
	string? ChallengeId = null,
	string? MaskedEmail = null,
	DateTimeOffset? ExpiresAt = null,
	string? Error = null);

/// <summary>A short-lived management session. The token exists only until completion finishes.</summary>
public sealed record LicenseManagementSessionResult(
	bool Success,
	string? AccessToken = null,
	DateTimeOffset? ExpiresAt = null,
	string? Error = null);

/// <summary>One activation/device reported by the licensing service for display in the activation manager.</summary>
public sealed record LicenseActivationInstance(
	string InstanceId,
	string Name,
	DateTimeOffset? CreatedAt,
	DateTimeOffset? UpdatedAt);
