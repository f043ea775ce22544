/*
 * Creates or replaces the owned shortcut for a product root, or removes owned shortcuts.
 */
namespace LorriNix.Installation;

public interface IProductShortcutService
{
    void CreateOrReplaceOwnedShortcut(string productRoot);
    void RemoveOwnedShortcuts();
}
