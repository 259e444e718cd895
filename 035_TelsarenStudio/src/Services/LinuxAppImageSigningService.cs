/*
 * Creates and checks a detached, ASCII-armoured GPG signature for a finished AppImage.
 * SignAndVerify runs three stages in order: it locates gpg2 or gpg, resolves the identity to
 * exactly one local secret-key fingerprint and signs, and then verifies the new .asc file and
 * confirms that the signer matches that fingerprint. The packaging service also uses FindGpg and
 * FindSigningFingerprints to measure the size of an embedded key.
 */
namespace Telsaren.Studio.Services;

internal static class LinuxAppImageSigningService
{
	internal const string VerifiedCheck = "Detached GPG signature verified";
	internal const string DistributionNote = "Distribute the AppImage and its .asc file together. Verification requires a trusted copy of the publisher's GPG public key.";

	internal static string? FindGpg(
		LinuxPublishProcess.Runner run,
		string workingDirectory,
		CancellationToken ct)
	{
		// gpg2 is preferred; gpg is tried only when gpg2 is not found.
		return LinuxPublishProcess.FindTool(run, "gpg2", workingDirectory, ct)
			?? LinuxPublishProcess.FindTool(run, "gpg", workingDirectory, ct);
	}

	/// <summary>
	/// Returns an empty array when gpg exits non-zero, so callers treat a failed listing the same
	/// as no match.
	/// </summary>
	internal static string[] FindSigningFingerprints(
		LinuxPublishProcess.Runner run,
		string gpg,
		string identity,
		string workingDirectory,
		CancellationToken ct)
	{
		var result = LinuxPublishProcess.Invoke(run,
			gpg,
			["--batch", "--no-tty", "--with-colons", "--fingerprint", "--list-secret-keys", "--", identity],
			workingDirectory,
			ct);
		if (result.ExitCode != 0)
		{
			return [];
		}

		// The set is case-insensitive, so a key that is listed twice counts once.
		var matches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var inSecretKey = false;
		foreach (var line in result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
		{
			var fields = line.TrimEnd('\r').Split(':');
			// In colon output the fingerprint is field 10 (index 9). Only an fpr line that
			// directly follows a sec line is taken, so subkey fingerprints that follow ssb lines
			// are skipped.
			if (inSecretKey && fields.Length > 9 && fields[0] == "fpr" && fields[9].Length > 0)
			{
				matches.Add(fields[9]);
			}
			inSecretKey = fields[0] == "sec";
		}
		return [.. matches];
	}

	internal static void SignAndVerify(
		string appImagePath,
		string signingIdentity,
		LinuxPublishProcess.Runner run,
		IProgress<string>? progress,
		CancellationToken ct)
	{
		var workingDirectory = Path.GetDirectoryName(appImagePath)!;
		var signaturePath = appImagePath + ".asc";

		var gpg = PublishStageRunner.Run(PublishStage.Sign, () =>
			FindGpg(run, workingDirectory, ct)
			?? throw new InvalidOperationException("Install GnuPG (gpg or gpg2) to create a detached AppImage signature."));

		// The fingerprint resolved here is carried into the verify stage so the signer can be
		// checked against it.
		var fingerprint = PublishStageRunner.Run(PublishStage.Sign, () =>
		{
			var fingerprints = FindSigningFingerprints(run, gpg, signingIdentity, workingDirectory, ct);
			if (fingerprints.Length == 0)
			{
				throw new InvalidOperationException($"No local GPG secret key matched `{signingIdentity}`.");
			}
			if (fingerprints.Length > 1)
			{
				throw new InvalidOperationException($"More than one local GPG secret key matched `{signingIdentity}`. Set GPG Signing Key to the intended key's full fingerprint.");
			}
			progress?.Report("Creating detached AppImage signature...");
			LinuxPublishProcess.Invoke(run,
				gpg,
				["--batch", "--no-tty", "--armor", "--no-textmode", "--local-user", signingIdentity, "--output", signaturePath, "--detach-sign", "--", appImagePath],
				workingDirectory,
				ct).EnsureSuccess("GnuPG could not create the detached AppImage signature.");
			if (!File.Exists(signaturePath))
			{
				throw new InvalidOperationException("GnuPG did not produce the detached AppImage signature.");
			}
			// Exactly one fingerprint remains at this point, so index 0 is the resolved key.
			return fingerprints[0];
		});

		PublishStageRunner.Run(PublishStage.Verify, () =>
		{
			progress?.Report("Verifying detached AppImage signature...");
			// --status-fd 1 sends the status lines to standard output for VerifySigner to parse,
			// and --no-auto-key-retrieve stops gpg from fetching keys during verification.
			var verification = LinuxPublishProcess.Invoke(run,
				gpg,
				["--batch", "--no-tty", "--no-auto-key-retrieve", "--status-fd", "1", "--verify", "--", signaturePath, appImagePath],
				workingDirectory,
				ct);
			verification.EnsureSuccess("GnuPG could not verify the detached AppImage signature.");
			VerifySigner(verification.StandardOutput, fingerprint);
		});
	}

	/// <summary>
	/// Accepts only exactly one VALIDSIG line, at least one GOODSIG line, signature class 00, and
	/// the expected fingerprint in either the signing-key field or the primary-key field; anything
	/// else throws.
	/// </summary>
	private static void VerifySigner(string statusOutput, string expectedFingerprint)
	{
		var lines = statusOutput.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
		var validSignatures = lines
			.Where(line => line.StartsWith("[GNUPG:] VALIDSIG ", StringComparison.Ordinal))
			.Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
			.ToArray();
		if (validSignatures.Length == 1 && lines.Any(line => line.StartsWith("[GNUPG:] GOODSIG ", StringComparison.Ordinal)))
		{
			var fields = validSignatures[0];
			// Index 10 is the signature class; index 11 is the primary key fingerprint, so subkey signatures still resolve.
			if (fields.Length >= 11
				&& fields[10] == "00"
				&& (fields[2].Equals(expectedFingerprint, StringComparison.OrdinalIgnoreCase)
					|| fields.Length >= 12 && fields[11].Equals(expectedFingerprint, StringComparison.OrdinalIgnoreCase)))
			{
				return;
			}
		}
		throw new InvalidOperationException($"The detached AppImage signature did not verify against the configured GPG key ({expectedFingerprint}).");
	}
}
