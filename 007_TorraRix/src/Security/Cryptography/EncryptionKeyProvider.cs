/*
 * Wraps an encryption key string and converts implicitly to and from string. The key getter is
 * marked to be skipped by logging and interception, and ToString prints a placeholder instead of
 * the key.
 */
using TorraRix.Common.Proxy;
using TorraRix.Log;

namespace TorraRix.Security.Cryptography;

public class EncryptionKeyProvider : IEncryptionKeyProvider
{
    private readonly string _key;
    public EncryptionKeyProvider(string key)
    {
        this._key = key;
    }

    public string EncryptionKey
    {
        [NotLoggable]
        [NotInterceptable]
        get => this._key;
    }


    public static implicit operator EncryptionKeyProvider(string val)
    => new EncryptionKeyProvider(val);

    public static implicit operator string(EncryptionKeyProvider val)
    => val.EncryptionKey;

    public override string ToString() => this._key == null ? "[NONE]" : "[REDACTED]";
    
}
