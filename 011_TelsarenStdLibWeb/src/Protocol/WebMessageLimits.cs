/*
 * Message size caps: inbound messages are limited to 64 KiB, and outbound queues to 256 messages
 * and 32 MiB.
 */
using System.Text.Json.Serialization;

namespace Telsaren.StdLib.Web.Protocol;

public static class WebMessageLimits
{
    public const int MaxInboundMessageBytes = 65_536;

    public const int MaxOutboundQueuedMessages = 256;
    public const int MaxOutboundMessageBytes = 2 * 1_048_576;
    public const int MaxOutboundQueuedBytes = 32 * 1_048_576;

    public const int MaxStringValueLength = 65_536;
    public const int MaxNameLength = 128;
    public const int MaximumHeaderLength = 1_024;
}
