/*
 * Finds a trusted update key by id through a Try-style bool with an out key.
 */
namespace LorriNix.Installation;

public interface IUpdateTrustStore
{
 bool TryGet(string keyId, out UpdateTrustedKey key);
}
