namespace LorriNix.Installation;

// Snapshot cache for the three files BeamNgModsInspector reads (settings.json,
// db.json, integrity.json), keyed by each file's last-write timestamp and
// length, so an unchanged file is not re-parsed on every refresh.
public sealed class BeamNgModsWatch
{
    private readonly object _gate = new();
    private readonly CachedFile<BeamNgSettings> _settings = new();
    private readonly CachedFile<BeamNgModsDatabase> _modsDatabase = new();
    private readonly CachedFile<InstalledVersion> _installedVersion = new();
    private (string UserData, BeamNgFile<BeamNgSettings> Settings, BeamNgFile<BeamNgModsDatabase> Mods, string? Installed)? _lastInputs;
    private string? _lastKey;
    private BeamNgModsInspection _last = BeamNgModsInspector.UnknownInspection;

    public BeamNgModsInspection Inspect(string userDataPath, string? installPath)
    {
        // A blank path returns the unknown inspection and leaves every cache as it was.
        if (string.IsNullOrWhiteSpace(userDataPath))
        {
            return BeamNgModsInspector.UnknownInspection;
        }

        // Each CachedFile and the last-inspection fields are mutable. This lock makes concurrent
        // callers see and update them together.
        lock (_gate)
        {
            // A null installPath yields a key ending in "|", which is distinct from any real
            // install path.
            var key = userDataPath + "|" + installPath;
            var settings = _settings.Read(
                Path.Combine(userDataPath, "settings", "settings.json"),
                BeamNgModsInspector.MaxSettingsBytes,
                bytes => BeamNgModsInspector.ParseSettings(bytes)!);
            var mods = _modsDatabase.Read(
                Path.Combine(userDataPath, "mods", "db.json"),
                BeamNgModsInspector.MaxModsDatabaseBytes,
                bytes => BeamNgModsInspector.ParseModsDatabase(bytes)!);
            var installed = string.IsNullOrWhiteSpace(installPath)
                ? null
                : _installedVersion.Read(
                    Path.Combine(installPath, "integrity.json"),
                    BeamNgModsInspector.MaxIntegrityBytes,
                    bytes => new InstalledVersion(BeamNgModsInspector.ReadInstalledVersion(bytes)))
                    .Value?.Version;

            var inputs = (key, settings, mods, installed);

            // If nothing read has changed since the last call, reuse the last
            // inspection.
            if (_lastInputs is { } last
                && last.UserData == inputs.key
                && last.Settings == inputs.settings
                && last.Mods == inputs.mods
                && last.Installed == inputs.installed)
            {
                return _last;
            }

            // The inputs are recorded before Evaluate runs. Identical inputs on the next call
            // return _last without evaluating again.
            _lastInputs = inputs;

            var inspection = BeamNgModsInspector.Evaluate(settings, mods, installed);

            // A clear verdict for the same location keeps the last clear inspection.
            if (inspection.State == BeamNgModsState.On && key == _lastKey && _last.State == BeamNgModsState.On)
            {
                return _last;
            }

            // _lastKey changes only when a new inspection is stored.
            _lastKey = key;
            _last = inspection;
            return inspection;
        }
    }

    // One file, keyed by where it lives and the write stamp it had. Reads share
    // ReadWrite and Delete so the game can keep writing the file meanwhile.
    private sealed class CachedFile<T> where T : class
    {
        /// <summary>
        /// Each instance caches a single file. Reading a different path replaces the entry.
        /// </summary>
        private string? _path;
        private (DateTime Stamp, long Length) _stamp;
        private BeamNgFile<T> _value;

        internal BeamNgFile<T> Read(string path, long maxBytes, Func<byte[], T> parse)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    return BeamNgFile<T>.Missing;
                }

                var stamp = (info.LastWriteTimeUtc, info.Length);
                // The path is compared case-insensitively. A rewrite that keeps both the write
                // time and the length is not noticed.
                if (string.Equals(_path, path, StringComparison.OrdinalIgnoreCase) && _stamp == stamp)
                {
                    return _value;
                }

                // An oversized file is reported without updating the cache, so it is checked again
                // on every call.
                if (info.Length > maxBytes)
                {
                    return BeamNgFile<T>.Unreadable;
                }

                // Length is re-checked on the open stream: another process can
                // write the file between FileInfo's stat and this read.
                byte[] bytes;
                using (var source = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (source.Length > maxBytes)
                    {
                        return BeamNgFile<T>.Unreadable;
                    }

                    // The buffer is sized from the open stream. If the file shrinks during the
                    // read, ReadExactly throws EndOfStreamException, an IOException, which is
                    // caught below.
                    bytes = new byte[source.Length];
                    source.ReadExactly(bytes);
                }

                var parsed = parse(bytes);
                _path = path;
                // The stamp stored here was taken before the read. If the file changed in between,
                // the next call sees a newer stamp and reads it again.
                _stamp = stamp;
                _value = parsed is null ? BeamNgFile<T>.Unreadable : new BeamNgFile<T>(true, parsed);
                return _value;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or ArgumentException
                or NotSupportedException or System.Security.SecurityException)
            {
                // Failures are not cached, so the next call tries the file again.
                return BeamNgFile<T>.Unreadable;
            }
        }
    }

    // Wraps the version so the cache can hold a parsed file whose version is
    // absent.
    private sealed record InstalledVersion(string? Version);
}
