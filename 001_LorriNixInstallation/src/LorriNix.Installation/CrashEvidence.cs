/*
 * Immutable record of one piece of crash evidence, with defaults for the optional event, version
 * and offset fields.
 */
namespace LorriNix.Installation;

public sealed record CrashEvidenceItem(string Source, string TimestampUtc, string Process, string Module, string ExceptionCode, string Detail, int? EventId = null, string TimestampBasis = "Windows event SystemTime", string? ProcessVersion = null, string? FaultOffset = null);
