using System;

namespace LorriNix.Installation;

/// <summary>A server-authored setup grant with the clock marking when it was obtained.</summary>
public sealed record SetupGrantLease(SetupAccessGrant Grant, SetupDesktopSession Session, DateTimeOffset ObtainedAtUtc)
{
    /// <summary>
    /// Usable only while Ok and 15 seconds before expiry; ExpiresIn 60 gives a 45-second window,
    /// and ExpiresIn 15 or less gives none.
    /// </summary>
    public bool IsUsable(DateTimeOffset nowUtc) => Grant.Ok &&
        nowUtc < ObtainedAtUtc.AddSeconds(Math.Max(0, Grant.ExpiresIn - 15));

    public SetupReportCredentials ReportCredentials(string installId, DateTimeOffset nowUtc) =>
        SetupReportCredentials.FromGrant(Grant, installId, ObtainedAtUtc, nowUtc);
}
