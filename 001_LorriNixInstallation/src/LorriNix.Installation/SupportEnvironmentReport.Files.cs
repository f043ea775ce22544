namespace LorriNix.Installation;

public static partial class SupportEnvironmentReport
{
    public const string FxDefaultsFileName = "fx-defaults.json";

    /// <summary>Which revision of the per-game FX defaults the Hub last applied, beside the one this build ships.</summary>
    public static object? FxDefaults(string dataRoot)
    {
        var path = Path.Combine(dataRoot, FxDefaultsFileName);
        if (!File.Exists(path)) return new { status = "missing", shipped_revision = LorriNix.Contracts.CameraRigChoices.GameCentersRevision };
        JsonElement? root;
        try { root = new FileInfo(path).Length <= 64 * 1024 ? ParseObject(File.ReadAllText(path)) : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { root = null; }
        var revision = root is { } value && value.TryGetProperty("revision", out var item) ? item.ToString() : null;
        return new
        {
            status = root is null ? "unreadable" : "collected",
            applied_revision = revision is not null && RevisionPattern().IsMatch(revision) ? revision : null,
            shipped_revision = LorriNix.Contracts.CameraRigChoices.GameCentersRevision
        };
    }

    /// <summary>Whether the bridge keeps its paired devices, and when it last wrote them; never their contents.</summary>
    public static object? PairingStore(string bridgeRuntimeDirectory)
    {
        var store = new FileInfo(Path.Combine(bridgeRuntimeDirectory, PairedDevicesFileName));
        return store.Exists
            ? new { file = PairedDevicesFileName, present = true, size_bytes = store.Length, modified_at_utc = store.LastWriteTimeUtc }
            : new { file = PairedDevicesFileName, present = false, size_bytes = 0L, modified_at_utc = (DateTime?)null };
    }
}
