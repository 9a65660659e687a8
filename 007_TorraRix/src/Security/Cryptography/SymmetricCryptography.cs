/*
 * Encrypts and decrypts with AES, deriving both the key and the IV from a SHA-512 hash of a
 * passphrase string, so the same passphrase always gives the same key and IV. Text is UTF-8 unless
 * another encoding is passed. Ciphertext travels in a CryptoTransform byte wrapper, which converts
 * to and from Base64.
 */
using System.Security.Cryptography;
using System.Text;

namespace TorraRix.Security.Cryptography;

public class SymmetricCryptography : ISymmetricCryptography
{
    public CryptoTransform Encrypt(byte[] input, string key)
    {
        using (var symmetricAlgorithm = this.GetSymmetricAlgorithm(key))
        {
            using (var memStream = new MemoryStream())
            {
                using (var cryptStream = new CryptoStream(
                    memStream,
                    symmetricAlgorithm.CreateEncryptor(),
                    CryptoStreamMode.Write))
                {
                    cryptStream.Write(input, 0, input.Length);
                    // FlushFinalBlock writes the padded last block; reading memStream before this
                    // call would miss that block.
                    cryptStream.FlushFinalBlock();
                    var data = memStream.ToArray();
                    cryptStream.Close();
                    memStream.Close();
                    return new CryptoTransform(data);
                }
            }
        }
    }

    public CryptoTransform Encrypt(string input, string key, Encoding encoding = null) => this.Encrypt((encoding ?? Encoding.UTF8).GetBytes(input), key);

    public string Decrypt(byte[] input, string key, Encoding encoding = null)
    {
        using (var symmetricAlgorithm = this.GetSymmetricAlgorithm(key))
        {
            using (var memStream = new MemoryStream())
            {
                var cryptStream = new CryptoStream(
                    memStream,
                    symmetricAlgorithm.CreateDecryptor(),
                    CryptoStreamMode.Write);
                cryptStream.Write(input, 0, input.Length);
                // A wrong key or damaged input can throw CryptographicException here when the
                // padding does not check out.
                cryptStream.FlushFinalBlock();
                cryptStream.Close();
                return
                (encoding ?? Encoding.UTF8).GetString(memStream.ToArray());
            }
        }
    }

    public string Decrypt(CryptoTransform input, string key, Encoding encoding = null) => this.Decrypt(input.Value, key, encoding);

    protected virtual SymmetricAlgorithm GetSymmetricAlgorithm(string key)
    {
        using (var hashAlgorithm = SHA512.Create())
        {
            var keysAndIv = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(key));
            var result = Aes.Create();
            // The random key and IV only fix the array sizes; both are overwritten on the next
            // lines.
            result.GenerateKey();
            result.GenerateIV();
            // With the default 256-bit AES key, the 64-byte hash supplies bytes 0 to 31 as the key
            // and bytes 32 to 47 as the IV; the remaining bytes are unused.
            result.Key = keysAndIv.Take(result.Key.Length).ToArray();
            result.IV = keysAndIv.Skip(result.Key.Length).Take(result.IV.Length).ToArray();
            return result;
        }
    }
}

/// <summary>
/// Holds the raw bytes of a hash or ciphertext; ToString decodes them as UTF-8, which gives
/// readable text only when the bytes are text.
/// </summary>
public class CryptoTransform
{
    internal CryptoTransform(byte[] value) => this.Value = value;

    public byte[] Value { get; }

    public override string ToString()
    {
        return Encoding.UTF8.GetString(this.Value);
    }

    public string ToBase64String()
    {
        return Convert.ToBase64String(this.Value);
    }

    public static CryptoTransform FromBytes(byte[] Value) => new CryptoTransform(Value);

    public static CryptoTransform FromBase64String(string value)
    {
        return new CryptoTransform(Convert.FromBase64String(value));
    }
}
