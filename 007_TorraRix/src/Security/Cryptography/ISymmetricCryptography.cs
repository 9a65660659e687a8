/*
 * Symmetric cipher keyed by a string. It encrypts bytes or text into a CryptoTransform, and
 * decrypts bytes or a CryptoTransform back to text; the Encoding is optional.
 */
using System.Text;

namespace TorraRix.Security.Cryptography
{
  public interface ISymmetricCryptography
  {
    CryptoTransform Encrypt(byte[] input, string key);
    CryptoTransform Encrypt(string input, string key, Encoding? encoding = null);
    string Decrypt(byte[] input, string key, Encoding? encoding = null);
    string Decrypt(CryptoTransform input, string key, Encoding? encoding = null);
  }
}
