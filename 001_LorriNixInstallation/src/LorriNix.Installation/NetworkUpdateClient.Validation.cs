using System.Net.Http.Headers;

namespace LorriNix.Installation;

public sealed partial class NetworkUpdateClient
{
    /// <summary>The bearer header of every authenticated update request.</summary>
    internal static void ApplyRequestHeaders(HttpRequestMessage request, string accessToken)
    {
        // The secret is validated before it can reach the Authorization header.
        ValidateSecret(accessToken, "access token");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>Accepts only a complete, self-consistent answer for this installation and channel.</summary>
    private static NetworkUpdateOffer Validate(UpdateCheckResponse body, string currentVersion, UpdateChannel channel)
    {
        var available = body.Status == "available";
        // Any one delta field makes the delta block present, and then all three must be valid and
        // the status "available".
        var hasDelta = body.DeltaEndpoint is not null || body.DeltaSha256 is not null || body.DeltaSize is not null;
        // A single check: any failed rule rejects the whole response. Auto is never a valid
        // offered channel; an explicit requested channel must be matched exactly, and
        // CurrentVersion must echo ours. A missing adapter policy reads as "noChange".
        if (body.SchemaVersion != 1 || body.Status is not ("available" or "up_to_date") ||
            !TryParseChannel(body.Channel, out var offered) || offered == UpdateChannel.Auto ||
            channel != UpdateChannel.Auto && offered != channel ||
            body.CurrentVersion != currentVersion ||
            !TryParsePolicy(body.AdapterPolicy ?? "noChange", out var policy) ||
            body.ReleaseNotes?.Length > UpdateSnapshotLimits.ReleaseNotesLength ||
            available && (!ProductVersionComparer.IsValid(body.AvailableVersion) ||
                body.BuildVersion is null || !IsBuildIdentity(body.BuildVersion) ||
                body.ReleaseSequence is not > 0 || body.PackageSize is not > 0 ||
                !IsHash(body.PackageSha256) || !IsHash(body.ManifestSha256) ||
                string.IsNullOrWhiteSpace(body.KeyId) || body.KeyId.Length > 128 ||
                !IsEndpoint(body.ManifestEndpoint) || !IsEndpoint(body.PackageEndpoint) ||
                string.IsNullOrWhiteSpace(body.DownloadToken) || body.DownloadToken.Length > 8192 ||
                body.DownloadTokenExpiresIn <= 0) ||
            hasDelta && (!available || !IsEndpoint(body.DeltaEndpoint) || !IsHash(body.DeltaSha256) || body.DeltaSize is not > 0))
        {
            throw new UpdateNetworkException("invalid_update_response", "The update service returned an invalid response.");
        }
        // DevChannelAvailable null counts as false.
        return new NetworkUpdateOffer(
            available ? NetworkUpdateStatus.Available : NetworkUpdateStatus.UpToDate, offered, body.CurrentVersion,
            body.AvailableVersion, body.BuildVersion, body.ReleaseSequence, body.PackageSize, body.PackageSha256,
            body.ManifestSha256, body.KeyId, policy, body.ReleaseNotes, body.ManifestEndpoint, body.PackageEndpoint,
            body.DownloadToken, body.DownloadTokenExpiresIn, body.CheckedAt, body.IosPublishedVersion,
            body.AndroidPublishedVersion, body.DevChannelAvailable == true, body.DeltaEndpoint, body.DeltaSha256, body.DeltaSize);
    }
}
