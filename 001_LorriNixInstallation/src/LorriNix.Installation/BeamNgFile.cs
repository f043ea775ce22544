namespace LorriNix.Installation;

// Three-way result of reading a BeamNG config file, with value equality so the
// watcher can tell when its inputs changed. Missing and Unreadable are
// distinct: a missing file is readable but has no value, a file that exists
// but cannot be read or parsed is not readable.
internal readonly record struct BeamNgFile<T>(bool Readable, T? Value) where T : class
{
    /// <summary>
    /// Missing counts as readable, so an absent file is not reported as an error.
    /// </summary>
    internal static BeamNgFile<T> Missing => new(true, null);

    internal static BeamNgFile<T> Unreadable => new(false, null);
}
