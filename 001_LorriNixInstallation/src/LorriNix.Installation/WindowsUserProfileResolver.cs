/*
 * Turns a Windows user SID into that user's LorriNix locations. Resolve normalizes the SID, reads
 * the profile folder recorded under the registry ProfileList key, then expands and validates it.
 * It derives product folders under AppData\Local and the Start menu programs folder under
 * AppData\Roaming. CurrentUserSid and Resolve both go through NormalizeUserSid, so the store only
 * sees canonical account SIDs.
 */
using Microsoft.Win32;
using System.Security.Principal;

namespace LorriNix.Installation;

public sealed class WindowsUserProfileResolver
{
    private readonly IWindowsUserProfileStore _profiles;

    public WindowsUserProfileResolver(IWindowsUserProfileStore? profiles = null) =>
        _profiles = profiles ?? new WindowsRegistryUserProfileStore();

    public WindowsUserProductContext Resolve(string userSid)
    {
        var normalizedSid = NormalizeUserSid(userSid);
        var profileImagePath = _profiles.ReadProfileImagePath(normalizedSid);
        if (string.IsNullOrWhiteSpace(profileImagePath))
            throw new InvalidDataException("Windows user profile was not found.");

        // The registry value is read unexpanded, so variables such as %SystemDrive% are expanded
        // here. Relative results and UNC paths starting with two backslashes are rejected.
        var expanded = Environment.ExpandEnvironmentVariables(profileImagePath.Trim());
        if (!Path.IsPathFullyQualified(expanded) || expanded.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidDataException("Windows user profile path is invalid.");

        var profileRoot = Path.GetFullPath(expanded)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var volumeRoot = Path.GetPathRoot(profileRoot)?.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A profile at a drive's top level is refused. For example, C:\ trims to C:, which equals
        // its trimmed volume root C:.
        if (string.IsNullOrWhiteSpace(volumeRoot) || profileRoot.Equals(volumeRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Windows user profile cannot be a volume root.");
        if (!Directory.Exists(profileRoot))
            throw new DirectoryNotFoundException("Windows user profile directory was not found.");

        var localAppData = Path.Combine(profileRoot, "AppData", "Local");
        // Both product folders, AppData\Local\Programs and AppData\Local\LorriNix, lie inside the
        // resolved profile.
        var userPaths = new ProductPaths(
            Path.Combine(localAppData, "Programs"),
            Path.Combine(localAppData, "LorriNix"));
        var shortcutPath = Path.Combine(
            [ profileRoot, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs" ]);
        return new WindowsUserProductContext(normalizedSid, profileRoot, userPaths, shortcutPath);
    }

    public static string CurrentUserSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value;
        if (sid is null)
            throw new InvalidDataException("Windows user SID is unavailable.");
        return NormalizeUserSid(sid);
    }

    public static string NormalizeUserSid(string userSid)
    {
        // The 184-character cap rejects oversized input before parsing. SecurityIdentifier parse
        // errors arrive as ArgumentException and are rewrapped, so callers see one exception type.
        if (string.IsNullOrWhiteSpace(userSid) || userSid.Length > 184)
            throw new InvalidDataException("Windows user SID is invalid.");
        try
        {
            var sid = new SecurityIdentifier(userSid.Trim());
            // Well-known and group SIDs are refused; the returned Value is the string form
            // produced by SecurityIdentifier.
            if (!sid.IsAccountSid())
                throw new InvalidDataException("Windows SID is not a user account SID.");
            return sid.Value;
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("Windows user SID is invalid.", exception);
        }
    }
}

/// <summary>One Windows user's LorriNix: its profile and product folders, and its Start menu programs folder.</summary>
public sealed record WindowsUserProductContext(string UserSid, string ProfileRoot, ProductPaths Paths, string StartMenuProgramsPath);

/// <summary>Reads a user's profile folder from the registry's profile list.</summary>
public sealed class WindowsRegistryUserProfileStore : IWindowsUserProfileStore
{
    public string? ReadProfileImagePath(string userSid)
    {
        // Non-Windows hosts have no registry, so the profile counts as missing and Resolve throws.
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{userSid}");
        // DoNotExpandEnvironmentNames keeps the raw value for Resolve to expand; a missing key or
        // a non-string value yields null.
        return key?.GetValue("ProfileImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }
}
