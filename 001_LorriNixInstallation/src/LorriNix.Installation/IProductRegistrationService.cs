/*
 * Separates registering and unregistering product paths from capturing a registration state and
 * restoring it for the same paths.
 */
namespace LorriNix.Installation;

public interface IProductRegistrationService
{
    void RegisterInstalled(ProductPaths paths);
    void Unregister(ProductPaths paths);
}

public interface IProductRegistrationStateService
{
    ProductRegistrationState Capture(ProductPaths paths);
    void Restore(ProductPaths paths, ProductRegistrationState state);
}
