/*
 * Immutable records for an update bootstrap's final result and current stage, both keyed by schema
 * version and operation id.
 */
using System;
using System.Text.Json.Serialization;

namespace LorriNix.Installation;

/// <summary>
/// ErrorDetail defaults to null, and System.Text.Json then omits it from written JSON rather than
/// writing null.
/// </summary>
public sealed record UpdateBootstrapResult(
    int SchemaVersion,
    string OperationId,
    string Status,
    string InstalledVersion,
    string RollbackVersion,
    string ErrorCode,
    DateTimeOffset CompletedAtUtc,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ErrorDetail = null);

public sealed record UpdateBootstrapProgress(
    int SchemaVersion,
    string OperationId,
    string Stage,
    DateTimeOffset UpdatedAtUtc);
