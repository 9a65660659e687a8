// Stand-in for NetSparkleUpdater (not served here): checks NetSparkle DSA signatures (base64 of a
// DSA/SHA-1 signature, r||s) with the public key given as XML (<DSAKeyValue>), either directly or
// in a key file looked up beside the program (AppContext.BaseDirectory) or at the given path.
using System;
using System.IO;
using System.Security.Cryptography;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.SignatureVerifiers
{
    public class DSAChecker : ISignatureVerifier
    {
        private readonly DSA _key;

        public DSAChecker(SecurityMode mode, string publicKey = null, string publicKeyFile = "NetSparkle_DSA.pub")
        {
            SecurityMode = mode;
            if (string.IsNullOrWhiteSpace(publicKey) && publicKeyFile != null)
            {
                var file = new[] { Path.Combine(AppContext.BaseDirectory, publicKeyFile), publicKeyFile }.FirstOrDefault(File.Exists);
                publicKey = file == null ? null : File.ReadAllText(file);
            }
            if (!string.IsNullOrWhiteSpace(publicKey))
            {
                try
                {
                    _key = DSA.Create();
                    _key.FromXmlString(publicKey.Trim());
                }
                catch (CryptographicException)
                {
                    _key = null;
                }
            }
        }

        public SecurityMode SecurityMode { get; }

        public bool HasValidKeyInformation() => _key != null;

        /// <summary>Strict: no key or no signature is as bad as a wrong signature.</summary>
        public ValidationResult VerifySignature(string signature, byte[] dataToVerify)
        {
            if (_key == null || string.IsNullOrWhiteSpace(signature) || dataToVerify == null)
                return ValidationResult.Invalid;
            try
            {
                return _key.VerifyData(dataToVerify, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA1)
                    ? ValidationResult.Valid : ValidationResult.Invalid;
            }
            catch (Exception e) when (e is FormatException or CryptographicException)
            {
                return ValidationResult.Invalid;
            }
        }
    }
}
