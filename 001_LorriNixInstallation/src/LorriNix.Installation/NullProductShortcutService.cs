/*
 * A no-op shortcut service: creation only validates the product root, and removal does nothing.
 */
namespace LorriNix.Installation;

public sealed class NullProductShortcutService : IProductShortcutService
{
    public void CreateOrReplaceOwnedShortcut(string productRoot) =>
        ArgumentException.ThrowIfNullOrWhiteSpace(productRoot);

    public void RemoveOwnedShortcuts()
    {
    }
}
