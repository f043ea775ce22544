/*
 * Captures the user profile folder, user name and machine name once into a static instance; Read
 * turns the listed environment exceptions into null so the record is still built.
 */
namespace LorriNix.Installation;

public sealed record SupportLocalIdentity(string? UserProfile, string? UserName, string? MachineName)
{
    private static string? Read(Func<string?> value)
    {
        // Exception types other than these three propagate.
        try { return value(); } catch (Exception error) when (error is InvalidOperationException or PlatformNotSupportedException or System.Security.SecurityException) { return null; }
    }

    public static SupportLocalIdentity Current { get; } = new(
        Read(() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
        Read(() => Environment.UserName), Read(() => Environment.MachineName));
}
