/*
 * Looks up pinned release-signing keys by key id, and asks Windows whether a file's Authenticode
 * signature is trusted before reading its signer's subject. The trust check marshals a file-info
 * block and a trust-data block into unmanaged memory for WinVerifyTrust and frees them afterwards.
 * The certificate is read only after Windows accepts the file.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace LorriNix.Installation;

/// <summary>
/// The release-signing keys the product pins, by key id, as <see cref="LorriNixAccessLeaseTrust"/> pins the lease
/// key. No release-signing key is pinned in this source: until one is, no release verifies.
/// </summary>
public sealed class LorriNixUpdateTrust : IUpdateTrustStore
{
    /// <summary>
    /// Ordinal comparison, so key ids must match exactly, case included; with the dictionary as
    /// shown, TryGet finds nothing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, UpdateTrustedKey> Keys = new Dictionary<string, UpdateTrustedKey>(StringComparer.Ordinal);

    public static IUpdateTrustStore CreateDefault() => new LorriNixUpdateTrust();

    public bool TryGet(string keyId, out UpdateTrustedKey key) => Keys.TryGetValue(keyId, out key!);
}

/// <summary>The signer of a file whose Authenticode signature Windows trusts (WinVerifyTrust); null otherwise and off Windows.</summary>
public sealed class WinTrustAuthenticodeVerifier : IAuthenticodeSignerReader, IAuthenticodeVerifier
{
    /// <summary>
    /// The action WinVerifyTrust is asked to perform, passed by reference on each call.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public string ValidSignerSubject(string path)
    {
        // The checks run in order and stop at the first failure, so the certificate is read only
        // from an existing file that Windows has verified; off Windows the result is null at once.
        if (!OperatingSystem.IsWindows() || !File.Exists(path) || !Trusted(Path.GetFullPath(path))) return null!;
        try
        {
#pragma warning disable SYSLIB0057
            // Reads the signer certificate embedded in the file; a file without a readable
            // signature throws CryptographicException, handled below as null.
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            return signer.Subject;
        }
        catch (CryptographicException)
        {
            return null!;
        }
    }

    /// <summary>
    /// Requires an exact ordinal match of the whole subject, so a differently cased or reordered
    /// subject is rejected; a file that fails verification gives null, which never equals a
    /// non-null subject.
    /// </summary>
    public bool IsSignedBy(string path, string expectedSubject) =>
        string.Equals(ValidSignerSubject(path), expectedSubject, StringComparison.Ordinal);

    private static bool Trusted(string path)
    {
        // Size must carry the struct's marshalled size, as the API expects; the path is marshalled
        // as a wide string.
        var file = new FileInfo { Size = Marshal.SizeOf<FileInfo>(), FilePath = path };
        var filePointer = Marshal.AllocHGlobal(file.Size);
        try
        {
            // Copies the struct into unmanaged memory, allocating the native copy of the path
            // string that DestroyStructure releases below.
            Marshal.StructureToPtr(file, filePointer, false);
            var data = new TrustData
            {
                Size = Marshal.SizeOf<TrustData>(), UiChoice = 2 /* WTD_UI_NONE */, RevocationChecks = 0 /* WTD_REVOKE_NONE */,
                UnionChoice = 1 /* WTD_CHOICE_FILE */, File = filePointer,
            };
            var action = GenericVerifyV2;
            // Verification is run with no UI and no revocation check, as set above; only a zero
            // return counts as trusted.
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
        }
        finally
        {
            // Frees the marshalled path string before freeing the block that holds its pointer;
            // reversing the order would leak the string.
            Marshal.DestroyStructure<FileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public int Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
}
