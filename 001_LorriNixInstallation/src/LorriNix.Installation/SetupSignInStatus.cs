/*
 * Turns a sign-in or release error code from Setup into what the user sees: a title, a detail
 * text, a warning flag and the actions offered. For maps each known code, with several codes
 * sharing one result, and any other code falls back to a generic sign-in failure that offers
 * retry. The devSetup flag changes the outcome: a dev build is never offered Get latest, and some
 * texts point to DevSetupGuidance instead. CanRetry, CanGetLatest and ReportPhase are derived from
 * the stored values.
 */
namespace LorriNix.Installation;

/// <summary>
/// Code is kept exactly as passed, even when it falls to the default arm, so reports still carry
/// the original code.
/// </summary>
public sealed record SetupSignInStatus(
    string Code,
    SetupSignInFailureKind Kind,
    string Title,
    string Detail,
    bool Warning,
    SetupSignInActions Actions)
{
    /// <summary>
    /// Appended after a leading space to detail texts when devSetup is true, in place of the Get
    /// latest prompt.
    /// </summary>
    public const string DevSetupGuidance =
        "Get the latest Dev Setup from LorriNix Hub or the License Desk.";

    /// <summary>
    /// True whenever the Retry flag is set, including when GetLatest is also set.
    /// </summary>
    public bool CanRetry => Actions.HasFlag(SetupSignInActions.Retry);
    /// <summary>
    /// False for every status For builds for a dev Setup, since For never sets GetLatest when
    /// devSetup is true.
    /// </summary>
    public bool CanGetLatest => Actions.HasFlag(SetupSignInActions.GetLatest);
    /// <summary>
    /// Report tag built from the code, such as "sign-in:rate_limited".
    /// </summary>
    public string ReportPhase => "sign-in:" + Code;

    /// <summary>
    /// Maps a code to a status by exact, case-sensitive string match; devSetup selects the dev
    /// wording and withholds Get latest. Any unlisted code, including an empty string, ends in the
    /// default arm: SignIn kind, a generic title, Warning false and Retry only.
    /// </summary>
    public static SetupSignInStatus For(string code, bool devSetup)
    {
        // With devSetup true this is None, so Retry | latest collapses to Retry alone, and the arm
        // that uses latest by itself offers no action at all.
        var latest = devSetup ? SetupSignInActions.None : SetupSignInActions.GetLatest;
        // Suffix for arms that would offer Get latest; each ends a sentence, so a non-dev
        // out-of-date installer reads "A newer LorriNix Setup replaces this one. Select Get latest
        // to download it."
        var choose = devSetup
            ? $" {DevSetupGuidance}"
            : " Select Get latest to download it.";
        // Arms are tried in order, and each lists every code it handles. Warning is true for rate
        // limiting, cancel, timeout, unavailable release or service, expired grant, network,
        // browser, access-denied and worker-response codes, and false for entitlement, rejected
        // key, out-of-date, failed check, unexpected and unknown codes. For example,
        // "installer_out_of_date" with devSetup true yields InstallerOutOfDate with the guidance
        // text and no actions, so CanRetry and CanGetLatest are both false; with devSetup false it
        // offers GetLatest only. "setup_release_unavailable" is the only arm whose title depends
        // on devSetup.
        return code switch
        {
            "setup_patreon_no_membership" => new(
                code,
                SetupSignInFailureKind.Entitlement,
                "No LorriNix membership",
                "This Patreon account has no LorriNix membership. If you joined with another Patreon account, sign out and use that one.",
                false,
                SetupSignInActions.Retry),
            "setup_patreon_membership_ended" => new(
                code,
                SetupSignInFailureKind.Entitlement,
                "Membership ended",
                "Your LorriNix membership on Patreon has ended. Join again on Patreon, then refresh.",
                false,
                SetupSignInActions.Retry),
            "setup_active_paid_membership_required" => new(
                code,
                SetupSignInFailureKind.Entitlement,
                "Active Patreon membership required",
                "Sign in with a paid Patreon membership or a valid access key.",
                false,
                SetupSignInActions.Retry),
            "setup_entitlement_required" or "account_inactive" => new(
                code,
                SetupSignInFailureKind.Entitlement,
                "Access inactive",
                "This account or key cannot install LorriNix right now.",
                false,
                SetupSignInActions.Retry),
            "invalid_or_expired_access_code" or "invalid_access_code" => new(
                code,
                SetupSignInFailureKind.SignIn,
                "Access key not accepted",
                "Check the key and try again.",
                false,
                SetupSignInActions.Retry),
            "rate_limited" => new(
                code,
                SetupSignInFailureKind.SignIn,
                "Too many attempts",
                "Wait a few minutes before trying again.",
                true,
                SetupSignInActions.Retry),
            "setup_auth_cancelled" => new(
                code,
                SetupSignInFailureKind.SignIn,
                "Sign-in canceled",
                "Try Patreon again or use an access key.",
                true,
                SetupSignInActions.Retry),
            "setup_auth_timeout" => new(
                code,
                SetupSignInFailureKind.SignIn,
                "Sign-in timed out",
                "Try again and complete the browser step promptly.",
                true,
                SetupSignInActions.Retry),
            "setup_release_unavailable" => new(
                code,
                SetupSignInFailureKind.ReleaseUnavailable,
                devSetup ? "No Dev release available" : "Release unavailable",
                (devSetup
                    ? "This version is not available on Dev right now. Retry later."
                    : "This version is not available for download right now. Retry later, or get the current Setup.")
                + (devSetup ? $" {DevSetupGuidance}" : string.Empty),
                true,
                SetupSignInActions.Retry | latest),
            "setup_release_not_available" or "installer_out_of_date" or "setup_release_changed" => new(
                code,
                SetupSignInFailureKind.InstallerOutOfDate,
                "Installer out of date",
                "A newer LorriNix Setup replaces this one." + choose,
                false,
                latest),
            "setup_storage_unavailable" or "setup_release_objects_unavailable" or "setup_migration_required" => new(
                code,
                SetupSignInFailureKind.ServiceUnavailable,
                "Release service unavailable",
                "The selected version cannot be checked right now. Try again later.",
                true,
                SetupSignInActions.Retry),
            "setup_release_denied" or "setup_download_denied" or "setup_channel_not_authorized" => new(
                code,
                SetupSignInFailureKind.Entitlement,
                "Release access not authorized",
                devSetup
                    ? "This account has no Dev access. Use the Stable Setup or ask for Dev access."
                    : "Check your membership or access key, then sign in again.",
                false,
                SetupSignInActions.Retry),
            "invalid_setup_release_query" or "untrusted_redirect" or "setup_release_invalid" => new(
                code,
                SetupSignInFailureKind.InstallerOutOfDate,
                "Release check failed",
                "This Setup could not verify the selected version." + choose,
                false,
                SetupSignInActions.Retry | latest),
            "setup_signin_failed" => new(
                code,
                SetupSignInFailureKind.SignIn,
                "Sign-in could not be verified",
                "Try signing in again or use an access key.",
                false,
                SetupSignInActions.Retry),
            "invalid_setup_grant" or "setup_grant_expired" or "setup_grant_install_mismatch" => new(
                code,
                SetupSignInFailureKind.GrantExpired,
                "Setup sign-in expired",
                "Sign in again to check the selected version.",
                true,
                SetupSignInActions.Retry),
            "setup_network_unavailable" => new(
                code,
                SetupSignInFailureKind.Network,
                "Connection unavailable",
                "Check your connection and retry. No installation was started.",
                true,
                SetupSignInActions.Retry),
            "setup_browser_unavailable" => new(
                code,
                SetupSignInFailureKind.SignIn,
                "Browser could not be opened",
                "Windows could not open your web browser for Patreon. Set a default browser, or use an access key.",
                true,
                SetupSignInActions.Retry),
            "access_denied" => new(
                code,
                SetupSignInFailureKind.SignIn,
                "Patreon access not granted",
                "Allow LorriNix on the Patreon page, or use an access key.",
                true,
                SetupSignInActions.Retry),
            "setup_ticket_grant_mismatch" or "invalid_setup_ticket" => new(
                code, SetupSignInFailureKind.GrantExpired, "Setup sign-in expired",
                "Sign in again to check the selected version.", true,
                SetupSignInActions.Retry),
            "setup_object_changed" or "setup_object_not_found" or "invalid_channel_pointer" => new(
                code, SetupSignInFailureKind.ReleaseUnavailable, "Release unavailable",
                "This version cannot be downloaded right now. Retry later." + choose, true,
                SetupSignInActions.Retry | latest),
            "internal_error" => new(
                code, SetupSignInFailureKind.ServiceUnavailable, "Release service unavailable",
                "The release service had a problem. Try again later.", true,
                SetupSignInActions.Retry),
            "invalid_worker_response" => new(
                code, SetupSignInFailureKind.Network, "Unexpected answer from LorriNix",
                "A proxy or security product may be changing the connection. Try another network, then retry.",
                true, SetupSignInActions.Retry),
            "setup_unexpected_error" => new(
                code, SetupSignInFailureKind.SignIn, "Setup hit an unexpected error",
                "Send a report or save a report file, then retry. No installation was started.", false,
                SetupSignInActions.Retry),
            _ => new(
                code,
                SetupSignInFailureKind.SignIn,
                "Setup access could not be verified",
                "Try signing in again. No installation was started.",
                false,
                SetupSignInActions.Retry)
        };
    }
}
