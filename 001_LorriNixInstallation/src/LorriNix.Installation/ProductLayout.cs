namespace LorriNix.Installation;

/// <summary>Where the installed product keeps its parts.</summary>
public static class ProductLayout
{
    /// <summary>The product's private Python, which runs the engine and owns its LAN ports.</summary>
    public static string PrivatePythonExecutable(string installRoot) => Path.Combine(installRoot, "Runtime", "python", "python.exe");
}
