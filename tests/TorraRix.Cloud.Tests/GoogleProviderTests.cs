using System.Security.Cryptography;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using TorraRix.Cloud.Providers.GoogleDrive;
using TorraRix.Cloud.Providers.OneDrive;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;

namespace TorraRix.Cloud.Tests;

/// <summary>
/// Google Cloud Storage, Google Drive and OneDrive as the factory builds them, on the cloud API
/// stand-in (stubs/CloudApis, .ci/start-cloudapis.sh) through their base-address settings. Drive
/// and OneDrive start with an expired token, so each run goes through the OAuth refresh.
/// </summary>
public class GoogleProviderTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so this list starts empty in every
    /// test.
    /// </summary>
    private readonly List<CloudAccount> _updated = new();

    /// <summary>
    /// The callback only records the updated account and completes at once.
    /// </summary>
    private ICloudProviderTransferService Create(CloudProvider type) =>
        ((ICloudProviderTransferFactory)new CloudProviderFactory()).CreateProvider(type, a => { _updated.Add(a); return Task.CompletedTask; }, NullLoggerFactory.Instance);

    /// <summary>A service-account key that can sign, with its token endpoint on the stand-in.</summary>
    private static string ServiceAccountJson()
    {
        // Each call makes a fresh 2048-bit key. A link signed with it can only be checked against
        // the key in this JSON.
        using var rsa = RSA.Create(2048);
        return JsonConvert.SerializeObject(new Dictionary<string, string>
        {
            ["type"] = "service_account", ["project_id"] = "local-project", ["private_key_id"] = "key1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(), ["client_email"] = "tester@local-project.iam.gserviceaccount.com",
            ["client_id"] = "1", ["token_uri"] = LocalHosts.CloudApis + "/token"
        });
    }

    /// <summary>
    /// The token expired an hour ago, so the provider must refresh before its first API call. The
    /// random refresh token keeps each account distinct.
    /// </summary>
    private static CloudAccount OAuthAccount(CloudProvider type) => LocalHosts.Account(type, credentials:
        JsonConvert.SerializeObject(new { AccessToken = "expired", RefreshToken = "user-" + Guid.NewGuid().ToString("N"), ExpiryTime = DateTime.UtcNow.AddHours(-1) }));

    [Fact]
    public async Task GoogleStorage_jobs()
    {
        var credentials = ServiceAccountJson();
        // "t" plus 20 lowercase hex characters gives a 21-character bucket name, unique per run.
        var bucket = "t" + Guid.NewGuid().ToString("N")[..20];
        // The bucket is made directly with the Storage client, on the same GOOGLE_STORAGE_URL that
        // LocalHosts sets when it is missing.
        using (var client = await new StorageClientBuilder { Credential = GoogleCredential.FromJson(credentials), BaseUri = Environment.GetEnvironmentVariable("GOOGLE_STORAGE_URL") }.BuildAsync())
            await client.CreateBucketAsync("local-project", bucket);

        // fetchSignedUri is false, so the returned link is only checked for a signature below.
        var uri = await ProviderJobs.RunAsync(Create(CloudProvider.Google), LocalHosts.Account(CloudProvider.Google, credentials: credentials), bucket, fetchSignedUri: false);
        // The link is signed offline with the account's key, for Google's own host.
        Assert.Contains("X-Goog-Signature=", uri.Query);
    }

    [Fact]
    public async Task GoogleStorage_forced_download_link_asks_for_an_attachment()
    {
        var account = LocalHosts.Account(CloudProvider.Google, credentials: ServiceAccountJson());
        var uri = await Create(CloudProvider.Google).GenerateDownloadUri(account, "bucket", "docs/report.pdf", 1, forceToDownload: true);
        // A browser sends no Content-Disposition header, so only the host may be signed.
        Assert.Contains("X-Goog-SignedHeaders=host&", uri.Query);
        // The attachment filename comes from the last segment of the object key, percent-encoded
        // in the query.
        Assert.Contains("response-content-disposition=attachment%3B%20filename%3D%22report.pdf%22", uri.Query);
    }

    [Fact]
    public async Task GoogleStorage_missing_bucket_is_not_found()
    {
        var provider = Create(CloudProvider.Google);
        // ThrowsAnyAsync accepts TorraRixException or any subclass of it.
        await Assert.ThrowsAnyAsync<TorraRixException>(() =>
            provider.GetStorageObjects(LocalHosts.Account(CloudProvider.Google, credentials: ServiceAccountJson()), "no-such-bucket", ""));
    }

    [Fact]
    public async Task GoogleDrive_jobs_after_token_refresh()
    {
        var account = OAuthAccount(CloudProvider.GoogleDrive);
        await ProviderJobs.RunAsync(Create(CloudProvider.GoogleDrive), account, "My Drive", "");
        // Taking the first update and asserting it is single requires at least one update. It
        // checks that the first one carries refreshed credentials.
        var refreshed = JsonConvert.DeserializeObject<GoogleDriveCredentials>(Assert.Single(_updated.Take(1)).CredentialsData);
        Assert.True(refreshed.ExpiryTime > DateTime.UtcNow);
    }

    [Fact]
    public async Task GoogleDrive_uploads_an_empty_file()
    {
        var meta = await Create(CloudProvider.GoogleDrive).UploadObjectAsync(OAuthAccount(CloudProvider.GoogleDrive), "My Drive", "empty.txt", new MemoryStream(), ProviderJobs.Options, name: "empty.txt");
        // A zero-length stream must still upload and report size 0.
        Assert.Equal(0, meta.Size);
    }

    [Fact]
    public async Task OneDrive_jobs_after_token_refresh()
    {
        var account = OAuthAccount(CloudProvider.OneDrive);
        await ProviderJobs.RunAsync(Create(CloudProvider.OneDrive), account, "OneDrive");
        var refreshed = JsonConvert.DeserializeObject<OneDriveCredentials>(_updated.First().CredentialsData);
        Assert.True(refreshed.ExpiryTime > DateTime.UtcNow);
    }

    [Fact]
    public async Task Drive_services_built_from_options_refresh_without_a_callback()
    {
        // Built from options without the factory, these services get no update callback, yet the
        // listing below must still refresh the expired token.
        ICloudProviderTransferService drive = new GoogleDriveCloudProviderService(new GoogleDriveCloudProviderServiceOptions(), NullLoggerFactory.Instance);
        ICloudProviderTransferService oneDrive = new OneDriveCloudProviderService(new OneDriveCloudProviderServiceOptions(), NullLoggerFactory.Instance);

        Assert.NotNull(await drive.GetStorageObjects(OAuthAccount(CloudProvider.GoogleDrive), "My Drive", ""));
        Assert.NotNull(await oneDrive.GetStorageObjects(OAuthAccount(CloudProvider.OneDrive), "OneDrive", ""));
    }

    [Fact]
    public async Task OneDrive_missing_item_is_refused()
    {
        // Reading metadata of a missing item must raise a TorraRixException rather than return
        // empty metadata.
        await Assert.ThrowsAnyAsync<TorraRixException>(() =>
            Create(CloudProvider.OneDrive).GetObjectMetadata(OAuthAccount(CloudProvider.OneDrive), "OneDrive", "missing.txt"));
    }
}
