using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriNix.Contracts;

/// <summary>
/// Envelope wrapping every implemented named-pipe request and response.
/// <see cref="Payload"/> stays as raw JSON until the codec resolves the type-specific payload from
/// <see cref="MessageType"/> for the envelope's negotiated protocol version.
/// </summary>
public sealed record IpcEnvelope
{
    [JsonRequired]
    public int ProtocolVersion { get; init; }

    [JsonRequired]
    public IpcMessageType MessageType { get; init; }

    /// <summary>
    /// RequestId is the only optional member; a missing requestId reads as null, while the
    /// JsonRequired members throw when absent.
    /// </summary>
    public Guid? RequestId { get; init; }

    [JsonRequired]
    public JsonElement Payload { get; init; }
}
