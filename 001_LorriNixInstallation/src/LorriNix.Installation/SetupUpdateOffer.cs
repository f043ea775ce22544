using System;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriNix.Installation;

/// <summary>
/// The latest Setup the API offers.
/// </summary>
public sealed record SetupUpdateOffer
{
    /// <summary>Creates the record from all of its fields.</summary>
    public SetupUpdateOffer(int SchemaVersion, string Channel, string Version, string BuildVersion, long ReleaseSequence, long SetupSize, string SetupSha256, string Endpoint, string Signed, string DownloadTicket, int DownloadTicketExpiresIn)
    {
        // Parameter names match the property names, which lets JsonSerializer bind each JSON key
        // to this constructor through the property's JsonPropertyName.
        this.SchemaVersion = SchemaVersion;
        this.Channel = Channel;
        this.Version = Version;
        this.BuildVersion = BuildVersion;
        this.ReleaseSequence = ReleaseSequence;
        this.SetupSize = SetupSize;
        this.SetupSha256 = SetupSha256;
        this.Endpoint = Endpoint;
        this.Signed = Signed;
        this.DownloadTicket = DownloadTicket;
        // This is a relative count of seconds from the response, not a point in time.
        this.DownloadTicketExpiresIn = DownloadTicketExpiresIn;
    }

    /// <summary>The response schema version.</summary>
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; }

    /// <summary>The release channel.</summary>
    [JsonPropertyName("channel")]
    public string Channel { get; init; }

    /// <summary>The product version, shown and compared for compatibility.</summary>
    [JsonPropertyName("version")]
    public string Version { get; init; }

    /// <summary>The build version.</summary>
    [JsonPropertyName("build_version")]
    public string BuildVersion { get; init; }

    /// <summary>The release counter.</summary>
    [JsonPropertyName("release_sequence")]
    public long ReleaseSequence { get; init; }

    /// <summary>The Setup size in bytes.</summary>
    [JsonPropertyName("setup_size")]
    public long SetupSize { get; init; }

    /// <summary>The Setup's SHA-256.</summary>
    [JsonPropertyName("setup_sha256")]
    public string SetupSha256 { get; init; }

    /// <summary>The Setup download endpoint.</summary>
    [JsonPropertyName("endpoint")]
    public string Endpoint { get; init; }

    /// <summary>The signed claims.</summary>
    [JsonPropertyName("signed")]
    public string Signed { get; init; }

    /// <summary>The ticket for the Setup download.</summary>
    [JsonPropertyName("download_ticket")]
    public string DownloadTicket { get; init; }

    /// <summary>Seconds left before the download ticket expires.</summary>
    [JsonPropertyName("download_ticket_expires_in")]
    public int DownloadTicketExpiresIn { get; init; }

    /// <summary>Deconstructs all of its fields.</summary>
    public void Deconstruct(out int SchemaVersion, out string Channel, out string Version, out string BuildVersion, out long ReleaseSequence, out long SetupSize, out string SetupSha256, out string Endpoint, out string Signed, out string DownloadTicket, out int DownloadTicketExpiresIn)
    {
        // The out parameters follow the constructor's order. Reordering same-typed neighbours such
        // as Endpoint, Signed and DownloadTicket would silently swap values in positional
        // deconstruction.
        SchemaVersion = this.SchemaVersion;
        Channel = this.Channel;
        Version = this.Version;
        BuildVersion = this.BuildVersion;
        ReleaseSequence = this.ReleaseSequence;
        SetupSize = this.SetupSize;
        SetupSha256 = this.SetupSha256;
        Endpoint = this.Endpoint;
        Signed = this.Signed;
        DownloadTicket = this.DownloadTicket;
        DownloadTicketExpiresIn = this.DownloadTicketExpiresIn;
    }
}

