/*
 * Loads the CarX companion manifest from the Adapters/CarX folder under a product root and turns
 * it into a bundle record. TryLoad checks the schema, the game id and the companion and loader
 * sections, then uses Text and Hash to read the required fields. Those helpers throw
 * InvalidDataException when a field is missing or bad, and every caught failure becomes a null
 * result instead of an exception.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorriNix.Installation;

// The CarX companion package described by its manifest: plugin and loader,
// each pinned by version and SHA-256, plus the relay script.
public sealed record CarXCompanionBundle(
    string Root,
    string ProductVersion,
    string CompanionVersion,
    string PluginPath,
    string PluginSha256,
    string LoaderPath,
    string LoaderVersion,
    string LoaderSha256,
    string RelayScriptPath)
{
    public const string Schema = "lorrinix.carx.companion.bundle.v1";
    public const string ManifestName = "companion-manifest.json";

    public static string RootFor(string productRoot)
    {
        return Path.Combine(Path.GetFullPath(productRoot), "Adapters", "CarX");
    }

    public static CarXCompanionBundle? TryLoad(string productRoot)
    {
        string root = RootFor(productRoot);
        try
        {
            string path = Path.Combine(root, ManifestName);
            // If the file is missing, the root is not an object, or the schema, game id or
            // sections don't match, the result is null rather than a partial bundle. A value that
            // is not a string makes GetValue throw, and the catch below also turns that into null.
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject manifest
                || manifest["schema"]?.GetValue<string>() != Schema
                || manifest["gameId"]?.GetValue<string>() != "carx-drift-racing-online"
                || manifest["companion"] is not JsonObject companion
                || manifest["loader"] is not JsonObject loader)
            {
                return null;
            }
            // Each file path is resolved against the bundle root through SafePath.ResolveChild.
            // The relay path comes from the manifest's top level, not from a section.
            return new CarXCompanionBundle(
                root, Text(manifest, "productVersion"), Text(companion, "version"),
                SafePath.ResolveChild(root, Text(companion, "file")), Hash(companion),
                SafePath.ResolveChild(root, Text(loader, "file")), Text(loader, "version"), Hash(loader),
                SafePath.ResolveChild(root, Text(manifest, "relay")));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or InvalidDataException or ArgumentException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the named string only when it is present and not blank; otherwise it throws, so one
    /// missing field makes TryLoad return null.
    /// </summary>
    static string Text(JsonObject value, string name)
        => value[name]?.GetValue<string>() is { } text && !string.IsNullOrWhiteSpace(text) ? text :
            throw new InvalidDataException(name + " is missing.");

    static string Hash(JsonObject value)
    {
        // The digest is lowercased before the check, so an uppercase digest is accepted and stored
        // in lowercase. It must be exactly 64 hex characters.
        string digest = Text(value, "sha256").ToLowerInvariant();
        if (digest.Length != 64 || !digest.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("sha256 is invalid.");
        }
        return digest;
    }
}
