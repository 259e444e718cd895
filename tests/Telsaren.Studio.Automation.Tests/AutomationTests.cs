/*
 * Tests the Studio automation layer's wire formats and lookup tables. Gateway messages are written
 * to a stream and read back as length-prefixed UTF-8 JSON. Malformed or oversized frames are
 * refused with a protocol error code, and tool names lead case-sensitively through the tool policy
 * to operation descriptors. Extension host messages get the same round trip plus a size check on
 * write. The script API definition, its binding-key validator and the mapping from protocol status
 * and code to script exception types are checked as well.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Automation.ExternalAgents;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Automation.Protocol;
using Telsaren.Studio.Automation.Scripting;

namespace Telsaren.Studio.Automation.Tests;

public class ExternalAgentGatewayMessageTests
{
    /// <summary>
    /// Builds a frame from a 4-byte little-endian length and the UTF-8 body. The length is written
    /// as given, so it can disagree with the body; e.g. Frame(10, "{}") declares 10 bytes but
    /// carries 2.
    /// </summary>
    private static byte[] Frame(int length, string body)
    {
        var bytes = new byte[4 + Encoding.UTF8.GetByteCount(body)];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, length);
        Encoding.UTF8.GetBytes(body, bytes.AsSpan(4));
        return bytes;
    }

    [Fact]
    public async Task GatewayRequestIsWrittenAndParsedBack()
    {
        var ct = TestContext.Current.CancellationToken;
        using var parameters = JsonDocument.Parse("{\"documentId\":\"doc-1\"}");
        var request = new ExternalAgentGatewayRequest(
            ExternalAgentGatewayMessageTypes.Request, "r1", "studio-1", "telsaren_document_get_text",
            DocumentOperations.GetTextId, DateTimeOffset.UnixEpoch, parameters.RootElement.Clone(), ["document.read"]);
        var stream = new MemoryStream();

        await ExternalAgentGatewayMessageSerializer.WriteAsync(stream, request, ct);
        // Rewinds so ReadAsync sees the frame that WriteAsync just put in the stream.
        stream.Position = 0;
        using var document = await ExternalAgentGatewayMessageSerializer.ReadAsync(stream, ct);

        Assert.NotNull(document);
        Assert.Equal("request", document.RootElement.GetProperty("type").GetString());
        // Reads the root back into the request type, so each field can be checked after the round
        // trip.
        var parsed = document.RootElement.Deserialize<ExternalAgentGatewayRequest>(AutomationJson.Options)!;
        Assert.Equal(("r1", "telsaren_document_get_text", "document.get-text"), (parsed.RequestId, parsed.ToolName, parsed.OperationId));
        Assert.Equal("doc-1", parsed.Parameters.GetProperty("documentId").GetString());
        // Follows the chain from tool name to policy, from policy to operation descriptor, and
        // from descriptor to its parameters type.
        Assert.True(ExternalAgentToolPolicy.TryGet(parsed.ToolName, out var policy));
        Assert.True(AutomationOperations.TryGet(policy.OperationId, out var descriptor));
        Assert.Equal(typeof(DocumentGetTextParameters), descriptor.ParametersType);
    }

    /// <summary>
    /// The cases are invalid JSON with a matching length, a zero length with no body, a declared 10
    /// bytes with only 2 present, two bytes too short for the length prefix, and a declared length
    /// one over the maximum, which gets its own code.
    /// </summary>
    public static TheoryData<byte[], string> MalformedGatewayFrames() => new()
    {
        { Frame(5, "{bad}"), "malformed_request" },
        { Frame(0, ""), "malformed_request" },
        { Frame(10, "{}"), "malformed_request" },
        { [7, 0], "malformed_request" },
        { Frame(ExternalAgentGatewayMessageSerializer.MaximumPayloadBytes + 1, ""), "payload_too_large" },
    };

    [Theory]
    [MemberData(nameof(MalformedGatewayFrames))]
    public async Task MalformedGatewayMessageIsRefusedWithItsErrorCode(byte[] bytes, string code)
    {
        var exception = await Assert.ThrowsAsync<ExternalAgentGatewayProtocolException>(async () =>
            await ExternalAgentGatewayMessageSerializer.ReadAsync(new MemoryStream(bytes), TestContext.Current.CancellationToken));

        Assert.Equal(code, exception.Code);
    }

    [Fact]
    public void UnknownToolAndOperationAreNotFound()
    {
        // Only the casing differs from the known names, so both lookups are shown to be
        // case-sensitive.
        Assert.False(ExternalAgentToolPolicy.TryGet("Telsaren_document_get_text", out _));
        Assert.False(AutomationOperations.TryGet("Document.Get-Text", out _));
    }
}

public class ExtensionHostProtocolTests
{
    [Fact]
    public async Task HandshakeCrossesTheExtensionHostFraming()
    {
        var ct = TestContext.Current.CancellationToken;
        var stream = new MemoryStream();
        var handshake = new ExtensionHostHandshake(1, "ext", "nonce", "1.0", "1.2", "1.0.0");

        await ExtensionHostMessageSerializer.WriteAsync(stream, handshake, ct);
        stream.Position = 0;
        using var document = await ExtensionHostMessageSerializer.ReadAsync(stream, ct);

        // Comparing the deserialized handshake with the original checks that every field survived
        // the framing.
        Assert.Equal(handshake, document!.RootElement.Deserialize<ExtensionHostHandshake>(AutomationJson.Options));
    }

    [Fact]
    public async Task OversizedExtensionHostMessageIsNotWritten()
    {
        var stream = new MemoryStream();

        var exception = await Assert.ThrowsAsync<ExtensionHostProtocolException>(async () =>
            await ExtensionHostMessageSerializer.WriteAsync(stream, new OutputAppendParameters(new string('x', ExtensionHostMessageSerializer.MaximumPayloadBytes)), TestContext.Current.CancellationToken));

        Assert.Equal("payload_too_large", exception.Code);
        // The stream stays empty, so a refused message leaves no partial frame behind.
        Assert.Equal(0, stream.Length);
    }
}

public class StudioScriptApiTests
{
    [Fact]
    public void DefinitionIsValidAndEveryMemberHasOneBindingKey()
    {
        Assert.Empty(StudioScriptApiDefinition.Validate());

        var keys = StudioScriptApiDefinition.Members.Select(member => member.RuntimeBindingKey).ToArray();
        Assert.True(StudioScriptApiRuntimeBindingValidator.Validate(keys).IsValid);
    }

    [Fact]
    public void BindingValidatorReportsMissingUnexpectedAndDuplicatedKeys()
    {
        // Dropping the first key and adding one unknown key twice yields one missing, one
        // unexpected and one duplicated key at once.
        var keys = StudioScriptApiDefinition.Members.Select(member => member.RuntimeBindingKey).Skip(1)
            .Append("Studio.Extra").Append("Studio.Extra").ToArray();

        var validation = StudioScriptApiRuntimeBindingValidator.Validate(keys);

        Assert.Equal([StudioScriptApiDefinition.Members[0].RuntimeBindingKey], validation.Missing.ToArray());
        Assert.Equal(["Studio.Extra"], validation.Unexpected.ToArray());
        Assert.Equal(["Studio.Extra"], validation.Duplicated.ToArray());
        // EnsureValid throws for the same keys that Validate reports as invalid.
        Assert.Throws<InvalidOperationException>(() => StudioScriptApiRuntimeBindingValidator.EnsureValid(keys));
    }

    /// <summary>
    /// The rows show the code taking precedence over the status: version_conflict maps to a
    /// conflict even with status ok, and operation_cancelled to a cancellation even when timed out;
    /// with an empty code, the status decides.
    /// </summary>
    [Theory]
    [InlineData("ok", "version_conflict", StudioScriptExceptionMap.ConflictException)]
    [InlineData("timed_out", "operation_cancelled", StudioScriptExceptionMap.CancelledException)]
    [InlineData("timed_out", "", StudioScriptExceptionMap.TimeoutException)]
    [InlineData("not_found", "", StudioScriptExceptionMap.UnavailableException)]
    [InlineData("failed", "other", StudioScriptExceptionMap.OperationException)]
    public void ProtocolErrorsMapToScriptExceptionTypes(string status, string code, string expected)
    {
        Assert.Equal(expected, StudioScriptExceptionMap.GetExceptionType(status, code));
    }
}
