/*
 * Extension methods that encrypt, decrypt and mask the credential fields of a CloudAccount, and
 * mask the accounts held by SyncInfo and Transfer sequences. EncryptKeys and DecryptKeys change
 * the given account in place and return it. They use its __IsEncrypted flag to skip work already
 * done, so calling either twice in a row has the effect of calling it once. The masking overloads
 * overwrite credentials with fixed text, which DecryptKeys cannot turn back.
 */
using System.Linq;

using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Security.Cryptography;

namespace TorraRix.Services;

public static class CloudAccountServiceExtensions
{
    /// <summary>
    /// A single encryptor instance, shared by every call of every method here.
    /// </summary>
    static readonly SymmetricCryptography _encryptor = new SymmetricCryptography();

    public static CloudAccount EncryptKeys(this CloudAccount cloudAccount, IEncryptionKeyProvider keyProvider)
    {
        try
        {
            // Any flag value other than true, null included, counts as plaintext here, while
            // DecryptKeys treats null as encrypted.
            if (cloudAccount.__IsEncrypted != true)
            {
                cloudAccount.__IsEncrypted = true;
                // The key string is the provider's EncryptionKey followed by the account Id, so
                // each account gets its own key, and decrypting needs both the same provider key
                // and the same Id. A null or empty field is stored as an empty string and is never
                // encrypted.
                cloudAccount.AccessKey = cloudAccount.AccessKey.IsNullOrEmpty() ? "" : _encryptor.Encrypt(cloudAccount.AccessKey, keyProvider.EncryptionKey + cloudAccount.Id.ToString()).ToBase64String();
                cloudAccount.SecretKey = cloudAccount.SecretKey.IsNullOrEmpty() ? "" : _encryptor.Encrypt(cloudAccount.SecretKey, keyProvider.EncryptionKey + cloudAccount.Id.ToString()).ToBase64String();
                cloudAccount.CredentialsData = cloudAccount.CredentialsData.IsNullOrEmpty() ? "" : _encryptor.Encrypt(cloudAccount.CredentialsData, keyProvider.EncryptionKey + cloudAccount.Id.ToString()).ToBase64String();
            }

            return cloudAccount;
        }
        catch (Exception exception)
        {
            // Any failure, including one from the key provider, is rethrown as
            // TorraRixValidationException naming the account, with the original as inner
            // exception.
            throw new TorraRixValidationException("Cannot encrypt cloud account credentials: " + cloudAccount.Name, exception);
        }
    }

    public static CloudAccount DecryptKeys(this CloudAccount cloudAccount, IEncryptionKeyProvider keyProvider)
    {
        try
        {
            if (cloudAccount.__IsEncrypted != false)
            {
                cloudAccount.__IsEncrypted = false;
                // Stored values are Base64 text of the encrypted bytes, so each is decoded before
                // decrypting, and any exception from either step is wrapped below.
                cloudAccount.AccessKey = cloudAccount.AccessKey.IsNullOrEmpty() ? "" : _encryptor.Decrypt(cloudAccount.AccessKey.FromBase64String(), keyProvider.EncryptionKey + cloudAccount.Id.ToString());
                cloudAccount.SecretKey = cloudAccount.SecretKey.IsNullOrEmpty() ? "" : _encryptor.Decrypt(cloudAccount.SecretKey.FromBase64String(), keyProvider.EncryptionKey + cloudAccount.Id.ToString());
                cloudAccount.CredentialsData = cloudAccount.CredentialsData.IsNullOrEmpty() ? "" : _encryptor.Decrypt(cloudAccount.CredentialsData.FromBase64String(), keyProvider.EncryptionKey + cloudAccount.Id.ToString());
            }

            return cloudAccount;
        }
        catch (Exception exception)
        {
            throw new TorraRixValidationException("Cannot decrypt cloud account credentials: " + cloudAccount.Name, exception);
        }
    }

    public static CloudAccount ObfuscateKeys(this CloudAccount data)
    {
        // For example, an AccessKey of ABCDEFGHIJ becomes ABCDE*****, and one of ABC becomes
        // ABC***** because Take stops at the end of the string.
        if (data != null)
        {
            // Show first 5 characters of access key, mask the rest
            data.AccessKey = new string(data.AccessKey.Take(5).ToArray()) + "*****";

            // Completely hide secret key and credentials
            data.SecretKey = "**********";
            data.CredentialsData = "";
        }

        return data;
    }

    public static IEnumerable<CloudAccount> ObfuscateKeys(this IEnumerable<CloudAccount> data)
    {
        // Materialises the sequence first, so the masked objects are the ones returned.
        data = data.ToList();
        data.ForEach(t => t.ObfuscateKeys());
        return data;
    }

    public static IEnumerable<SyncInfo> ObfuscateKeys(this IEnumerable<SyncInfo> data)
    {
        data = data.ToList();
        data.ForEach(t =>
        {
            // A null source or destination account passes through unchanged, because the
            // single-account overload returns null as it is.
            t.SourceCloudAccount.ObfuscateKeys();
            t.DestinationCloudAccount.ObfuscateKeys();
        });
        return data;
    }

    public static IEnumerable<Transfer> ObfuscateKeys(this IEnumerable<Transfer> data)
    {
        data = data.ToList();
        data.ForEach(t =>
        {
            t.SourceCloudAccount.ObfuscateKeys();
            t.DestinationCloudAccount.ObfuscateKeys();
        });
        return data;
    }
}
