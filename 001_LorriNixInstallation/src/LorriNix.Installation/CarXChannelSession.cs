namespace LorriNix.Installation;

// Session file of the CarX channel. Its path and removal live here so that
// uninstall uses the same location as the code that writes it.
public static class CarXChannelSession
{
    public const string FileName = "LorriNix.CarX.session";

    public static string PathFor(string dataRoot) => Path.Combine(Path.GetFullPath(dataRoot), "runtime", FileName);

    public static bool Remove(string dataRoot)
    {
        // The root is made full first, and the same root is used for the reparse check.
        string root = Path.GetFullPath(dataRoot), file = PathFor(root);
        try
        {
            if (!File.Exists(file))
            {
                // A file that is already absent counts as removed.
                return true;
            }
            // If the reparse check throws, nothing is deleted and the method returns false.
            SafePath.RejectReparseEscape(root, file);
            File.Delete(file);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }
}
