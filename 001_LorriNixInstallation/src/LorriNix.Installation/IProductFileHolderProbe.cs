/*
 * Finds holders of the given files; a null result is distinct from an empty list.
 */
namespace LorriNix.Installation;

public interface IProductFileHolderProbe
{
    IReadOnlyList<ProductFileHolder>? FindHolders(IReadOnlyList<string> files);
}
