/*
 * Hashes a string input and returns the result as a CryptoTransform.
 */
namespace TorraRix.Security.Cryptography
{
  public interface IHashCryptography
  {
    CryptoTransform Hash(string input);
  }
}
