/*
 * Hashes the UTF-8 bytes of a string with SHA-256 unless a subclass overrides GetHashAlgorithm;
 * each call creates and disposes its own algorithm instance.
 */
using System.Security.Cryptography;
using System.Text;

namespace TorraRix.Security.Cryptography;

public class HashCryptography : IHashCryptography
{
    protected virtual HashAlgorithm GetHashAlgorithm() => SHA256.Create();

    public CryptoTransform Hash(string input)
    {
        using (var hashAlgorithm = this.GetHashAlgorithm())
        {
            var bytes = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(input));
            return new CryptoTransform(bytes);
        }
    }
}
