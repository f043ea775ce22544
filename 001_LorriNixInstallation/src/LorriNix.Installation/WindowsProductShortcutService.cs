/*
 * Writes a Start menu shortcut with a fixed name that starts LorriNix.Desktop.exe from the Desktop
 * folder under a given product root, and deletes that same file on removal. The shortcut is built
 * through late-bound calls on a WScript.Shell COM object. Both COM references are released in a
 * finally block whether or not saving succeeds.
 */
using System.Runtime.InteropServices;

namespace LorriNix.Installation;

/// <summary>The Start menu shortcut of LorriNix Hub, made through the Windows shell's COM automation object.</summary>
public sealed class WindowsProductShortcutService : IProductShortcutService
{
    public const string ShortcutName = "LorriNix Hub.lnk";

    private static string ShortcutPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName);

    public void CreateOrReplaceOwnedShortcut(string productRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productRoot);
        var desktop = Path.Combine(productRoot, "Desktop");
        Directory.CreateDirectory(Path.GetDirectoryName(ShortcutPath)!);
        // Any existing shortcut at the fixed path is removed first, and File.Delete does not throw
        // when no file is there.
        File.Delete(ShortcutPath);
        object? shell = null;
        object? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)
                    ?? throw new InvalidOperationException("The Windows shell COM component WScript.Shell is unavailable."))
                ?? throw new InvalidOperationException("The Windows shell COM component WScript.Shell could not be created.");
            shortcut = ((dynamic)shell).CreateShortcut(ShortcutPath);
            dynamic target = shortcut!;
            target.TargetPath = Path.Combine(desktop, "LorriNix.Desktop.exe");
            target.WorkingDirectory = desktop;
            target.Save();
        }
        finally
        {
            // Release skips null, so a failure before either object exists still completes this
            // block.
            Release(shortcut);
            Release(shell);
        }
    }

    public void RemoveOwnedShortcuts() => File.Delete(ShortcutPath);

    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }
}
