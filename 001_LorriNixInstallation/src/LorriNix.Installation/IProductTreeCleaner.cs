/*
 * Removes owned files under a product root using its manifest and returns a cleanup result.
 */
namespace LorriNix.Installation;

public interface IProductTreeCleaner
{
    ProductTreeCleanupResult RemoveOwnedFiles(string productRoot, ProductManifest manifest);
}
