/*
 * Immutable positional records describing an account's access state and the replies to account
 * commands and support-report requests; command-result and state-change payloads each embed a
 * whole account snapshot rather than separate fields.
 */
using System;

namespace LorriNix.Contracts;

/// <summary>
/// The last four parameters default to null, so construction may omit them.
/// </summary>
public sealed record AccountSnapshotPayload(
    AccountAuthenticationState AuthenticationState,
    EntitlementState EntitlementState,
    bool AccessAllowed,
    bool Premium,
    bool Offline,
    string? DisplayName,
    DateTimeOffset? ValidUntilUtc,
    DateTimeOffset? LastValidatedAtUtc,
    DateTimeOffset? GraceEndsAtUtc,
    string PublicMessage,
    string? AccessSource = null,
    string? AvatarUrl = null,
    string? TierTitle = null,
    DateTimeOffset? MemberSinceUtc = null);

public sealed record AccountCommandResultPayload(
    bool Accepted,
    string Code,
    string Message,
    AccountSnapshotPayload Snapshot,
    string? AuthorizationUrl = null);

public sealed record AccountStateChangedPayload(AccountSnapshotPayload Snapshot);

/// <summary>
/// Only the local report path is required; PartnerMissing defaults to false.
/// </summary>
public sealed record SendSupportReportPayload(
    string LocalReportPath,
    string? DiscordName = null,
    string? Problem = null,
    string? CaseId = null,
    bool PartnerMissing = false);

public sealed record SupportReportResultPayload(
    bool Accepted,
    string Code,
    string Message,
    string? ReportId = null);
