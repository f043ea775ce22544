/*
 * Turns a sign-in Setup grant and an install id into credentials for authenticated report uploads.
 * It returns null once the grant is within fifteen seconds of expiring. The grant and account
 * records bind to the Worker's snake_case JSON fields.
 */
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
        // Returns null for a missing or unsuccessful grant, or for a blank token or install id,
        // and SendAsync then posts without a bearer token.
        if (grant is not { Ok: true } ||
            string.IsNullOrWhiteSpace(grant.SetupGrant) ||
            string.IsNullOrWhiteSpace(installId))
        {
            return null;
        }
        // Expiry is pulled forward by fifteen seconds. With ExpiresIn 300 obtained at T, expiresAt
        // is T+285s. An ExpiresIn of 15 or less clamps to zero, so expiresAt equals obtainedAtUtc.
        var expiresAt = obtainedAtUtc.AddSeconds(Math.Max(0, grant.ExpiresIn - 15));
        // The comparison is strict, so credentials checked exactly at expiresAt are already null.
        return nowUtc < expiresAt
            ? new SetupReportCredentials(grant.SetupGrant, installId)
            : null;
    }
}

/// <summary>The Worker's short-lived Setup grant, issued after sign-in.</summary>
public sealed record SetupAccessGrant(
    [property: System.Text.Json.Serialization.JsonPropertyName("ok")] bool Ok,
    [property: System.Text.Json.Serialization.JsonPropertyName("schema_version")] int SchemaVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("token_type")] string TokenType,
    [property: System.Text.Json.Serialization.JsonPropertyName("setup_grant")] string SetupGrant,
    [property: System.Text.Json.Serialization.JsonPropertyName("expires_in")] int ExpiresIn,
    [property: System.Text.Json.Serialization.JsonPropertyName("account")] SetupAccessAccount? Account = null);

public sealed record SetupAccessAccount(
    [property: System.Text.Json.Serialization.JsonPropertyName("install_id")] string? InstallId,
    [property: System.Text.Json.Serialization.JsonPropertyName("display_name")] string DisplayName,
    [property: System.Text.Json.Serialization.JsonPropertyName("source")] string? Source = null);
