using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorriNix.Contracts;
using LorriNix.PackageContract;

namespace LorriNix.Installation;

public interface IUpdateTrustStore
{
 bool TryGet(string keyId, out UpdateTrustedKey key);
}
