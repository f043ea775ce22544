/*
 * Abstracts a yes-or-no check that a file is Authenticode-signed by the expected subject.
 */
namespace LorriNix.Installation;

public interface IAuthenticodeVerifier
{
 bool IsSignedBy(string path, string expectedSubject);
}
