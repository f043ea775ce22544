/*
 * Abstracts reading the product registration as a single snapshot.
 */
namespace LorriNix.Installation;

public interface IProductRegistrationReader
{
    ProductRegistrationSnapshot Read();
}
