using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;

/// <summary>
/// The string-valued record a helper writes about how an update went, together with the rules
/// a valid record must follow.
/// <para>
/// Null typed sections and null strings are left out of the JSON
/// (<see cref="UpdateResultReportFormat.JsonOptions"/>), so a section that was never filled in
/// stays distinguishable from one that was filled in empty.
/// </para>
/// </summary>
public static partial class UpdateResultReportFormat
{
    /// <summary>The only schema version this format writes and accepts.</summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Whole-file ceiling for a serialized report. The trim ladder in <see cref="Serialize"/> is a
    /// backstop, not a feature.
    /// </summary>
    public const int MaximumBytes = 8 * 1024;

    /// <summary>
    /// Limits are counted in UTF-16 chars, not bytes, and are enforced by IsValid and applied by
    /// Text.
    /// </summary>
    public const int DetailLength = 600;
    public const int ReasonLength = 300;
    public const int BridgeDetailLength = 300;

    public static readonly IReadOnlySet<string> Statuses = new HashSet<string>(new[]
    {
        "updated", "rolled_back", "failed", "blocked", "recovered",
    }, StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> Phases = new HashSet<string>(new[] { "install", "prepare" }, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> DownloadModes = new HashSet<string>(new[] { "delta", "whole", "prepared_earlier" }, StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> BridgeStatuses = new HashSet<string>(new[] { "healthy", "not_started", "unhealthy", "unknown" }, StringComparer.Ordinal);

    /// <summary>
    /// <see cref="UpdateResultBridge.State"/> names a foreground moment and is ASCII by contract.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_]*$")]
    private static partial Regex CodeLikePattern();

    /// <summary>Enum name shape for error codes.</summary>
    [GeneratedRegex("^[a-z0-9_]{1,64}$")]
    private static partial Regex CodePattern();

    /// <summary>
    /// Length is bounded separately in IsValid: 1 to 32 chars.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Za-z][0-9A-Za-z.+_\-]*$")]
    private static partial Regex VersionPattern();

    /// <summary>
    /// Same shape as the version pattern, but up to 128 chars.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Za-z][0-9A-Za-z.+_\-]*$")]
    private static partial Regex BuildPattern();

    /// <summary>
    /// Web defaults make property names case-insensitive on reading; snake_case applies to the
    /// names written.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // A misspelt field must fail on reading, never be ignored.
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public static byte[] Serialize(UpdateResultReport report)
    {
        // Validation runs before any size check, so an invalid report fails as invalid even when
        // it is also oversized.
        if (!IsValid(report))
        {
            throw new InvalidDataException("The update result report is invalid.");
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(report, JsonOptions);
        // The limit counts UTF-8 bytes, not chars; exactly 8192 bytes is accepted.
        if (bytes.Length <= MaximumBytes)
        {
            return bytes;
        }

        // Drop the free-text strings and re-serialise rather than cutting partway through
        // elements, so the typed counters and the error code survive.
        var trimmed = report with { ErrorDetail = null };
        // The trimmed copy stays valid, because only optional free-text fields become null.
        trimmed = trimmed with
        {
            Download = report.Download is null ? null : report.Download with { WholeReason = null },
            Bridge = report.Bridge is null ? null : report.Bridge with { Detail = null },
        };
        bytes = JsonSerializer.SerializeToUtf8Bytes(trimmed, JsonOptions);
        // The typed fields alone can still exceed the limit; then nothing is written at all.
        if (bytes.Length > MaximumBytes)
        {
            throw new InvalidDataException("The update result report is too large.");
        }

        return bytes;
    }

    /// <summary>
    /// Projects a download summary into the report's download section.
    /// </summary>
    public static UpdateResultDownload Download(UpdateDownloadSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // PreparedEarlier takes precedence over UsedDelta. Negative counts clamp to zero so the
        // result passes the non-negative checks in IsValid.
        return new UpdateResultDownload(
            Mode: summary.PreparedEarlier ? "prepared_earlier" : summary.UsedDelta ? "delta" : "whole",
            DownloadedBytes: Math.Max(0L, summary.DownloadedBytes),
            PackageBytes: Math.Max(0L, summary.PackageBytes),
            DownloadedFiles: Math.Max(0, summary.DownloadedFiles),
            ReusedFiles: Math.Max(0, summary.ReusedFiles),
            WholeReason: Text(summary.DeltaSkippedReason, ReasonLength));
    }

    /// <summary>
    /// Bounds free text for this record and redacts it.
    /// </summary>
    public static string? Text(string? value, int maximum)
    {
        // Null means "not filled in"; blank input must not become an empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Redact before bounding so a token straddling the cut never leaves a fragment behind.
        var redacted = SupportDiagnosticPrivacy.Redact(value, maximum * 2);
        // Control characters become spaces so the text stays on a single line.
        var clean = new string(redacted.Select(character => char.IsControl(character) ? ' ' : character).ToArray()).Trim();
        if (clean.Length > maximum)
        {
            // Never cut a surrogate pair.
            var cut = maximum;
            // If the last kept char is a high surrogate, its low half sits just past the cut, so
            // drop it too. With maximum 300 and a high surrogate at index 299, 299 chars remain.
            if (char.IsHighSurrogate(clean[cut - 1]))
            {
                cut--;
            }

            // The result is at most maximum chars but can be one fewer.
            clean = clean[..cut];
        }

        // Text that was only control characters and spaces trims to empty and becomes null, like
        // whitespace input, so it is left out of the JSON.
        return clean.Length == 0 ? null : clean;
    }

    public static bool IsValid(UpdateResultReport? report)
    {
        // OperationId must be 32 hex digits with no hyphens (Guid "N" format). Reporter is
        // required; From and To are optional.
        if (report is null || report.SchemaVersion != SchemaVersion || !Guid.TryParseExact(report.OperationId, "N", out _)
            || !Statuses.Contains(report.Status) || !Phases.Contains(report.Phase)
            || report.ErrorCode is not null && !CodePattern().IsMatch(report.ErrorCode)
            || report.ErrorDetail is { } detail && (detail.Length > DetailLength || detail.Any(char.IsControl))
            || report.From is not null && !IsValid(report.From) || report.To is not null && !IsValid(report.To) || !IsValid(report.Reporter))
        {
            return false;
        }

        // Null is accepted; otherwise the match is exact and case-sensitive.
        if (report.Channel is not null and not ("stable" or "dev"))
        {
            return false;
        }

        var startedAtUnix = report.StartedAt?.ToUnixTimeSeconds();
        var completedAtUnix = report.CompletedAt.ToUnixTimeSeconds();
        // Times before the Unix epoch are rejected. StartedAt may be absent.
        return completedAtUnix >= DateTimeOffset.UnixEpoch.ToUnixTimeSeconds()
            && (startedAtUnix is null || startedAtUnix.Value >= DateTimeOffset.UnixEpoch.ToUnixTimeSeconds())
            && (report.Download is null || IsValid(report.Download))
            && (report.Bridge is null || IsValid(report.Bridge));
    }

    /// <summary>The version and build identity shape a report accepts.</summary>
    public static bool IsValid(UpdateResultBuild build)
        => build is not null
            && build.Version is { Length: >= 1 and <= 32 } && VersionPattern().IsMatch(build.Version)
            && (build.Build is null || build.Build is { Length: >= 1 and <= 128 } && BuildPattern().IsMatch(build.Build));

    private static bool IsValid(UpdateResultDownload download)
        => DownloadModes.Contains(download.Mode)
            && download.DownloadedBytes >= 0 && download.PackageBytes >= 0 && download.DownloadedFiles >= 0 && download.ReusedFiles >= 0
            && (download.WholeReason is null || download.WholeReason.Length <= ReasonLength && !download.WholeReason.Any(char.IsControl));

    private static bool IsValid(UpdateResultBridge bridge)
        => BridgeStatuses.Contains(bridge.Status)
            && (bridge.State is null || bridge.State.Length <= 40 && CodeLikePattern().IsMatch(bridge.State))
            && (bridge.Detail is null || bridge.Detail.Length <= BridgeDetailLength && !bridge.Detail.Any(char.IsControl));
}
