namespace LorriNix.Installation;

using System.Security.AccessControl;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json.Serialization;

/// <summary>Where the administrator-owned component lives: its files under Program Files, its data under ProgramData.</summary>
public static class ElevatedComponentLayout
{
	/// <summary>
	/// In a 32-bit process this resolves to Program Files (x86), so every reader of this path must
	/// run with the same bitness to agree on the root.
	/// </summary>
	public static string Root => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LorriNix", "Elevated");

	public static string MachineDataRoot => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorriNix");

	public const string ManifestName = "elevated-manifest.json";

	public static string DriversRoot(string elevatedRoot) => Path.Combine(elevatedRoot, "Drivers", "AndroidUsb");

	public static string HelperExecutable(string elevatedRoot) => Path.Combine(elevatedRoot, "LorriNix.Elevated.exe");
}

/// <summary>One file of the administrator component: its path under the component root, size and SHA-256.</summary>
public sealed record ElevatedComponentEntry(
	[property: JsonPropertyName("path")] string Path,
	[property: JsonPropertyName("size")] long Size,
	[property: JsonPropertyName("sha256")] string Sha256);

/// <summary>The administrator component's list of its own files: <c>elevated-manifest.json</c>.</summary>
public sealed record ElevatedComponentManifest(
	[property: JsonPropertyName("schema_version")] int SchemaVersion,
	[property: JsonPropertyName("product_version")] string ProductVersion,
	[property: JsonPropertyName("build_version")] string BuildVersion,
	[property: JsonPropertyName("files")] IReadOnlyList<ElevatedComponentEntry> Files)
{
	public static ElevatedComponentManifest Read(string elevatedRoot)
	{
		var manifest = UpdateManifestSerializer.Deserialize<ElevatedComponentManifest>(
			File.ReadAllBytes(System.IO.Path.Combine(elevatedRoot, ElevatedComponentLayout.ManifestName)), "Administrator component list");
		// Only schema 1 is accepted. A list missing "files" deserializes to null and is rejected
		// here, so Entry never walks a null list.
		if (manifest.SchemaVersion != 1 || manifest.Files is null)
			throw new InvalidDataException("The administrator component list is not supported.");
		return manifest;
	}

	/// <summary>
	/// Case-insensitive to match Windows paths. With duplicate entries, the first one wins.
	/// </summary>
	public ElevatedComponentEntry Entry(string relativePath) =>
		Files.FirstOrDefault(entry => entry.Path.Equals(relativePath, StringComparison.OrdinalIgnoreCase))
		?? throw new InvalidDataException("The administrator component list does not name " + relativePath + ".");
}

public static class ElevatedComponentInstaller
{
	/// <summary>Whether the file on disk is exactly the listed one.</summary>
	public static bool Matches(string path, ElevatedComponentEntry entry)
	{
		var file = new FileInfo(path);
		// A reparse point never matches, even when its target has the right content. The size is
		// compared first, so a file of the wrong length is never hashed.
		return file.Exists && !file.Attributes.HasFlag(FileAttributes.ReparsePoint) && file.Length == entry.Size &&
			ProductManifestSerializer.HashFile(path).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase);
	}
}

/// <summary>A folder only administrators and SYSTEM may change, with no inherited rights.</summary>
public static class AdministratorOnlyDirectory
{
	private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
	private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);

	public static void Ensure(string path) => Ensure(path, []);

	public static void Ensure(string path, IReadOnlyList<FileSystemAccessRule> rules)
	{
		var directory = new DirectoryInfo(path);
		// A folder that is a link, foreign-owned or inheriting rights is removed instead of
		// re-secured, so nothing created under weaker rights survives.
		if (directory.Exists && MustRecreate(directory))
		{
			// A link is deleted as itself, without recursing into its target; a real folder is
			// removed with its whole tree.
			if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) directory.Delete();
			else new JunctionSafeFileSystem(directory.FullName).DeleteDirectoryTree(directory.FullName, ignoreMissing: true);
		}
		var security = new DirectorySecurity();
		security.SetOwner(Administrators);
		// A protected DACL with preserveInheritance false drops every rule inherited from the
		// parent.
		security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
		foreach (var owner in new[] { Administrators, LocalSystem })
			security.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
		foreach (var rule in rules) security.AddAccessRule(rule);
		// DirectoryInfo caches Exists; the folder may have been deleted just above.
		directory.Refresh();
		if (directory.Exists) directory.SetAccessControl(security);
		else directory.Create(security);
	}

	/// <summary>True for a link, a folder someone else owns, or one that inherits rights from its parent.</summary>
	public static bool MustRecreate(DirectoryInfo directory)
	{
		if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) return true;
		var security = directory.GetAccessControl();
		var owner = security.GetOwner(typeof(SecurityIdentifier));
		// A folder is kept only if it is a protected DACL owned by Administrators or SYSTEM. An
		// unreadable (null) owner also forces recreation.
		return !security.AreAccessRulesProtected || owner is null || !(owner.Equals(Administrators) || owner.Equals(LocalSystem));
	}
}

/// <summary>Signs driver catalogs with a key made for this PC alone and dropped right after.</summary>
public static class CatalogSigner
{
	/// <summary>Signs each catalog in place; returns the public certificate to trust, without its key.</summary>
	public static X509Certificate2 SignWithEphemeralKey(string subject, IReadOnlyList<string> catalogPaths)
	{
		// The private key lives only inside this method and is disposed at its end; only the
		// public certificate leaves it.
		using var key = System.Security.Cryptography.RSA.Create(3072);
		var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		// End-entity only (not a CA), marked critical, so this certificate cannot issue others.
		request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
		request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
		// 1.3.6.1.5.5.7.3.3 is the standard code-signing extended key usage.
		request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.3")], false));
		var now = DateTimeOffset.UtcNow;
		// Back-dated five minutes so small clock skew does not make the signature not-yet-valid;
		// valid for 20 years.
		using var certificate = request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(20));
		foreach (var path in catalogPaths)
		{
			var catalog = new SignedCms();
			catalog.Decode(File.ReadAllBytes(path));
			// EndCertOnly embeds just this self-signed certificate, since there is no chain to
			// include.
			catalog.ComputeSignature(new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate) { IncludeOption = X509IncludeOption.EndCertOnly });
			File.WriteAllBytes(path, catalog.Encode());
		}
		// The Cert export carries only the public part. Reloading it gives a certificate without a
		// key that outlives the disposed one.
		return X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert));
	}
}
