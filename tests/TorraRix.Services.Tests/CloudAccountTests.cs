/*
 * Checks CloudAccountService with generic S3 accounts against the endpoint given by MOTO_URL.
 * Insert checks the credentials against that endpoint, stores the access and secret keys
 * encrypted, and GetEntity decrypts them again. Inserting the same keys a second time is refused,
 * reading with a different encryption key fails, and an unreachable endpoint leaves no row behind.
 */
using Amazon.S3;
using Amazon.S3.Model;
using TorraRix.Cloud;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Security.Cryptography;

namespace TorraRix.Services.Tests;

/// <summary>
/// Cloud accounts: credentials checked through the 003 factory against moto (MOTO_URL, see
/// .ci/start-moto.sh), keys stored encrypted and read back.
/// </summary>
public class CloudAccountTests(ServiceDatabase db) : IClassFixture<ServiceDatabase>
{
    /// <summary>
    /// An unset or empty MOTO_URL falls back to port 5000 on localhost.
    /// </summary>
    static readonly string Moto = Environment.GetEnvironmentVariable("MOTO_URL") is { Length: > 0 } url ? url : "http://127.0.0.1:5000";

    ICloudAccountService Service() => new CloudAccountService(new CloudProviderFactory(), new EncryptionKeyProvider("cloud-test-key"), db.Connection, db.AdminUser, db.Logs);

    /// <summary>
    /// Random access and secret keys make each account's credentials unique, so the duplicate check
    /// only fires when a test copies them on purpose.
    /// </summary>
    CloudAccount S3(string name, string serviceUrl) => new()
    {
        AccountId = db.Account.Id, UserId = db.Admin.Id, CloudType = CloudProvider.GenericS3, Name = name,
        AccessKey = "AKIA" + Guid.NewGuid().ToString("N")[..12], SecretKey = "secret-" + Guid.NewGuid().ToString("N"), ServiceUrl = serviceUrl
    };

    [Fact]
    public async Task CheckedAccountIsStoredEncryptedAndReadBack()
    {
        // ForcePathStyle keeps the bucket name in the URL path, as a single-host S3 endpoint
        // needs.
        using (var s3 = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = Moto, ForcePathStyle = true }))
            await s3.PutBucketAsync(new PutBucketRequest { BucketName = "b" + Guid.NewGuid().ToString("N")[..12] });
        var service = Service();
        var account = S3("s3", Moto);
        // The plain keys are kept aside to compare against both the raw row and the read-back.
        var (accessKey, secretKey) = (account.AccessKey, account.SecretKey);

        service.Insert(account);

        using (var ctx = db.Context())
        {
            var row = ctx.CloudAccounts.Single(t => t.Id == account.Id);
            // The raw row, read without the service, must not hold the plain keys.
            Assert.NotEqual(accessKey, row.AccessKey);
            Assert.NotEqual(secretKey, row.SecretKey);
        }
        var read = service.GetEntity(account.Id);
        Assert.Equal((accessKey, secretKey, true), (read.AccessKey, read.SecretKey, read.Active));
        // The same credentials again are refused.
        var again = S3("s3-again", Moto);
        (again.AccessKey, again.SecretKey) = (accessKey, secretKey);
        Assert.Throws<TorraRixValidationException>(() => service.Insert(again));
        // Another key cannot read the stored keys.
        var other = new CloudAccountService(new CloudProviderFactory(), new EncryptionKeyProvider("other-key"), db.Connection, db.AdminUser, db.Logs);
        Assert.Throws<TorraRixValidationException>(() => ((ICloudAccountService)other).GetEntity(account.Id));
    }

    [Fact]
    public void AccountThatCannotBeReachedIsRefused()
    {
        var service = Service();
        // The test relies on nothing answering on port 9 locally, so the credential check fails.
        var account = S3("closed", "http://127.0.0.1:9");
        var ex = Assert.Throws<TorraRixValidationException>(() => service.Insert(account));
        Assert.Contains("credentials", ex.Message);
        // A failed check leaves no row with that Id.
        Assert.Equal(0, service.Count(t => t.Id == account.Id));
    }
}
