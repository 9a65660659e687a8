/*
 * Issues and checks short-lived request tokens. Create encrypts the current UTC tick count with
 * the key from IEncryptionKeyProvider and Base64-encodes it. Validate reverses these steps and
 * accepts the token only if it decrypts to a number no older than one minute.
 */
using TorraRix.Error;
using TorraRix.Security.Cryptography;
using System;

namespace TorraRix.Security.Authentication;

public class RequestTokenProvider: IRequestTokenProvider
{
    private static readonly SymmetricCryptography _crypto = new SymmetricCryptography();
    private readonly IEncryptionKeyProvider _encryptionKeyProvider;

    public RequestTokenProvider(IEncryptionKeyProvider encryptionKeyProvider)
    {
        _encryptionKeyProvider = encryptionKeyProvider;
    }

    public IRequestToken Create()
    {
		var value = DateTime.UtcNow.Ticks.ToString();
		var token = _crypto.Encrypt(value, _encryptionKeyProvider.EncryptionKey).ToBase64String();
		return new RequestTokenRecord(token);
	}

    public bool Validate(IRequestToken token)
    {
		try
		{
			var t = token.RequestToken;
			var byteArray = CryptoTransform.FromBase64String(t);
			var decrypted = _crypto.Decrypt(byteArray, _encryptionKeyProvider.EncryptionKey);
			if (!long.TryParse(decrypted, out var ticks))
			{
				// returned string is not a number, decryption must have failed.
				return false;
			}
			var creationTime = new DateTime(ticks, DateTimeKind.Utc);
			// Example: a token made at 12:00:00 and checked at 12:00:59 is 0.98 minutes old and
			// passes, while at 12:01:01 it fails; exactly 60 seconds gives 1, which is not above
			// 1, so it passes.
			if ((DateTime.UtcNow - creationTime).TotalMinutes > 1)
			{
				// Request token has expired if older than one minute
				return false;
			}
			return true;
		}
		catch (Exception ex) when (ex is not TorraRixValidationException)
		{
			return false;
		}
	}
}

internal record struct RequestTokenRecord(string RequestToken) : IRequestToken;
