/*
 * Checks that RequestTokenProvider accepts a token it just created, and refuses a RequestToken
 * that is two minutes old or was encrypted under another key. In the failing cases the test builds
 * the value by hand: UTC ticks as text, encrypted with SymmetricCryptography, then Base64 encoded.
 */
using TorraRix.Security.Cryptography;

namespace TorraRix.Security.Authentication.Tests;

public class RequestTokenTests
{
    sealed class Key : IEncryptionKeyProvider
    {
        public string EncryptionKey => "request-token-test-key";
    }

    readonly RequestTokenProvider provider = new(new Key());

    [Fact]
    public void AcceptsFreshToken() => Assert.True(provider.Validate(provider.Create()));

    [Fact]
    public void RefusesTokenOlderThanAMinute()
    {
        var ticks = DateTime.UtcNow.AddMinutes(-2).Ticks.ToString();
        var old = new SymmetricCryptography().Encrypt(ticks, new Key().EncryptionKey).ToBase64String();
        var token = provider.Create();
        // Only the RequestToken field is replaced. Every other field still comes from Create, so
        // the age of the value is the one thing that differs from a valid token.
        token.RequestToken = old;
        Assert.False(provider.Validate(token));
    }

    [Fact]
    public void RefusesTokenFromOtherKey()
    {
        var token = provider.Create();
        token.RequestToken = new SymmetricCryptography().Encrypt(DateTime.UtcNow.Ticks.ToString(), "other-key").ToBase64String();
        Assert.False(provider.Validate(token));
    }
}
