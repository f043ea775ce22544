/*
 * Returns a persistent per-install id stored at Account/install.id under the data root. A new
 * random one is created when the file is missing or invalid.
 */
using System.Security.Cryptography;
using System.Text;

namespace LorriNix.Installation;

public static class SetupInstallIdentity
{
    public static string GetOrCreate(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        var account = Path.Combine(Path.GetFullPath(dataRoot), "Account");
        Directory.CreateDirectory(account);
        var idPath = Path.Combine(account, "install.id");
        if (File.Exists(idPath))
        {
            var existing = File.ReadAllText(idPath).Trim();
            // A value that fails IsValid, such as an edited or truncated one, is silently
            // replaced.
            if (IsValid(existing)) return existing;
        }
        // 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming it and
        // swapping '+' and '/' leaves a 43-character URL-safe id.
        var fresh = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Writing to a unique temp file and then moving it over install.id keeps readers from
        // seeing a half-written id.
        var temp = $"{idPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, fresh, new UTF8Encoding(false));
            File.Move(temp, idPath, true);
        }
        finally
        {
            // The temp file only remains if the write or move failed, and then it is removed.
            if (File.Exists(temp)) File.Delete(temp);
        }
        return fresh;
    }

    /// <summary>
    /// Accepts 16 to 256 characters drawn from ASCII letters, digits and '-', '.', '_' or '~'.
    /// </summary>
    private static bool IsValid(string value)
        => value.Length is >= 16 and <= 256 && value.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' or '~');
}
