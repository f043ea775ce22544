/*
 * Builds a sample product package for installer tests: three fixed files with short text bodies, a
 * product manifest that lists them under one required "hub" component with the SHA-256 of each
 * text, and a zip holding both. Callers can swap the listed files or the version and build to make
 * other manifests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorriNix.Tests.Installation;

/// <summary>A LorriNix product package as a release would ship it: files plus their product manifest.</summary>
public static class ProductPackageFixture
{
    public static readonly (string Path, string Text)[] Files =
    [
        ("Desktop/LorriNix.Desktop.exe", "hub"),
        ("Runtime/python/python.exe", "python"),
        ("Adapters/Assetto/rcarkit.lua", "lua"),
    ];

    /// <summary>
    /// Hashes the UTF-8 bytes of the text and formats them as lowercase hex, the form every
    /// manifest entry here records.
    /// </summary>
    public static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public static string Manifest(string version = "1.4.0", string build = "sta.4.12", (string Path, string Text)[]? files = null) =>
        JsonSerializer.Serialize(new
        {
            schemaVersion = 1, productVersion = version, buildVersion = build, compatibilityVersion = "lorrinix-v1",
            architecture = "win-x64", minimumRuntime = "Windows 10 19041",
            components = new[]
            {
                new
                {
                    // Each file is installed at the same relative path it has in the package, so
                    // source and destination are equal.
                    id = "hub", version, optional = false, gameDependency = "",
                    files = (files ?? Files).Select(file => new { source = file.Path, destination = file.Path, sha256 = Sha256(file.Text) }).ToArray()
                }
            }
        });

    /// <summary>
    /// The manifest is stored in the zip at Manifests/product-manifest.json, next to the default
    /// three files.
    /// </summary>
    public static byte[] Zip(string version = "1.4.0", string build = "sta.4.12") =>
        TestFolder.Zip([.. Files, ("Manifests/product-manifest.json", Manifest(version, build))]);
}
