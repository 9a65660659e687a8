/*
 * Supplies an encryption key string whose getter is marked not loggable.
 */
using TorraRix.Common.Proxy;
using TorraRix.Log;

namespace TorraRix.Security.Cryptography
{
  public interface IEncryptionKeyProvider
  {
    string EncryptionKey { [NotLoggable, NotInterceptable] get; }
  }
}
