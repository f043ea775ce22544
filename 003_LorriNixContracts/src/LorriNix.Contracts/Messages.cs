using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriNix.Contracts;

public sealed record StudioSnapshotPayload(
    StudioSettingsPayload Settings,
    JsonElement? Live,
    long? LibraryStamp,
    JsonElement? Library,
    bool LibraryTooLarge,
    long? ViewStamp,
    JsonElement? View,
    bool ViewTooLarge,
    string RequestId,
    DateTimeOffset GeneratedAtUtc);

public sealed record SupportCase(string CaseId, bool PartnerMissing = false)
{
    /// <summary>
    /// Guid "D" formatting emits lowercase hex, so every generated id passes IsCaseId.
    /// </summary>
    public static string NewCaseId() => Guid.NewGuid().ToString("D");

    /// <summary>
    /// Accepts only the lowercase hyphenated 36-character form that NewCaseId produces; uppercase,
    /// braced or unhyphenated GUIDs are rejected, so ids can be compared ordinally.
    /// </summary>
    public static bool IsCaseId(string? value)
        => value is not null
           && value.Length == 36
           && Guid.TryParseExact(value, "D", out _)
           && value.Equals(value.ToLowerInvariant(), StringComparison.Ordinal);
}

public sealed record GetUpdateSnapshotPayload;
public sealed record CheckForUpdatesPayload(bool Explicit);
public sealed record InstallUpdatePayload;
public sealed record UpdateSettingsPayload(
    bool AutomaticChecks,
    ProductUpdateChannel Channel,
    // Omitted when false so older broker
    // builds that deserialise this payload with strict unknown-property
    // rejection keep working while the broker is stale relative to the UI.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool ShareResults = false);
public sealed record UpdateUpdateSettingsPayload(UpdateSettingsPayload Settings);
