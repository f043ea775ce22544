using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace LorriNix.Contracts;

public static class CurrentUserEndpoint
{
    public static string PipeName => "LorriNix.Core.Desktop.v1." + StableIdentifier.Value;

    public static string MutexName => @"Local\LorriNix.Core.v1." + StableIdentifier.Value;

    private static readonly Lazy<string> StableIdentifier = new(CreateStableIdentifier);

    private static string CreateStableIdentifier()
    {
        var user = WindowsIdentity.GetCurrent().User?.Value;
        if (string.IsNullOrWhiteSpace(user))
        {
            user = $"{Environment.UserDomainName}\\{Environment.UserName}";
        }

        // Only the first 12 of the 32 hash bytes are kept, giving a 24-character lowercase hex
        // suffix.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user!)).AsSpan(0, 12)).ToLowerInvariant();
    }
}
