namespace LorriNix.Installation;

public sealed record SetupReportCredentials(
    string SetupGrant,
    string InstallId)
{
    public static readonly TimeSpan RenewalTimeout = TimeSpan.FromSeconds(10);

    public static SetupReportCredentials? FromGrant(
        SetupAccessGrant? grant,
        string? installId,
        DateTimeOffset obtainedAtUtc,
        DateTimeOffset nowUtc)
    {
        if (grant is not { Ok: true } ||
            string.IsNullOrWhiteSpace(grant.SetupGrant) ||
            string.IsNullOrWhiteSpace(installId))
        {
            return null;
        }
        var expiresAt = obtainedAtUtc.AddSeconds(Math.Max(0, grant.ExpiresIn - 15));
        return nowUtc < expiresAt
            ? new SetupReportCredentials(grant.SetupGrant, installId)
            : null;
    }
}
