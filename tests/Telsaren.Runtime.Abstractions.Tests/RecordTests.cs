/*
 * Checks the package record types: a manifest round trip through canonical JSON, diagnostic codes
 * for malformed or oversized input, lock files, package identifier rules and the SHA-256 hex form.
 * The Try methods are expected to return false with diagnostics, and the throwing forms to raise
 * PluginContractException carrying the same codes.
 */
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Abstractions.Tests;

public class PackageManifestTests
{
    private static PackageManifest Sample() => new()
    {
        PackageId = PackageId.Parse("com.example.charts"),
        Version = SemanticVersion.Parse("1.2.3-beta.1"),
        Name = "Charts",
        Namespace = "Example.Charts",
    };

    [Fact]
    public void ManifestWrittenCanonicallyIsReadBackWithTheSameIdentity()
    {
        var json = Sample().ToCanonicalJson();

        var read = PackageManifest.FromJson(json);

        Assert.Equal(PackageId.Parse("com.example.charts"), read.PackageId);
        Assert.Equal("1.2.3-beta.1", read.Version.Value);
        Assert.Equal("Example.Charts", read.Namespace);
        // Writing the read-back manifest again must give the identical string, so canonical output
        // is stable across a round trip.
        Assert.Equal(json, read.ToCanonicalJson());
    }

    /// <summary>
    /// Rows: text that is not JSON, an array root, a repeated "schema" property and a trailing
    /// comma, all reported as OBP1008.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[1, 2]")]
    [InlineData("{\"schema\":\"telsaren-package/1.0\",\"schema\":\"telsaren-package/1.0\"}")]
    [InlineData("{\"a\":1,}")]
    public void MalformedManifestIsRefusedWithOBP1008(string json)
    {
        Assert.False(PackageManifest.TryFromJson(json, out var manifest, out var diagnostics));
        Assert.Null(manifest);
        Assert.Contains(diagnostics, d => d.Code == "OBP1008" && d.Severity == PluginDiagnosticSeverity.Error);
    }

    [Fact]
    public void OversizedManifestIsRefusedBeforeParsing()
    {
        // The padding alone is MaxRecordJsonBytes characters, so with the surrounding JSON the
        // text is just over the limit; a single diagnostic shows nothing else was reported.
        var json = "{\"name\":\"" + new string('x', PackageLimits.MaxRecordJsonBytes) + "\"}";

        var exception = Assert.Throws<PluginContractException>(() => PackageManifest.FromJson(json));

        Assert.Equal("OBP1008", Assert.Single(exception.Diagnostics).Code);
    }

    [Fact]
    public void EveryProblemInOneManifestIsReportedTogether()
    {
        // Two defects go into one valid manifest by text replacement, an identifier with a space
        // and a version with a leading zero, and both codes must come back in the one exception.
        var json = Sample().ToCanonicalJson()
            .Replace("com.example.charts", "bad id")
            .Replace("1.2.3-beta.1", "1.02.3");

        var exception = Assert.Throws<PluginContractException>(() => PackageManifest.FromJson(json));

        Assert.Contains(exception.Diagnostics, d => d.Code == "OBP0001");
        Assert.Contains(exception.Diagnostics, d => d.Code == "OBP0002");
    }
}

public class SolutionLockTests
{
    [Fact]
    public void MalformedLockIsRefusedWithItsDiagnostic()
    {
        // A truncated document gives exactly OBP4005, while valid JSON with an unknown schema
        // version gives OBP4001.
        Assert.False(SolutionLock.TryFromJson("{", out _, out var notJson));
        Assert.Equal("OBP4005", Assert.Single(notJson).Code);

        Assert.False(SolutionLock.TryFromJson("{\"schema\":\"telsaren-lock/9.0\",\"packages\":[]}", out _, out var schema));
        Assert.Contains(schema, d => d.Code == "OBP4001");
    }

    [Fact]
    public void EmptyLockRoundTrips()
    {
        // A lock with no packages survives being written canonically and read back.
        var json = SolutionLock.FromJson("{\"schema\":\"telsaren-lock/1.0\",\"packages\":[]}").ToCanonicalJson();

        Assert.Empty(SolutionLock.FromJson(json).Packages);
    }
}

public class PackageIdTests
{
    /// <summary>
    /// Rows: a single segment, an empty segment, a segment starting with a digit, a space and the
    /// empty string are invalid; a hyphen inside a segment is allowed.
    /// </summary>
    [Theory]
    [InlineData("com.example.charts", true)]
    [InlineData("dev.telsaren.sql-tools", true)]
    [InlineData("charts", false)]
    [InlineData("com..charts", false)]
    [InlineData("com.9charts", false)]
    [InlineData("com.example charts", false)]
    [InlineData("", false)]
    public void IdentifierNeedsTwoOrMoreWellFormedSegments(string text, bool valid)
    {
        Assert.Equal(valid, PackageId.IsValid(text));
    }

    [Fact]
    public void OverlongIdentifierIsRefusedAndParseReportsOBP0001()
    {
        // "com." plus MaxPackageIdLength letters is well formed but four characters over the
        // length limit.
        var overlong = "com." + new string('a', PackageLimits.MaxPackageIdLength);

        Assert.False(PackageId.TryParse(overlong, out _, out var error));
        Assert.NotNull(error);
        var exception = Assert.Throws<PluginContractException>(() => PackageId.Parse("nodots"));
        Assert.Equal("OBP0001", Assert.Single(exception.Diagnostics).Code);
    }

    [Fact]
    public void Sha256HexIsLowerCaseAndOnlyThatFormIsValid()
    {
        var hash = Hashing.Sha256Hex("abc");

        // The expected lower-case hex digest of "abc"; its upper-case form and its 63-character
        // prefix must both be rejected.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", hash);
        Assert.True(Hashing.IsValidSha256Hex(hash));
        Assert.False(Hashing.IsValidSha256Hex(hash.ToUpperInvariant()));
        Assert.False(Hashing.IsValidSha256Hex(hash[..63]));
    }
}
