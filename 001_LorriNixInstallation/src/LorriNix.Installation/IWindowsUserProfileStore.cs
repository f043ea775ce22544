/*
 * Reads a profile image path for a user SID; the result can be null.
 */
namespace LorriNix.Installation;

public interface IWindowsUserProfileStore
    {
        string? ReadProfileImagePath(string userSid);
    }
