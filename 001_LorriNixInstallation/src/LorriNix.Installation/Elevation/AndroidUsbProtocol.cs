namespace LorriNix.Installation;

using System.Text.Json.Serialization;

/// <summary>One request to switch a phone, handed to the elevated switcher.</summary>
public sealed record AndroidUsbSwitchRequest(
	[property: JsonPropertyName("phone")] string Phone,
	[property: JsonPropertyName("request_id")] string RequestId);

/// <summary>The outcome of one phone switch.</summary>
public sealed record AndroidUsbSwitchResult(
	[property: JsonPropertyName("request_id")] string RequestId,
	[property: JsonPropertyName("ok")] bool Ok,
	[property: JsonPropertyName("version")] int Version = 1,
	[property: JsonPropertyName("error")] string? Error = null);