/// <summary>
/// The claims signed into a Setup update offer.
/// </summary>
public sealed record SetupUpdateClaims
{
    /// <summary>Creates the record from all of its fields.</summary>
    public SetupUpdateClaims(int Version, string Kind, string KeyId, string InstallHash, string AccountId, string Channel, string ProductVersion, string BuildVersion, long ReleaseSequence, long SetupSize, string SetupSha256, long IssuedAt, long ExpiresAt)
    {
        // Version here is the claims schema under key "v". The product version is ProductVersion
        // under key "version", the same key the offer uses for its Version.
        this.Version = Version;
        this.Kind = Kind;
        this.KeyId = KeyId;
        this.InstallHash = InstallHash;
        this.AccountId = AccountId;
        this.Channel = Channel;
        this.ProductVersion = ProductVersion;
        this.BuildVersion = BuildVersion;
        this.ReleaseSequence = ReleaseSequence;
        this.SetupSize = SetupSize;
        this.SetupSha256 = SetupSha256;
        this.IssuedAt = IssuedAt;
        this.ExpiresAt = ExpiresAt;
    }

    /// <summary>The claims schema version.</summary>
    [JsonPropertyName("v")]
    public int Version { get; init; }

    /// <summary>The claims kind.</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; }

    /// <summary>The signing key id.</summary>
    [JsonPropertyName("kid")]
    public string KeyId { get; init; }

    /// <summary>The install hash.</summary>
    [JsonPropertyName("install_hash")]
    public string InstallHash { get; init; }

    /// <summary>The account.</summary>
    [JsonPropertyName("account_id")]
    public string AccountId { get; init; }

    /// <summary>The release channel.</summary>
    [JsonPropertyName("channel")]
    public string Channel { get; init; }

    /// <summary>The product version shown.</summary>
    [JsonPropertyName("version")]
    public string ProductVersion { get; init; }

    /// <summary>The build version.</summary>
    [JsonPropertyName("build_version")]
    public string BuildVersion { get; init; }

    /// <summary>The release counter.</summary>
    [JsonPropertyName("release_sequence")]
    public long ReleaseSequence { get; init; }

    /// <summary>The Setup size in bytes.</summary>
    [JsonPropertyName("setup_size")]
    public long SetupSize { get; init; }

    /// <summary>The Setup's SHA-256.</summary>
    [JsonPropertyName("setup_sha256")]
    public string SetupSha256 { get; init; }

    /// <summary>When the claims were issued.</summary>
    [JsonPropertyName("iat")]
    public long IssuedAt { get; init; }

    /// <summary>When the claims expire.</summary>
    [JsonPropertyName("exp")]
    public long ExpiresAt { get; init; }

    /// <summary>Deconstructs all of its fields.</summary>
    public void Deconstruct(out int Version, out string Kind, out string KeyId, out string InstallHash, out string AccountId, out string Channel, out string ProductVersion, out string BuildVersion, out long ReleaseSequence, out long SetupSize, out string SetupSha256, out long IssuedAt, out long ExpiresAt)
    {
        // The order matches the constructor. Several neighbours share a type, so a swap would not
        // be caught at compile time.
        Version = this.Version;
        Kind = this.Kind;
        KeyId = this.KeyId;
        InstallHash = this.InstallHash;
        AccountId = this.AccountId;
        Channel = this.Channel;
        ProductVersion = this.ProductVersion;
        BuildVersion = this.BuildVersion;
        ReleaseSequence = this.ReleaseSequence;
        SetupSize = this.SetupSize;
        SetupSha256 = this.SetupSha256;
        IssuedAt = this.IssuedAt;
        ExpiresAt = this.ExpiresAt;
    }
}

/// <summary>
/// The temporary Setup file fetched with a download ticket.
/// </summary>
public sealed record SetupUpdateDownload
{
    /// <summary>Creates the record from all of its fields.</summary>
    public SetupUpdateDownload(string Path, SetupUpdateClaims Claims)
    {
        // The path is paired with the claims so the file can be checked against the SetupSize and
        // SetupSha256 it was fetched for.
        this.Path = Path;
        this.Claims = Claims;
    }

    /// <summary>The temporary Setup path.</summary>
    public string Path { get; init; }

    /// <summary>The Setup's claims.</summary>
    public SetupUpdateClaims Claims { get; init; }

    /// <summary>Deconstructs all of its fields.</summary>
    public void Deconstruct(out string Path, out SetupUpdateClaims Claims)
    {
        Path = this.Path;
        Claims = this.Claims;
    }
}
