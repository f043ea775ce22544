using System;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriNix.Installation;

/// <summary>
/// API が返す最新セットアップの提供情報。
/// </summary>
public sealed record SetupUpdateOffer
{
    /// <summary>全項目を指定して生成する。</summary>
    public SetupUpdateOffer(int SchemaVersion, string Channel, string Version, string BuildVersion, long ReleaseSequence, long SetupSize, string SetupSha256, string Endpoint, string Signed, string DownloadTicket, int DownloadTicketExpiresIn)
    {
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
        this.DownloadTicketExpiresIn = DownloadTicketExpiresIn;
    }

    /// <summary>応答 schema version。</summary>
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; }

    /// <summary>配布 channel。</summary>
    [JsonPropertyName("channel")]
    public string Channel { get; init; }

    /// <summary>表示・互換判定用の product version。</summary>
    [JsonPropertyName("version")]
    public string Version { get; init; }

    /// <summary>build version。</summary>
    [JsonPropertyName("build_version")]
    public string BuildVersion { get; init; }

    /// <summary>release counter。</summary>
    [JsonPropertyName("release_sequence")]
    public long ReleaseSequence { get; init; }

    /// <summary>setup byte size。</summary>
    [JsonPropertyName("setup_size")]
    public long SetupSize { get; init; }

    /// <summary>setup の SHA-256。</summary>
    [JsonPropertyName("setup_sha256")]
    public string SetupSha256 { get; init; }

    /// <summary>setup download endpoint。</summary>
    [JsonPropertyName("endpoint")]
    public string Endpoint { get; init; }

    /// <summary>署名済み claims。</summary>
    [JsonPropertyName("signed")]
    public string Signed { get; init; }

    /// <summary>setup download 用 ticket。</summary>
    [JsonPropertyName("download_ticket")]
    public string DownloadTicket { get; init; }

    /// <summary>download_ticket の残り秒数。</summary>
    [JsonPropertyName("download_ticket_expires_in")]
    public int DownloadTicketExpiresIn { get; init; }

    /// <summary>全項目を取り出す。</summary>
    public void Deconstruct(out int SchemaVersion, out string Channel, out string Version, out string BuildVersion, out long ReleaseSequence, out long SetupSize, out string SetupSha256, out string Endpoint, out string Signed, out string DownloadTicket, out int DownloadTicketExpiresIn)
    {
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
/// setup 内の claims。
/// </summary>
public sealed record SetupUpdateClaims
{
    /// <summary>全項目を指定して生成する。</summary>
    public SetupUpdateClaims(int Version, string Kind, string KeyId, string InstallHash, string AccountId, string Channel, string ProductVersion, string BuildVersion, long ReleaseSequence, long SetupSize, string SetupSha256, long IssuedAt, long ExpiresAt)
    {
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

    /// <summary>claims schema version。</summary>
    [JsonPropertyName("v")]
    public int Version { get; init; }

    /// <summary>claims 種別。</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; }

    /// <summary>署名鍵 KID。</summary>
    [JsonPropertyName("kid")]
    public string KeyId { get; init; }

    /// <summary>install hash。</summary>
    [JsonPropertyName("install_hash")]
    public string InstallHash { get; init; }

    /// <summary>account。</summary>
    [JsonPropertyName("account_id")]
    public string AccountId { get; init; }

    /// <summary>配布 channel。</summary>
    [JsonPropertyName("channel")]
    public string Channel { get; init; }

    /// <summary>表示用 product version。</summary>
    [JsonPropertyName("version")]
    public string ProductVersion { get; init; }

    /// <summary>build version。</summary>
    [JsonPropertyName("build_version")]
    public string BuildVersion { get; init; }

    /// <summary>release counter。</summary>
    [JsonPropertyName("release_sequence")]
    public long ReleaseSequence { get; init; }

    /// <summary>setup byte size。</summary>
    [JsonPropertyName("setup_size")]
    public long SetupSize { get; init; }

    /// <summary>setup の SHA-256。</summary>
    [JsonPropertyName("setup_sha256")]
    public string SetupSha256 { get; init; }

    /// <summary>claims issued-at。</summary>
    [JsonPropertyName("iat")]
    public long IssuedAt { get; init; }

    /// <summary>claims expiry。</summary>
    [JsonPropertyName("exp")]
    public long ExpiresAt { get; init; }

    /// <summary>全項目を取り出す。</summary>
    public void Deconstruct(out int Version, out string Kind, out string KeyId, out string InstallHash, out string AccountId, out string Channel, out string ProductVersion, out string BuildVersion, out long ReleaseSequence, out long SetupSize, out string SetupSha256, out long IssuedAt, out long ExpiresAt)
    {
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
/// download ticket で取得した setup temp file。
/// </summary>
public sealed record SetupUpdateDownload
{
    /// <summary>全項目を指定して生成する。</summary>
    public SetupUpdateDownload(string Path, SetupUpdateClaims Claims)
    {
        this.Path = Path;
        this.Claims = Claims;
    }

    /// <summary>temp setup path。</summary>
    public string Path { get; init; }

    /// <summary>setup 内 claims。</summary>
    public SetupUpdateClaims Claims { get; init; }

    /// <summary>全項目を取り出す。</summary>
    public void Deconstruct(out string Path, out SetupUpdateClaims Claims)
    {
        Path = this.Path;
        Claims = this.Claims;
    }
}
