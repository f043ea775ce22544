/*
 * Classifies sign-in failures during setup and the actions that can be offered for them.
 */
namespace LorriNix.Installation;

public enum SetupSignInFailureKind
{
    SignIn,
    Network,
    InstallerOutOfDate,
    Entitlement,
    ReleaseUnavailable,
    ServiceUnavailable,
    GrantExpired,
    Timeout,
    Service,
    SessionReused,
    AccountMismatch
}

/// <summary>
/// Each member is a distinct bit, so None is 0 and Retry | GetLatest is 3.
/// </summary>
[Flags]
public enum SetupSignInActions
{
    None = 0,
    Retry = 1 << 0,
    GetLatest = 1 << 1
}
