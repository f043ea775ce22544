/*
 * Records pairing a manifest with its installed, available and optional rollback version
 * identities.
 */
namespace LorriNix.Installation;

public sealed record VerifiedUpdateManifest(
    UpdateManifest Manifest,
    UpdateVersionSet Versions);

public sealed record UpdateVersionSet(
    UpdateVersionIdentity Installed,
    UpdateVersionIdentity Available,
    UpdateVersionIdentity? Rollback);
